/*
 * Tests TaskRunner.RunWithExpiration and its async form. A finished action returns true and runs
 * the success callback. A failing action returns false, with the error passed to the handler, or
 * rethrown when there is no handler. An action that outlives its expiration has its token
 * cancelled and ends with LockingTimeoutException. A caller cancel returns false without calling
 * the handler.
 */
namespace QuaraNo.Common.Threading.Tests
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Xunit;

    public class TaskRunnerTests
    {
        /// <summary>
        /// The context of a blocked thread: what is posted to it never runs
        /// </summary>
        class BlockedThreadContext : SynchronizationContext
        {
            /// <summary>
            /// Because every posted callback is dropped, any continuation sent back to this context
            /// never runs, and a call that needed one would hang its thread.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) { }
        }

        [Fact]
        public void RunWithExpirationRunsTheActionAndHandsOnItsError()
        {
            var handled = false;
            Exception error = null;
            Action<CancellationToken> failing = token => throw new InvalidOperationException();

            Assert.True(TaskRunner.RunWithExpiration(CancellationToken.None, TimeSpan.FromSeconds(5), token => { }, () => handled = true, null));
            Assert.True(handled);
            Assert.False(TaskRunner.RunWithExpiration(CancellationToken.None, TimeSpan.FromSeconds(5), failing, null, ex => error = ex));
            Assert.IsType<InvalidOperationException>(error);
            Assert.Throws<InvalidOperationException>(() => TaskRunner.RunWithExpiration(CancellationToken.None, TimeSpan.FromSeconds(5), failing, null, null));
        }

        [Fact]
        public async Task AnExpiredActionIsCancelledWithLockingTimeoutException()
        {
            var cancelled = false;
            Exception error = null;
            Action<CancellationToken> slow = token => cancelled = token.WaitHandle.WaitOne(5000);

            Assert.False(await TaskRunner.RunWithExpirationAsync(CancellationToken.None, TimeSpan.FromMilliseconds(50), slow, null, ex => error = ex, null));
            Assert.True(cancelled);
            Assert.IsType<LockingTimeoutException>(error);
            Assert.Throws<LockingTimeoutException>(() => TaskRunner.RunWithExpiration(CancellationToken.None, TimeSpan.FromMilliseconds(50), slow, null, null));
            // A zero expiration is not treated as no limit: the slow action still ends in
            // LockingTimeoutException.
            Assert.Throws<LockingTimeoutException>(() => TaskRunner.RunWithExpiration(CancellationToken.None, TimeSpan.Zero, slow, null, null));
        }

        [Fact]
        public void ACallerCancelEndsTheRunWithoutAnError()
        {
            Exception error = null;
            var cancelling = new CancellationTokenSource(50);
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();

            // The caller's source cancels after 50 ms while the action is still inside, and the
            // run returns false without calling the handler; an already-cancelled token below gets
            // the same result.
            Assert.False(TaskRunner.RunWithExpiration(cancelling.Token, TimeSpan.FromSeconds(5), token => { token.WaitHandle.WaitOne(5000); Thread.Sleep(50); }, null, ex => error = ex));
            Assert.False(TaskRunner.RunWithExpiration(cancelled.Token, TimeSpan.FromSeconds(5), token => { }, null, ex => error = ex));
            Assert.Null(error);
        }

        [Fact]
        public void TheSyncCallsEndOnAThreadWithASynchronizationContext()
        {
            var ran = 0;
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new BlockedThreadContext());
                if (TaskRunner.RunWithExpiration(CancellationToken.None, TimeSpan.FromSeconds(5), token => Thread.Sleep(10), null, null)) ran++;
                new LockRunner<TaskRunnerTests, int>().DefaultWaitForLock(1, token => { Thread.Sleep(10); ran++; });
            }) { IsBackground = true };

            thread.Start();
            // A join within 5 s with ran at 2 shows both sync calls finished on this thread even
            // though its context never runs posted work.
            Assert.True(thread.Join(5000));
            Assert.Equal(2, ran);
        }
    }
}
