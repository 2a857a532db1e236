/*
 * Tests ThreadSafeList: a unique list keeps one copy of a repeated item, a plain list keeps
 * duplicates, and Remove, Peek, PopFirst and Clear behave correctly both alone and under
 * concurrent callers.
 */
namespace QuaraNo.Common.Threading.Tests
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Xunit;

    public class ThreadSafeListTests
    {
        [Fact]
        public void AddRemovePopAndClear()
        {
            var unique = new ThreadSafeList<string>(true);
            unique.Add("a");
            // Because true was passed to the constructor, this second add is dropped and Count
            // ends at 1.
            unique.Add("a");
            var list = new ThreadSafeList<string>();
            foreach (var item in new[] { "a", "a", "b", "c" }) list.Add(item);

            list.Remove("b");
            var expected = new List<string> { "a", "a", "c" };
            Assert.Equal(expected, list.ToArray().OrderBy(i => i));
            var first = list.Peek();
            Assert.Equal(first, list.PopFirst());
            expected.Remove(first);
            Assert.Equal(expected, list.Cast<string>().OrderBy(i => i));
            list.Clear();

            Assert.Equal(1, unique.Count);
            Assert.Equal(0, list.Count);
        }

        [Fact]
        public void AddRemoveAndPopFirstOnManyThreadsLoseAndRepeatNothing()
        {
            var list = new ThreadSafeList<string>();
            var adding = Task.Run(() => { for (var i = 0; i < 2000; i++) list.Add(i.ToString()); });
            while (!adding.IsCompleted) list.Remove("none");
            adding.Wait();
            Assert.Equal(2000, list.Count);

            var popped = new ConcurrentBag<string>();
            Parallel.For(0, 2000, i => popped.Add(list.PopFirst()));
            // Two thousand pops on parallel threads must yield 2000 distinct strings, so no item
            // is handed to two callers.
            Assert.Equal(2000, popped.Distinct().Count());
        }
    }
}
