namespace Common
{
    using System;
    using System.Collections.Generic;
    using Common.Interfaces;

    public static class Extensions
    {
        /// <summary>
        /// Yields start, next(start), next(next(start)), ... until next gives null.
        /// </summary>
        public static IEnumerable<T> RecursiveEnumerable<T>(this T start, Func<T, T> next) where T : class
        {
            for (T item = start; item != null; item = next(item))
            {
                yield return item;
            }
        }

        /// <summary>
        /// Runs action on each item, in order.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items)
            {
                action(item);
            }
        }

        /// <summary>
        /// Writes an exception and its stack to the log in the "Common.Exception" category.
        /// </summary>
        public static void ExceptionReport(this ILog logger, Exception e, string message = null)
        {
            logger.Diag("Common.Exception", "{0}{1}", (message == null) ? "" : message + ": ", e);
        }
    }
}
