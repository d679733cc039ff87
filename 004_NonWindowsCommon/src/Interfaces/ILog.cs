namespace Common.Interfaces
{
    /// <summary>
    /// Diagnostic log: Diag writes under a category, Warn writes a warning.
    /// </summary>
    public interface ILog
    {
        void Diag(string category, string format, params object[] args);

        void Warn(string format, params object[] args);
    }
}
