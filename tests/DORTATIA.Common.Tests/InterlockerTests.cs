/*
 * Checks each result of Interlocker.Execute: a normal run is Executed, a nested call while a block
 * runs is Skipped, a later call after the block ends is Executed again, and a null action is Null.
 */
namespace QuaraNo.Common.Threading.Tests
{
    using Xunit;

    public class InterlockerTests
    {
        [Fact]
        public void ExecuteSkipsACallerWhileTheBlockRuns()
        {
            var interlocker = new Interlocker();
            var inner = Interlocker.ExecutionState.Null;

            var outer = interlocker.Execute(() => inner = interlocker.Execute(() => { }));

            Assert.Equal(Interlocker.ExecutionState.Executed, outer);
            Assert.Equal(Interlocker.ExecutionState.Skipped, inner);
            Assert.Equal(Interlocker.ExecutionState.Executed, interlocker.Execute(() => { }));
            Assert.Equal(Interlocker.ExecutionState.Null, interlocker.Execute(null));
        }
    }
}
