using System;
using System.Collections.Generic;
using System.Linq;
using Cyvaza.Core.Collections;
using Cyvaza.Core.Extensions;
using Xunit;

namespace Cyvaza.Tests.Core
{
    public class CoreSequenceTests
    {
        private sealed class Descending : IComparer<int>
        {
            public int Compare(int x, int y)
            {
                return y.CompareTo(x);
            }
        }

        [Fact]
        public void EnumerableExtensions_SortSetsPartitionShuffleZipAndPrint()
        {
            var deps = new[] { Tuple.Create("app", "lib"), Tuple.Create("lib", "core"), Tuple.Create("test", "app") };
            Assert.Equal(new[] { "test", "app", "lib", "core" }, deps.TopologicalSort(d => d.Item1, d => d.Item2));

            ISet<int> set = new HashSet<int> { 1, 2, 3 };
            Assert.Equal(new[] { 1, 2, 3, 4 }, set.Union(new[] { 3, 4 }).OrderBy(i => i));
            Assert.Equal(new[] { 2, 3 }, set.Intersect(new[] { 2, 3, 9 }).OrderBy(i => i));
            Assert.Equal(new[] { 1, 2, 4 }, set.SymmetricExcept(new[] { 3, 4 }).OrderBy(i => i));

            var halves = Enumerable.Range(1, 6).Partition(i => i % 2 == 0);
            Assert.Equal("2, 4, 6 | 1, 3, 5", halves.Item1.PrintAsCsv() + " | " + halves.Item2.PrintAsCsv());

            var shuffled = Enumerable.Range(1, 20).Shuffle(seed: 7);
            Assert.Equal(shuffled, Enumerable.Range(1, 20).Shuffle(seed: 7));
            Assert.Equal(Enumerable.Range(1, 20), shuffled.OrderBy(i => i));

            Assert.Equal("1a, 2-", new[] { 1, 2 }.ZipWithDefault(new[] { "a" }, (i, s) => i + (s ?? "-")).PrintAsCsv());
            Assert.Equal("<1>; <2>", new[] { 1, 2 }.PrintSequence(i => "<" + i + ">", "; "));
            Assert.Equal("hi", new byte[] { 104, 105 }.PrintSequence(asString: true));
        }

        [Theory]
        [InlineData(new[] { 1, 2, 3 }, new[] { 1, 2 }, false)]
        [InlineData(new[] { 1, 2 }, new[] { 1, 2, 3 }, false)]
        [InlineData(new[] { 1, 2 }, new[] { 1, 2 }, true)]
        public void SequenceMatches_NeedsEqualLengths(int[] left, int[] right, bool expected)
        {
            Assert.Equal(expected, left.SequenceMatches(right));
        }

        [Fact]
        public void Except_RemovesOtherFromSet()
        {
            ISet<int> set = new HashSet<int> { 1, 2, 3 };

            Assert.Equal(new[] { 1, 3 }, set.Except(new[] { 2, 9 }).OrderBy(i => i));
        }

        [Theory]
        [InlineData(new[] { 5, 0, 3 }, 5, 0)]
        [InlineData(new[] { 0, 4, 2 }, 4, 0)]
        [InlineData(new int[0], -1, -1)]
        public void MaxOrDefaultMinOrDefault_KeepItemsEqualToDefault(int[] items, int max, int min)
        {
            var @default = items.Length == 0 ? -1 : 0;

            Assert.Equal(max, items.MaxOrDefault(@default));
            Assert.Equal(min, items.MinOrDefault(@default));
        }

        [Fact]
        public void RemoveRangeSubstringSwap_AcceptRangesEndingAtTheLastItem()
        {
            IList<int> list = new List<int> { 0, 1, 2, 3, 4 };
            EnumerableExtensions.RemoveRange(list, 2, 3);
            Assert.Equal(new[] { 0, 1 }, list);

            var bytes = new byte[] { 10, 11, 12, 13, 14, 15, 16, 17, 18, 19 };
            Assert.Equal(new byte[] { 16, 17, 18, 19 }, bytes.Substring(6, 4));
            Assert.Throws<ArgumentOutOfRangeException>(() => bytes.Substring(7, 4));

            Assert.Throws<ArgumentOutOfRangeException>(() => list.Swap(0, 2));
            list.Swap(0, 1);
            Assert.Equal(new[] { 1, 0 }, list);
        }

        [Fact]
        public void ListExtensions_StackAndHybridQuickSort()
        {
            var stack = new LinkedList<int>();
            stack.Push(1);
            stack.Push(2);
            Assert.Equal(2, stack.Peek());
            Assert.Equal(2, stack.Pop());
            Assert.Equal(1, stack.Pop());
            Assert.Throws<InvalidOperationException>(() => stack.Pop());

            var random = new Random(5);
            foreach (var count in new[] { 9, 150, 3000 })
            {
                IList<int> items = Enumerable.Range(0, count).Select(_ => random.Next(count / 3)).ToList();
                var expected = items.OrderByDescending(i => i).ToList();
                ListExtensions.QuickSort(items, new DelegateComparer<int>((x, y) => y.CompareTo(x)));
                Assert.Equal(expected, items);
            }

            IList<int> generic = new List<int> { 2, 1, 3 };
            ListExtensions.QuickSort(generic, new Descending());
            Assert.Equal(new[] { 3, 2, 1 }, generic);
            var array = new[] { 9, 3, 5, 1, 7 };
            ListExtensions.QuickSort(new ArraySegment<int>(array, 1, 3));
            Assert.Equal(new[] { 9, 1, 3, 5, 7 }, array);
        }
    }
}
