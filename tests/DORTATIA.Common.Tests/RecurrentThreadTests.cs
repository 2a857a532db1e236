/*
 * Tests RecurrentThread: it keeps running at its interval after the action throws, passes each
 * error to OnError, and makes no more runs once stopped.
 */
namespace QuaraNo.Common.Threading.Tests
{
    using System;
    using System.Threading;
    using Xunit;

    public class RecurrentThreadTests
    {
        [Fact]
        public void RunsEveryTimeoutGoingOnAfterErrorsUntilStopped()
        {
            var runs = 0;
            var errors = 0;
            var thread = new RecurrentThread(50, () =>
            {
                Interlocked.Increment(ref runs);
                throw new InvalidOperationException();
            });
            thread.OnError = ex => Interlocked.Increment(ref errors);

            Thread.Sleep(800);
            thread.Stop();
            var stopped = runs;
            Thread.Sleep(150);

            Assert.True(stopped >= 3);
            Assert.Equal(stopped, runs);
            Assert.True(errors >= 3);
        }

        [Fact]
        public void TriggerUpdateRunsAtOnce()
        {
            var runs = 0;
            using (var thread = new RecurrentThread(60000, () => Interlocked.Increment(ref runs)))
            {
                Thread.Sleep(650);
                thread.TriggerUpdate();
                Thread.Sleep(150);
                // With a 60 s interval, one run happens at start, well inside 650 ms, and
                // TriggerUpdate adds the second run at once instead of a minute later.
                Assert.Equal(2, runs);
            }
        }
    }
}
