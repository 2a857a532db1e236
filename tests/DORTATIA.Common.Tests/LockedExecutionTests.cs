/*
 * Tests LockedExecution: callbacks for one uid run one after another while other uids go through,
 * a thrown exception goes to the handler or is rethrown and frees the uid, and a null uid is
 * rejected.
 */
namespace QuaraNo.Common.Threading.Tests
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Xunit;

    public class LockedExecutionTests
    {
        [Fact]
        public async Task CallbacksForOneUidRunOneAfterAnother()
        {
            var execution = new LockedExecution<string>();
            var started = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            var waited = new ManualResetEventSlim();

            var first = Task.Run(() => execution.Execute("a", uid => { started.Set(); release.Wait(5000); }));
            Assert.True(started.Wait(2000));
            // The fourth argument is called when this call finds the uid held; waited being set
            // while second is unfinished shows that second is waiting behind first.
            var second = Task.Run(() => execution.Execute("a", uid => { }, null, uid => waited.Set()));

            Assert.True(execution.Execute("b", uid => { }));
            Assert.True(waited.Wait(2000));
            Assert.False(second.IsCompleted);
            release.Set();
            Assert.True(await first && await second);
        }

        [Fact]
        public void AnExceptionGoesToTheHandlerOrIsThrownAndFreesTheUid()
        {
            var execution = new LockedExecution<string>();
            Exception handled = null;

            Assert.False(execution.Execute("a", uid => throw new InvalidOperationException(), (uid, ex) => handled = ex));
            Assert.IsType<InvalidOperationException>(handled);
            Assert.Throws<InvalidOperationException>(() => execution.Execute("a", uid => throw new InvalidOperationException()));
            // This callback would throw only if the call had to wait, so a true result shows the
            // throw above left uid a free.
            Assert.True(execution.Execute("a", uid => { }, null, uid => throw new Exception("uid is still held")));
            Assert.Throws<ArgumentNullException>(() => execution.Execute(null, uid => { }));
        }
    }
}
