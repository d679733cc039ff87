/*
 * Tests two Rx extensions and a property-change base class. The Rx tests run on a
 * HistoricalScheduler, so virtual time moves only when AdvanceBy is called and every timing check
 * is exact, with no real waiting. Each test pushes items into a Subject, advances the clock, and
 * then checks what reached the subscriber.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reactive.Concurrency;
using System.Reactive.Subjects;
using Devices.Communication.Protocol;
using NonWindowsCommon;
using Xunit;

namespace Tests.Common
{
    public class RxBufferWithTimeoutTests
    {
        [Fact]
        public void OneShotBufferFlushesAfterQuietPeriodAndOnCompletion()
        {
            var scheduler = new HistoricalScheduler();
            var source = new Subject<int>();
            var got = new List<int[]>();
            bool completed = false;
            // With false as the last argument, the test expects a buffer only after a quiet
            // period, never an empty one while idle.
            source.BufferWithTimeout(TimeSpan.FromSeconds(1), scheduler, false).Subscribe(got.Add, () => completed = true);

            source.OnNext(1);
            scheduler.AdvanceBy(TimeSpan.FromMilliseconds(500));
            source.OnNext(2);
            // Item 1 comes at 0 ms and item 2 at 500 ms. At 1400 ms nothing has come out, but [1,
            // 2] has by 1600 ms, which fits a one-second quiet period counted from item 2 and
            // ending at 1500 ms.
            scheduler.AdvanceBy(TimeSpan.FromMilliseconds(900));
            Assert.Empty(got);
            scheduler.AdvanceBy(TimeSpan.FromMilliseconds(200));
            Assert.Equal(new[] { 1, 2 }, got[0]);

            scheduler.AdvanceBy(TimeSpan.FromSeconds(5));
            Assert.Single(got);
            source.OnNext(3);
            // Completion is expected to flush the pending [3] at once, without waiting out the
            // timeout.
            source.OnCompleted();
            Assert.Equal(new[] { 3 }, got[1]);
            Assert.True(completed);
        }

        [Fact]
        public void RecurringBufferEmitsEmptyArraysWhileIdle()
        {
            var scheduler = new HistoricalScheduler();
            var source = new Subject<int>();
            var got = new List<int[]>();
            source.BufferWithTimeout(TimeSpan.FromSeconds(1), scheduler, true).Subscribe(got.Add);

            source.OnNext(7);
            // The recurring mode emits once per second, at 1000, 2000 and 3000 ms, giving [7], []
            // and []. The 4000 ms tick is not reached.
            scheduler.AdvanceBy(TimeSpan.FromMilliseconds(3500));
            Assert.Equal(3, got.Count);
            Assert.Equal(new[] { 7 }, got[0]);
            Assert.Empty(got[1]);
            Assert.Empty(got[2]);
        }

        [Fact]
        public void InactivityActionRunsAfterSilenceAndItemsPassThrough()
        {
            var scheduler = new HistoricalScheduler();
            var source = new Subject<string>();
            var items = new List<string>();
            int actions = 0;
            source.WithInactivityAction(TimeSpan.FromSeconds(2), scheduler, () => actions++, false).Subscribe(items.Add);

            source.OnNext("a");
            scheduler.AdvanceBy(TimeSpan.FromSeconds(1));
            source.OnNext("b");
            // "b" came at 1 s, so two silent seconds end at 3 s. At 2.5 s no action has run, and
            // by 3.5 s one has.
            scheduler.AdvanceBy(TimeSpan.FromSeconds(1.5));
            Assert.Equal(0, actions);
            scheduler.AdvanceBy(TimeSpan.FromSeconds(1));
            Assert.Equal(1, actions);
            // Ten more silent seconds add no second action in this mode.
            scheduler.AdvanceBy(TimeSpan.FromSeconds(10));
            Assert.Equal(1, actions);
            Assert.Equal(new[] { "a", "b" }, items);
        }
    }

    public class PropertyChangedBaseTests
    {
        class Model : PropertyChangedBase
        {
            public string Name { get; set; }
            public void ByName() { NotifyOfPropertyChange("Other"); }
            public void ByExpression() { NotifyOfPropertyChange(() => Name); }
        }

        [Fact]
        public void NotifiesByNameAndByExpression()
        {
            var model = new Model();
            model.ByName();
            var names = new List<string>();
            model.PropertyChanged += (s, e) => names.Add(e.PropertyName);
            // The first ByName call ran before the handler was attached, so only these two calls
            // are recorded.
            model.ByName();
            model.ByExpression();
            Assert.Equal(new[] { "Other", "Name" }, names);
        }
    }
}
