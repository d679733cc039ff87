namespace Common.Interfaces
{
    /// <summary>
    /// A file opened through IFileManager.
    /// </summary>
    public interface IFileHandle
    {
    }
}
