/*
 * Tests that Locker.GetLock blocks a second claim on a held id until Release, without blocking
 * claims on other ids.
 */
namespace QuaraNo.Common.Threading.Tests
{
    using System;
    using System.Threading.Tasks;
    using Xunit;

    public class LockerTests
    {
        [Fact]
        public async Task GetLockWaitsForReleaseOfTheSameId()
        {
            var locker = new Locker<int, string>();
            locker.GetLock(1, "first");

            var second = Task.Run(() => locker.GetLock(1, "second"));
            locker.GetLock(2, "other");

            await Task.Delay(150);
            Assert.False(second.IsCompleted);
            // With the two extra arguments, GetLock gives up on the held id 2 and throws instead
            // of waiting.
            Assert.Throws<ClaimLockFailedException<int>>(() => locker.GetLock(2, "again", 2, 10));
            locker.Release(1);
            await second.WaitAsync(TimeSpan.FromSeconds(2));
        }
    }
}
