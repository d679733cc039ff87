/*
 * Adds Rx operators that fire after a quiet period on a source. BufferWithTimeout collects values
 * and emits them as one array once no new value has arrived for the timeout, and again on
 * completion. WithInactivityAction passes values through unchanged but schedules a callback after
 * each quiet period. Each subscription gets its own lock, list and SerialDisposable, and every new
 * value replaces the pending timer. Recurring mode re-arms the timer after each firing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Disposables;


namespace NonWindowsCommon
{
    public static class RxBufferWithTimeout
    {
        public static IObservable<TSource[]> BufferWithTimeout<TSource>(
        this IObservable<TSource> source,
        TimeSpan timeout)
        {
            // Defaults to the task pool scheduler with a one-shot timer per quiet period.
            return BufferWithTimeout<TSource>(source, timeout, TaskPoolScheduler.Default, false);
        }

        public static IObservable<TSource[]> BufferWithTimeout<TSource>(
            this IObservable<TSource> source,
            TimeSpan timeout,
            IScheduler scheduler, 
            bool recurringTimeout)
        {
            return Observable.Create<TSource[]>(observer =>
            {
                var lockObject = new object();
                var buffer = new List<TSource>();
                var timeoutDisposable = new SerialDisposable();

                // Assigned null first so the lambda can refer to itself when it reschedules.
                Action flushBuffer = null;
                flushBuffer = () =>
                {
                    TSource[] bufferedItems;
                    lock (lockObject)
                    {
                        bufferedItems = buffer.ToArray();
                        buffer.Clear();
                    }
                    // OnNext runs outside the lock, and the array may be empty when a recurring
                    // timer fires with no new values.
                    observer.OnNext(bufferedItems);

                    if (recurringTimeout)
                        timeoutDisposable.Disposable = scheduler.Schedule(timeout, flushBuffer);
                };

                var subscription = source.Subscribe(
                    value =>
                    {
                        lock (lockObject)
                        {
                            buffer.Add(value);
                        }

                        // Assigning to the SerialDisposable disposes the previous pending flush,
                        // so with a 1s timeout, values at 0s, 0.5s and 0.8s come out together at
                        // 1.8s as one array of three.
                        timeoutDisposable.Disposable = scheduler.Schedule(timeout, flushBuffer);
                    },
                    observer.OnError,
                    () =>
                    {
                        // Completion flushes whatever is buffered, even if empty, before
                        // OnCompleted.
                        flushBuffer();
                        observer.OnCompleted();
                    }
                    );

                // Disposing cancels both the source subscription and any pending timer.
                return new CompositeDisposable(subscription, timeoutDisposable);
            });
        }

        public static IObservable<TSource> WithInactivityAction<TSource>(
            this IObservable<TSource> source,
            TimeSpan timeout,
            IScheduler scheduler,
            Action action,
            bool recurringTimeout)
        {
            return Observable.Create<TSource>(observer =>
            {
                var lockObject = new object();
                var buffer = new List<TSource>();
                var timeoutDisposable = new SerialDisposable();

                Action inactivityAction = null;
                inactivityAction = () =>
                {
                    TSource[] bufferedItems;
                    lock (lockObject)
                    {
                        bufferedItems = buffer.ToArray();
                        buffer.Clear();
                    }

                    // The user action goes through the scheduler rather than running inline on the
                    // timer callback.
                    scheduler.Schedule(action);

                    if (recurringTimeout)
                        timeoutDisposable.Disposable = scheduler.Schedule(timeout, inactivityAction);
                };

                var subscription = source.Subscribe(
                    value =>
                    {
                        // The quiet-period timer restarts before the value is forwarded, so the
                        // action fires only once the timeout has passed since the last value.
                        timeoutDisposable.Disposable = scheduler.Schedule(timeout, inactivityAction);
                        observer.OnNext(value);
                    },
                    observer.OnError,
                    () =>
                    {
                        observer.OnCompleted();
                    }
                    );

                return new CompositeDisposable(subscription, timeoutDisposable);
            });
        }
    }
}
