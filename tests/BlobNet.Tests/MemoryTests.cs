/*
 * Exercises domains that stay in Memory storage, using the ShopDomain and Item model. It covers
 * status values that are written, overwritten, set to null and read back, the rules on property
 * names, BlobLists of values and of parts with their List-like operations, and GetItems finding
 * parts. Each test makes its own domain with a new Guid, so no test depends on another's state.
 */
using System;
using System.Linq;

using BlobNet.Base.Collections;
using Xunit;

namespace BlobNet.Tests
{
    /// <summary>
    /// Domains that keep their status in memory.
    /// </summary>
    public class MemoryTests
    {
        [Fact]
        public void DomainValuesAreSetUpdatedAndReadBack()
        {
            var domain = new ShopDomain(Guid.NewGuid());
            var first = new Item(domain);
            var second = new Item(domain);

            Assert.False(domain.Has("Name"));
            domain.Name = "shop";
            domain.Colour = Colour.Green;
            domain.Item = first;
            domain.Name = "corner shop";
            domain.Colour = Colour.Blue;
            domain.Item = second;

            Assert.True(domain.Has("Name"));
            Assert.Equal("corner shop", domain.Name);
            Assert.Equal(Colour.Blue, domain.Colour);
            Assert.Same(second, domain.Item);

            // Setting null still counts as a stored value: Has stays true while the getters return
            // null.
            domain.Name = null;
            domain.Item = null;
            Assert.True(domain.Has("Name"));
            Assert.Null(domain.Name);
            Assert.Null(domain.Item);
        }

        [Fact]
        public void PropertyNamesAreChecked()
        {
            var domain = new ShopDomain(Guid.NewGuid());

            // A 100-character name is accepted. An empty name, a 101-character name, a hyphen and
            // a space each throw ArgumentException, and Has checks names the same way Store does.
            domain.Store(new string('a', 100), "longest");
            Assert.Throws<ArgumentException>(() => domain.Store("", "x"));
            Assert.Throws<ArgumentException>(() => domain.Store(new string('a', 101), "x"));
            Assert.Throws<ArgumentException>(() => domain.Store("my-name", "x"));
            Assert.Throws<ArgumentException>(() => domain.Has("a b"));
        }

        [Fact]
        public void ValueListWorksInMemory()
        {
            var domain = new ShopDomain(Guid.NewGuid());
            var list = new BlobList<int>(domain, new[] { 7, 3 });

            list.InsertRange(1, new[] { 21, 22 });
            Assert.Equal(new[] { 7, 21, 22, 3 }, list);
            // From [7, 21, 22, 3], Add and Insert(0) give [9, 7, 21, 22, 3, 5], and AddRange
            // appends 1. Removing 21 and then index 0 leaves [7, 22, 3, 5, 1], and the indexer set
            // replaces 22 with 4.
            list.Add(5);
            list.Insert(0, 9);
            list.AddRange(new[] { 1 });
            Assert.True(list.Remove(21));
            list.RemoveAt(0);
            list[1] = 4;

            Assert.Equal(new[] { 7, 4, 3, 5, 1 }, list);
            Assert.Equal(4, list[1]);
            Assert.True(list.Contains(5));
            Assert.False(list.Contains(21));
            Assert.Equal(2, list.IndexOf(3));
            Assert.Equal(5, list.Count);
            Assert.Equal(new[] { 4, 3 }, list.GetRange(1, 2));

            list.Sort();
            Assert.Equal(new[] { 1, 3, 4, 5, 7 }, list.ToArray());
            var array = new int[6];
            // CopyTo starts at index 1 of the target, so the first slot keeps its default 0.
            list.CopyTo(array, 1);
            Assert.Equal(new[] { 0, 1, 3, 4, 5, 7 }, array);
        }

        [Fact]
        public void PartListWorksInMemoryAndRefusesOtherDomains()
        {
            var domain = new ShopDomain(Guid.NewGuid());
            var parts = new BlobList<Item>(domain);
            var a = new Item(domain);
            var b = new Item(domain);

            parts.Add(a);
            parts.Insert(0, b);

            Assert.Equal(new[] { b, a }, parts);
            Assert.Equal(1, parts.IndexOf(a));
            // A list belonging to this domain refuses an Item that belongs to a second domain.
            Assert.Throws<InvalidOperationException>(() => parts.Add(new Item(new ShopDomain(Guid.NewGuid()))));
            // Constructing a BlobList<string> without a domain throws NotSupportedException.
            Assert.Throws<NotSupportedException>(() => new BlobList<string>());
        }

        [Fact]
        public void GetItemsFindsPartsHeldDirectlyAndInLists()
        {
            var domain = new ShopDomain(Guid.NewGuid());
            var direct = new Item(domain);
            var listed = new Item(domain);
            var nested = new Item(domain);
            // nested is reachable only through listed.Inner. The count of 3 therefore shows that
            // GetItems follows parts held inside other parts, as well as direct parts and parts in
            // a BlobList. The int list adds nothing.
            listed.Inner = nested;
            domain.Item = direct;
            domain.Items = new BlobList<Item>(domain, new[] { listed });
            domain.Numbers = new BlobList<int>(domain, new[] { 1 });

            var items = domain.GetItems<Item>();

            Assert.Equal(3, items.Count);
            Assert.Contains(direct, items);
            Assert.Contains(listed, items);
            Assert.Contains(nested, items);
        }
    }
}
