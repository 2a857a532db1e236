/*
 * Tests LockRunner locking on a value. A value held through GetLock refuses LockedAction until
 * Release, and an action that throws or expires is reported and then frees the value. WaitForLock
 * waits for the holder until its retry time runs out or a cancel arrives. DefaultWaitForLock
 * either runs the action or throws LockingTimeoutException after LockDefaults.RetryTimeout.
 */
namespace QuaraNo.Common.Threading.Tests
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Xunit;

    public class LockRunnerTests
    {
        [Fact]
        public void AHeldValueRefusesLockedActionUntilItIsFree()
        {
            var runner = new LockRunner<LockRunnerTests, int>();
            Exception error = null;

            Assert.True(runner.GetLock(1));
            // A new runner with the same type arguments sees the lock that runner holds, but a
            // runner whose first type argument is string does not; the held lock belongs to the
            // type arguments, not to one runner instance.
            Assert.False(new LockRunner<LockRunnerTests, int>().LockedAction(1, token => { }));
            Assert.True(new LockRunner<string, int>().LockedAction(1, token => { }));
            runner.Release(1);
            Assert.False(runner.LockedAction(1, TimeSpan.FromSeconds(5), token => throw new InvalidOperationException(), ex => error = ex));
            Assert.IsType<InvalidOperationException>(error);
            // The action threw, yet the value is free again; the same holds after the timed-out
            // action below.
            Assert.True(runner.LockedAction(1, token => { }));
            Assert.False(runner.LockedAction(1, TimeSpan.FromMilliseconds(50), token => token.WaitHandle.WaitOne(5000), ex => error = ex));
            Assert.IsType<LockingTimeoutException>(error);
            Assert.True(runner.LockedAction(1, token => { }));
        }

        [Fact]
        public async Task WaitForLockWaitsForTheHolderUntilRetryOrCancel()
        {
            var runner = new LockRunner<LockRunnerTests, int>();
            var forever = TimeSpan.FromSeconds(5);
            Exception error = null;

            runner.GetLock(2);
            var waiting = runner.WaitForLockAsync(2, forever, forever, token => { }, null, CancellationToken.None);
            await Task.Delay(100);
            Assert.False(waiting.IsCompleted);
            runner.Release(2);
            Assert.True(await waiting);

            runner.GetLock(2);
            // The first TimeSpan, here 100 ms, limits the wait for the held value. With no
            // handler, this wait returns false instead of throwing, unlike the cancel below.
            // WaitAsync only puts a bound on how long the test waits.
            Assert.False(await runner.WaitForLockAsync(2, TimeSpan.FromMilliseconds(100), forever, token => { }, null, CancellationToken.None).WaitAsync(forever));
            Assert.False(new LockRunner<LockRunnerTests, int>(new CancellationTokenSource(100).Token).WaitForLock(2, forever, forever, token => { }, ex => error = ex));
            Assert.IsType<LockingCancelledException>(error);
            await Assert.ThrowsAsync<LockingCancelledException>(() => runner.WaitForLockAsync(2, forever, forever, token => { }, null, new CancellationTokenSource(100).Token));
            runner.Release(2);
        }

        [Fact]
        public void DefaultWaitForLockRunsTheActionOrTimesOut()
        {
            var runner = new LockRunner<LockRunnerTests, int>();
            var ran = false;
            var retry = LockDefaults.RetryTimeout;

            runner.DefaultWaitForLock(3, token => ran = true);
            Assert.True(ran);
            LockDefaults.RetryTimeout = TimeSpan.FromMilliseconds(100);
            runner.GetLock(3);
            try
            {
                Assert.Throws<LockingTimeoutException>(() => runner.DefaultWaitForLock(3, token => { }));
            }
            finally
            {
                // RetryTimeout is a static default shared by every runner, so it is restored in
                // finally even when the assert fails.
                LockDefaults.RetryTimeout = retry;
                runner.Release(3);
            }
        }
    }
}
