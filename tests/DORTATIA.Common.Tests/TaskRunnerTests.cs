namespace QuaraNo.Common.Threading.Tests
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Xunit;

    public class TaskRunnerTests
    {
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
        }
    }
}
