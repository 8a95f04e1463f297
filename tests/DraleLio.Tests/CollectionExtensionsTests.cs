/*
 * Checks the thread-safe wrappers on Dictionary and List, and building a ConcurrentDictionary
 * under each duplicate-key rule. It also covers the enumerable helpers ForEach, DistinctByRL,
 * GetPermutations and ToTagValuesDic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraleLio.Utils.TypeExtensions;
using Xunit;

namespace DraleLio.Tests
{
    /// <summary>Dictionaries, lists and enumerables.</summary>
    public class CollectionExtensionsTests
    {
        [Fact]
        public void DictionaryThreadSafe_AddUpdateGetCopyClear()
        {
            var d = new Dictionary<string, int>();
            // On a repeated key, AddThreadSafe returns false and keeps the old value. The update
            // that follows runs the lambda on the existing 1, giving 11.
            Assert.True(d.AddThreadSafe("a", 1));
            Assert.False(d.AddThreadSafe("a", 2));
            d.AddOrUpdateThreadSafe("a", 10, (k, v) => v + 10);
            Assert.Equal(7, d.GetOrAddThreadSafe("c", () => 7));
            // RemoveKeyThreadSafe returns the value it removed, so the default lookup that follows
            // finds no "c" and gives -1.
            Assert.Equal(7, d.RemoveKeyThreadSafe("c"));
            Assert.Equal(-1, d.GetValueOrDefaultThreadSafe("c", -1));
            // CopyAndClearThreadSafe returns the contents and leaves the original dictionary
            // empty.
            Assert.Equal(new Dictionary<string, int> { { "a", 11 } }, d.CopyAndClearThreadSafe());
            Assert.Empty(d);
        }

        [Theory]
        [InlineData(DicDupeHandling.KeepFirst, "a1")]
        [InlineData(DicDupeHandling.KeepLast, "a3")]
        [InlineData(DicDupeHandling.Throw, null)]
        public void ToConcurrentDictionary_DuplicateKeys(DicDupeHandling dupes, string expected)
        {
            // Keys are the first letter, so "a1" and "a3" clash on 'a'. KeepFirst keeps a1,
            // KeepLast keeps a3, and Throw raises a plain Exception.
            Func<string> first = () => new[] { "a1", "b2", "a3" }.ToConcurrentDictionary(s => s[0], s => s, dupes)['a'];
            if (expected == null)
                Assert.Throws<Exception>(() => first());
            else
                Assert.Equal(expected, first());
        }

        [Fact]
        public void ListThreadSafe_AddRemoveShuffle()
        {
            var l = new List<int> { 1, 2, 2, 3 };
            // With true, the existing 3 is removed before 3 is inserted at index 0, giving
            // {3,1,2,2}. RemoveThreadSafe(2) then removes both 2s, leaving {3,1}.
            l.AddThreadSafe(3, true, 0);
            l.RemoveThreadSafe(2);
            Assert.Equal(new[] { 3, 1 }, l);
            Assert.Equal(new[] { 1, 3 }, l.Shuffle().OrderBy(i => i));
        }

        [Fact]
        public void ListAddThreadSafe_NoDupes_IndexAppliesAfterRemoval()
        {
            var l = new List<string> { "a", "b", "x", "x" };
            // Both "x" items are removed first, leaving three items, so index 3 counts against the
            // shorter list and puts "x" at its end.
            l.AddThreadSafe("x", true, 3);
            Assert.Equal(new[] { "a", "b", "x" }, l);
        }

        [Fact]
        public void Enumerables_ForEachDistinctPermutationsTagValues()
        {
            var items = new[] { "a1", "b2", "a3" };
            var seen = new List<string>();
            items.Where(s => true).ForEach(seen.Add);
            Assert.Equal(items, seen);
            Assert.Equal(new[] { "a1", "b2" }, items.DistinctByRL(s => s[0]));
            // Five distinct items give 5! = 120 orderings, all of them different.
            Assert.Equal(120, new[] { 1, 2, 3, 4, 5 }.GetPermutations(true).Select(p => string.Join("", p)).Distinct().Count());
            // A repeated tag keeps its first value, turned into text, and a row holding only a tag
            // maps to null.
            var tags = new List<object[]> { new object[] { "t1", 1 }, new object[] { "t1", 2 }, new object[] { "t2" } }.ToTagValuesDic(true);
            Assert.Equal(new Dictionary<string, object> { { "t1", "1" }, { "t2", null } }, tags);
        }

        [Fact]
        public void Enumerables_ForEachAndDistinctByRL_RunOverACopyOfAList()
        {
            var l = new List<string> { "a1", "b2", "a3" };
            ((IEnumerable<string>)l).ForEach(s => l.Add(s + "x"));
            Assert.Equal(6, l.Count);
            var seen = new List<string>();
            foreach (var s in l.DistinctByRL(s => s[0]))
            {
                seen.Add(s);
                l.Remove(s);
            }
            Assert.Equal(new[] { "a1", "b2" }, seen);
        }
    }
}
