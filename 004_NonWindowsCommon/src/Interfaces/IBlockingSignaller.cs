namespace Common.Interfaces
{
    public interface IBlockingSignaller
    {
        void Signal();

        void Reset();

        /// <summary>
        /// Waits up to milliseconds for Signal; returns true when the wait timed out.
        /// </summary>
        bool WaitForSignal(int milliseconds);
    }
}
