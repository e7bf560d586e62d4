/*
 * Repeats the list tests on domains switched to Persistent storage. Beyond the in-memory cases, it
 * checks that an enumerator fails after its list changes and that adding a loose part attaches it
 * to the list's domain. It also checks that a second ShopDomain with the same id reads both lists
 * back in their order. Each test calls ReleaseStatusResources after its last assertion.
 */
using System;
using System.Linq;

using BlobNet.Base.Collections;
using BlobNet.Base.Enums;
using Xunit;

namespace BlobNet.Tests
{
    /// <summary>
    /// BlobLists of a domain switched to Persistent, through the provider and its stand-in.
    /// </summary>
    public class PersistentListTests
    {
        [Fact]
        public void ValueListWorksInPersistentStorage()
        {
            var domain = ShopDomain.NewPersistent();
            var list = new BlobList<int>(domain, new[] { 3, 1, 2 });

            Assert.Equal(StatusStorageType.Persistent, list.StatusStorage);
            Assert.Equal(new[] { 3, 1, 2 }, list);
            // From [3, 1, 2], Add and Insert(0) give [9, 3, 1, 2, 5], and the indexer set turns 3
            // into 4. Removing the value 1 and then index 0 leaves [4, 2, 5].
            list.Add(5);
            list.Insert(0, 9);
            list[1] = 4;
            Assert.True(list.Remove(1));
            list.RemoveAt(0);

            Assert.Equal(new[] { 4, 2, 5 }, list);
            Assert.Equal(2, list[1]);
            Assert.True(list.Contains(5));
            Assert.False(list.Contains(3));
            Assert.Equal(2, list.IndexOf(5));
            Assert.Equal(3, list.Count);
            Assert.Equal(new[] { 2, 5 }, list.GetRange(1, 2));

            list.AddRange(new[] { 8 });
            // [4, 2, 5] plus 8 is [4, 2, 5, 8], and inserting 6, 7 at index 1 gives [4, 6, 7, 2,
            // 5, 8].
            list.InsertRange(1, new[] { 6, 7 });
            Assert.Equal(new[] { 4, 6, 7, 2, 5, 8 }, list);
            list.Sort();
            Assert.Equal(new[] { 2, 4, 5, 6, 7, 8 }, list.ToArray());
            var array = new int[7];
            list.CopyTo(array, 1);
            Assert.Equal(new[] { 0, 2, 4, 5, 6, 7, 8 }, array);

            var enumerator = list.GetEnumerator();
            Assert.True(enumerator.MoveNext());
            // Changing the list after MoveNext makes the next MoveNext throw
            // InvalidOperationException, as List<T> enumerators do.
            list.Add(1);
            Assert.Throws<InvalidOperationException>(() => enumerator.MoveNext());

            list.Clear();
            Assert.Empty(list);
            domain.ReleaseStatusResources();
        }

        [Fact]
        public void PartListWorksInPersistentStorage()
        {
            var domain = ShopDomain.NewPersistent();
            var parts = new BlobList<Item>(domain);
            // This item has no domain. Adding it to the list attaches it to the list's domain and
            // moves it to Persistent storage, as the next two assertions check.
            var loose = new Item(null) { Label = "loose" };
            var a = new Item(domain) { Label = "a" };
            var b = new Item(domain) { Label = "b" };

            parts.Add(loose);
            Assert.Same(domain, loose.Domain);
            Assert.Equal(StatusStorageType.Persistent, loose.StatusStorage);
            parts.Insert(0, a);
            // The set replaces loose at index 1 with b, and loose is then added again at the end,
            // giving a, b, loose.
            parts[1] = b;
            parts.Add(loose);

            Assert.Equal(new[] { "a", "b", "loose" }, parts.Select(x => x.Label));
            Assert.True(parts.Contains(parts[2]));
            Assert.Equal(1, parts.IndexOf(b));
            Assert.True(parts.Remove(a));
            // After removing a, the list is [b, loose], so the range of one item at index 1 is
            // loose.
            Assert.Equal(new[] { "loose" }, parts.GetRange(1, 1).Select(x => x.Label));
            Assert.Throws<InvalidOperationException>(() => parts.Add(new Item(new ShopDomain(Guid.NewGuid()))));

            parts.Clear();
            Assert.Empty(parts);
            domain.ReleaseStatusResources();
        }

        [Fact]
        public void AnotherInstanceReadsBothListsBackInOrder()
        {
            var domain = ShopDomain.NewPersistent();
            domain.Numbers = new BlobList<int>(domain, new[] { 3, 1, 2 });
            domain.Items = new BlobList<Item>(domain, new[] { new Item(domain) { Label = "x" }, new Item(domain) { Label = "y" } });

            // Nothing is set on this instance, so matching values in matching order show that both
            // lists were read from storage.
            var again = new ShopDomain(domain.EntityId);

            Assert.Equal(new[] { 3, 1, 2 }, again.Numbers);
            Assert.Equal(new[] { "x", "y" }, again.Items.Select(x => x.Label));
            domain.ReleaseStatusResources();
        }
    }
}
