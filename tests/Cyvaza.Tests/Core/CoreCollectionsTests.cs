using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Cyvaza.Core.Collections;
using Cyvaza.Core.Extensions;
using Cyvaza.Core.Xml;
using Xunit;

namespace Cyvaza.Tests.Core
{
    public class SetHolder
    {
        public List<XmlSerializableSet<int>> Sets = new List<XmlSerializableSet<int>>();
        public XmlSerializableDictionary<string, int> Map;
        public string After;
    }

    public class CoreCollectionsTests
    {
        private static string Sorted(IEnumerable<int> items)
        {
            return string.Join(",", items.OrderBy(i => i));
        }

        [Fact]
        public void Sets_HybridConcurrentImmutableAndReadOnly_ActAsSets()
        {
            var hybrid = new HybridSet<int>(Enumerable.Range(0, 12).Select(i => i % 11));
            hybrid.ExceptWith(new[] { 0, 1 });
            Assert.Equal(9, hybrid.Count);
            Assert.True(hybrid.IsProperSubsetOf(Enumerable.Range(0, 20)));

            var concurrent = new ConcurrentSet<int>();
            Assert.True(concurrent.TryAdd(3));
            Assert.False(concurrent.TryAdd(3));
            Assert.Empty(concurrent.TryUnionWith(new[] { 4, 5 }));
            Assert.Equal("3,4,5", Sorted(concurrent));

            ISet<int> immutable = new[] { 2, 2, 1 }.ToImmutableSet();
            Assert.Equal(2, immutable.Count);
            Assert.Throws<NotSupportedException>(() => immutable.Add(3));

            var backing = new HashSet<int> { 1 };
            var readOnly = backing.AsReadOnlySet();
            backing.Add(2);
            Assert.True(readOnly.Contains(2));
            Assert.True(readOnly.SetEquals(new[] { 2, 1 }));
        }

        [Fact]
        public void ListSet_FromUnsortedInput_FindsEveryItem()
        {
            var set = new ListSet<int>(new[] { 17, 3, 11, 3, 13 });

            Assert.Equal(new[] { 3, 11, 13, 17 }, set);
            Assert.True(new[] { 3, 11, 13, 17 }.All(set.Contains));
            Assert.False(set.Add(17));
            Assert.Equal(2, set.IndexOf(13));
            Assert.Equal(-1, set.IndexOf(12));
        }

        [Theory]
        [InlineData("SetEquals", new[] { 1, 2, 2 }, true)]
        [InlineData("IsProperSupersetOf", new[] { 1, 1 }, true)]
        [InlineData("IsProperSubsetOf", new[] { 1, 2, 1, 2 }, false)]
        [InlineData("IsProperSubsetOf", new[] { 1, 2, 1, 3 }, true)]
        public void ListSet_Comparisons_CountDuplicatesInOtherOnce(string method, int[] other, bool expected)
        {
            var set = new ListSet<int>(new[] { 2, 1 });
            var result = (bool)typeof(ListSet<int>).GetMethod(method).Invoke(set, new object[] { other });

            Assert.Equal(expected, result);
        }

        [Fact]
        public void SymmetricExceptWith_DuplicatesInOther_CountOnce()
        {
            var list = new ListSet<int>(new[] { 1, 2 });
            list.SymmetricExceptWith(new[] { 2, 3, 3 });
            ISet<int> concurrent = new ConcurrentSet<int>();
            concurrent.Add(1);
            concurrent.Add(2);
            concurrent.SymmetricExceptWith(new List<int> { 2, 3, 3 });

            Assert.Equal("1,3", Sorted(list));
            Assert.Equal("1,3", Sorted(concurrent));
        }

        [Fact]
        public void ConcurrentSet_WithAComparer_MatchesItemsEqualUnderIt()
        {
            Func<ConcurrentSet<string>> make = () =>
            {
                var set = new ConcurrentSet<string>(StringComparer.OrdinalIgnoreCase);
                set.TryAdd("a");
                set.TryAdd("b");
                return set;
            };

            var intersected = make();
            Assert.Empty(intersected.TryIntersectWith(new List<string> { "A" }));
            Assert.Equal(new[] { "a" }, intersected);
            var excepted = make();
            Assert.Empty(excepted.TryExceptWith(new List<string> { "A" }));
            Assert.Equal(new[] { "b" }, excepted);
            var symmetric = make();
            Assert.Empty(symmetric.TrySymmetricExceptWith(new List<string> { "A", "c", "C" }));
            Assert.Equal(new[] { "b", "c" }, symmetric.OrderBy(s => s));
            Assert.True(make().IsSubsetOf(new List<string> { "A", "B" }));
            Assert.True(make().IsProperSubsetOf(new List<string> { "A", "B", "c" }));
        }

