/*
 * Tests Schedular and SchedularItem. Start runs items whose set fields match and passes their
 * exceptions to the Logger. IsMatch compares each set field with a moment, and every Set method
 * throws on an out-of-range value. RecordingItem counts its runs and can be told to throw;
 * RecordingLogger keeps each exception it receives.
 */
namespace QuaraNo.Common.Threading.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using Microsoft.Extensions.Logging;
    using Xunit;

    public class SchedularTests
    {
        class RecordingItem : SchedularItem
        {
            public int Runs;
            public bool Fails;

            public override void Execute(DateTime moment)
            {
                Interlocked.Increment(ref this.Runs);
                if (this.Fails) throw new InvalidOperationException();
            }
        }

        class RecordingLogger : ILogger
        {
            public readonly List<Exception> Errors = new List<Exception>();

            public IDisposable BeginScope<TState>(TState state) => null;

            public bool IsEnabled(LogLevel logLevel) => true;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                // The lock keeps concurrent Log calls from corrupting the list.
                lock (this.Errors) this.Errors.Add(exception);
            }
        }

        [Fact]
        public void StartRunsMatchingItemsAndLogsTheirErrors()
        {
            var logger = new RecordingLogger();
            var schedular = new Schedular { Logger = logger };
            var running = new SchedularItem { SingleInstance = true };
            running.SetMinute("*");
            running.Execute(DateTime.Now); // an instance of it still runs
            schedular.Add(running);
            var failing = new RecordingItem { Fails = true };
            var any = new RecordingItem();
            var unset = new RecordingItem();
            failing.SetMinute("*");
            any.SetMinute("*");
            schedular.Add(failing);
            schedular.Add(any);
            schedular.Add(unset);

            schedular.Start();
            // SpinUntil waits up to 2 s for both wildcard items to run and the one failure to be
            // logged. Its result is ignored, because the asserts below report any shortfall.
            SpinWait.SpinUntil(() => any.Runs + failing.Runs == 2 && logger.Errors.Count == 1, 2000);
            schedular.Stop();

            Assert.Equal(1, failing.Runs);
            Assert.Equal(1, any.Runs);
            // An item with no field set is never run.
            Assert.Equal(0, unset.Runs);
            Assert.True(running.Executing);
            Assert.IsType<InvalidOperationException>(Assert.Single(logger.Errors));
        }

        [Fact]
        public void IsMatchMatchesEverySetFieldOncePerMinute()
        {
            var item = new SchedularItem();
            item.SetYear("2026");
            item.SetMonth("12");
            item.SetDay("13");
            item.SetHour("10");
            item.SetMinute("5");
            // Day of week counts Monday as 1 and Sunday as 7. The item's day is a Sunday, matched
            // by 7; monday matches the following day but not that Sunday.
            item.SetDayOfWeek("7");
            var monday = new SchedularItem();
            monday.SetDayOfWeek("1");

            Assert.True(item.IsMatch(new DateTime(2026, 12, 13, 10, 5, 0)));
            // A match needs second zero, so thirty seconds into the same minute no longer matches,
            // and each minute matches only once.
            Assert.False(item.IsMatch(new DateTime(2026, 12, 13, 10, 5, 30)));
            Assert.False(item.IsMatch(new DateTime(2026, 12, 13, 10, 6, 0)));
            Assert.True(monday.IsMatch(new DateTime(2026, 12, 14, 0, 0, 0)));
            Assert.False(monday.IsMatch(new DateTime(2026, 12, 13, 0, 0, 0)));
        }

        [Fact]
        public void SetMethodsRejectOutOfRangeValues()
        {
            var item = new SchedularItem();
            foreach (var set in new Action[]
            {
                () => item.SetYear("10000"),
                () => item.SetMonth("0"),
                () => item.SetMonth("13"),
                () => item.SetDay("32"),
                () => item.SetHour("25"),
                () => item.SetMinute("60"),
                () => item.SetMinute("-1"),
                () => item.SetDayOfWeek("0"),
            })
            {
                // xUnit's Assert.Throws<Exception> passes only for that exact type, so each
                // out-of-range value must raise a plain Exception, not a subclass such as
                // ArgumentException.
                Assert.Throws<Exception>(set);
            }
        }
    }
}
