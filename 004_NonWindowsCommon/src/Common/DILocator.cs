/*
 * Builds objects from a table of factories keyed by interface type, shared through the static
 * Instance.
 */
namespace Common
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using Common.Interfaces;

    /// <summary>
    /// Creates implementations of interfaces from registered factories.
    /// </summary>
    public class DILocator
    {
        public static readonly DILocator Instance = new DILocator();

        private readonly Dictionary<Type, Func<object>> Factories = new Dictionary<Type, Func<object>>
        {
            { typeof(IBlockingSignaller), () => new BlockingSignaller() }
        };

        public T New<T>()
        {
            lock (Factories)
            {
                // Each call runs the factory, so it yields a new object; an unregistered T makes
                // the dictionary throw KeyNotFoundException.
                return (T)Factories[typeof(T)]();
            }
        }
    }

    public class BlockingSignaller : IBlockingSignaller
    {
        private readonly ManualResetEvent Event = new ManualResetEvent(false);

        public void Signal()
        {
            Event.Set();
        }

        public void Reset()
        {
            Event.Reset();
        }

        public bool WaitForSignal(int milliseconds)
        {
            // WaitOne's result is inverted, so true means timed out. The manual-reset event stays
            // signalled until Reset, releasing every waiter.
            return !Event.WaitOne(milliseconds);
        }
    }
}
