using ProteusCommand;

namespace USBAssembly
{
    /// <summary>
    /// The arguments of IssueCommand, for IssueCommandThreaded's thread.
    /// </summary>
    public class IssueCommandData
    {
        public string serial;
        public BaseCommand cmd;
        public double timeoutMillisecondsWrite;
        public double timeoutMillisecondsRead;
    }
}