        [Fact]
        public void ListSet_WithAnEqualityComparer_MatchesItemsEqualUnderIt()
        {
            var unsorted = new ListSet<Tuple<int, string>>(10, new SelectedValueEqualityComparer<Tuple<int, string>, int>(t => t.Item1));
            unsorted.UnionWith(new[] { Tuple.Create(1, "a"), Tuple.Create(1, "b"), Tuple.Create(2, "c") });
            Assert.Equal("a,c", string.Join(",", unsorted.Select(t => t.Item2)));
            Assert.True(unsorted.Overlaps(new[] { Tuple.Create(2, "x") }));
            Assert.True(unsorted.IsSubsetOf(new[] { Tuple.Create(1, "x"), Tuple.Create(2, "y") }));
            unsorted.ExceptWith(new[] { Tuple.Create(1, "x") });
            Assert.Equal("c", unsorted.Single().Item2);

            var sorted = new ListSet<string>(10, StringComparer.OrdinalIgnoreCase);
            sorted.UnionWith(new[] { "b", "a", "B" });
            Assert.Equal(new[] { "a", "b" }, sorted);
            Assert.Equal(1, sorted.IndexOf("B"));
            sorted.SymmetricExceptWith(new[] { "A" });
            Assert.Equal(new[] { "b" }, sorted);
            sorted.IntersectWith(new[] { "B", "b" });
            Assert.Single(sorted);
        }

        [Fact]
        public void XmlSerializable_SetsAndDictionaryInsideAClass_ReadBack()
        {
            var holder = new SetHolder { Map = new XmlSerializableDictionary<string, int> { { "one", 1 }, { "two", 2 } }, After = "end" };
            holder.Sets.Add(new XmlSerializableSet<int>());
            holder.Sets.Add(new XmlSerializableSet<int>(new[] { 4, 3 }));
            var serializer = new XmlSerializer(typeof(SetHolder));
            var writer = new StringWriter();
            serializer.Serialize(writer, holder);

            var back = (SetHolder)serializer.Deserialize(new StringReader(writer.ToString()));

            Assert.Equal(new[] { "", "3,4" }, back.Sets.Select(Sorted));
            Assert.True(back.Map.AreContentsEqualWith(holder.Map));
            Assert.Equal("end", back.After);
        }

        [Fact]
        public void Dictionaries_ScopedMultiEmptyAndExtensions_Work()
        {
            var parent = new Dictionary<string, int> { { "a", 1 }, { "b", 2 } };
            var scoped = new ScopedDictionary<string, int>(parent) { { "c", 3 } };
            scoped["b"] = 20;
            Assert.Equal(new[] { "a=1", "b=20", "c=3" }, scoped.OrderBy(p => p.Key).Select(p => p.Key + "=" + p.Value));
            Assert.Equal(2, parent["b"]);
            Assert.False(scoped.Remove("a"));

            var multi = new ScopedMultiDictionary<string, int>(parent);
            multi.Add("a", 10);
            multi.Add("a", 11);
            Assert.Equal(new[] { 10, 11 }, multi.FindAll("a"));
            Assert.Equal(new[] { 2 }, multi.FindAll("b"));

            var byLetter = new[] { "apple", "avocado", "banana" }.ToMultiValueDictionary(s => s[0]);
            Assert.Equal(new[] { "apple", "avocado" }, byLetter.FindAll('a'));

            var map = new Dictionary<string, int>();
            map.AddAll(new[] { "x", "yy", "zzz" }, s => s, s => s.Length);
            map.RemoveAll(k => k.Length == 1);
            map.RemoveAll(new[] { "zzz", "absent" });
            Assert.True(map.AreContentsEqualWith(new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { { "YY", 2 } }, StringComparer.OrdinalIgnoreCase));
            Assert.False(map.AreContentsEqualWith(new Dictionary<string, int> { { "yy", 3 } }));
            Assert.True(map.AreContentsEqualWith(new Dictionary<string, int> { { "YY", 2 } }, StringComparer.OrdinalIgnoreCase));

            IDictionary<string, int> empty = EmptyDictionary<string, int>.Value;
            int value;
            Assert.False(empty.TryGetValue("a", out value));
            Assert.Throws<NotSupportedException>(() => empty.Add("a", 1));
        }

        [Fact]
        public void ScopedDictionary_CopyTo_ServesToArray()
        {
            var scoped = new ScopedDictionary<string, int>(new Dictionary<string, int> { { "a", 1 } }) { { "b", 2 } };

            Assert.Equal(2, scoped.ToArray().Length);
        }

        [Fact]
        public void Comparers_CompareByDelegateSelectedValueAndListPosition()
        {
            var byLength = new DelegateComparer<string>((x, y) => x.Length.CompareTo(y.Length));
            Assert.Equal(new[] { "b", "cc", "aaa" }, new[] { "aaa", "b", "cc" }.OrderBy(s => s, byLength));

            var ignoreCase = new DelegateEqualityComparer<string>((x, y) => string.Equals(x, y, StringComparison.OrdinalIgnoreCase), s => s.ToUpperInvariant().GetHashCode());
            Assert.Equal(2, new[] { "a", "A", "b" }.Distinct(ignoreCase).Count());

            var byFirst = new SelectedValueEqualityComparer<Tuple<int, string>, int>(t => t.Item1);
            Assert.Equal(2, new[] { Tuple.Create(1, "x"), Tuple.Create(1, "y"), Tuple.Create(2, "z") }.Distinct(byFirst).Count());

            var order = new ListPositionComparer<string>(new[] { "low", "mid", "high" }, s => s.Split(':')[0]);
            Assert.Equal(new[] { "low:9", "mid:1", "high:5" }, new[] { "high:5", "low:9", "mid:1" }.OrderBy(s => s, order));
        }
    }
}
