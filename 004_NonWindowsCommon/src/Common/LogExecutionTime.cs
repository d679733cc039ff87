namespace Common
{
    using System;
    using System.Diagnostics;

    public static class LogExecutionTime
    {
        /// <summary>
        /// Runs action and returns how long it took.
        /// </summary>
        public static TimeSpan For(Action action)
        {
            var watch = Stopwatch.StartNew();
            action();
            return watch.Elapsed;
        }
    }
}
