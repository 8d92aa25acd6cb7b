/*
 * Tests a capacity-bounded recently-used list and a read-only extension collection. The first test
 * shows that seeding keeps the first items up to the capacity, that re-adding moves an item to the
 * front, and that a new item pushes the oldest out. The second shows lookup by type and that the
 * changing calls have no effect.
 */
using System.Collections.Generic;
using System.ServiceModel;
using CALBEREL.Atlas.Collection;
using CALBEREL.Atlas.Model;
using Xunit;

namespace CALBEREL.Atlas.Tests
{
    public class CollectionTests
    {
        [Fact]
        public void RecentlyUsedList_AddsToFront_MovesRepeated_TrimsTail()
        {
            // With capacity 3 and four seeds, a, b and c are kept and d is dropped.
            var list = new ATLeastRecentlyUsedList<string>(3, new List<string> { "a", "b", "c", "d" });
            Assert.Equal(new[] { "a", "b", "c" }, list);

            list.Add("c");
            Assert.Equal(new[] { "c", "a", "b" }, list);

            list.Add("x");
            Assert.Equal(new[] { "x", "c", "a" }, list);
        }

        private class Host : IExtensibleObject<Host>
        {
            public IExtensionCollection<Host> Extensions => null;
        }

        private class ExtA : IExtension<Host>
        {
            public void Attach(Host a_owner) { }
            public void Detach(Host a_owner) { }
        }

        private class ExtB : ExtA
        {
        }

        [Fact]
        public void ReadOnlyExtensionCollection_FindsLastMatch_IgnoresChanges()
        {
            var first = new ExtA();
            var second = new ExtB();
            var collection = new ATReadOnlyExtensionCollection<Host>(new IExtension<Host>[] { first, second });

            // Find returns the last match. ExtB derives from ExtA, so both entries match and
            // second wins.
            Assert.Same(second, collection.Find<ExtA>());
            Assert.Equal(new ExtA[] { first, second }, collection.FindAll<ExtA>());

            // Add and Clear do nothing and Remove returns false, so Count stays 2.
            collection.Add(new ExtA());
            collection.Clear();
            Assert.False(collection.Remove(first));
            Assert.Equal(2, collection.Count);
        }
    }
}
