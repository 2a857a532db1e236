namespace QuaraNo.Common.Threading.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using Xunit;

    public class ThreadSafeListTests
    {
        [Fact]
        public void AddRemovePopAndClear()
        {
            var unique = new ThreadSafeList<string>(true);
            unique.Add("a");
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
    }
}
