/*
 * Checks the library against the provider's DataProvider, both through ShopDomain and directly. A
 * new domain's schema exists until ReleaseStatusResources, a second instance with the same id sees
 * persistent values, and a domain filled in memory keeps its content after switching to
 * Persistent. A referenced part also cannot move to another domain. The last test calls the
 * provider without any domain, storing properties and collection items by hand under a schema made
 * with CreateSchema.
 */
using System;
using System.Data;
using System.Linq;

using BlobNet.Base.Collections;
using BlobNet.Base.Enums;
using BlobNet.DefaultDataProviders.SqlServer2008;
using Xunit;

namespace BlobNet.Tests
{
    /// <summary>
    /// Domains behind the provider that the App.config names, through the SQL Server stand-in.
    /// </summary>
    public class ProviderTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own provider.
        /// </summary>
        private readonly DataProvider _provider = new DataProvider();

        [Fact]
        public void NewDomainGetsItsSchemaUntilReleased()
        {
            var domain = new ShopDomain(Guid.NewGuid());

            // The domain is still in Memory storage, yet constructing it already created its
            // schema. Releasing the domain removes that schema.
            Assert.True(domain.CanKeepStatusInDb);
            Assert.Equal(StatusStorageType.Memory, domain.StatusStorage);
            Assert.True(_provider.ExistsBlobDomain(domain.EntityId));

            domain.ReleaseStatusResources();
            Assert.False(_provider.ExistsBlobDomain(domain.EntityId));
        }

        [Fact]
        public void PersistentValuesAreStoredUpdatedAndReadByAnotherInstance()
        {
            var domain = ShopDomain.NewPersistent();
            var first = new Item(domain) { Label = "first" };
            var second = new Item(domain) { Label = "second" };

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
            Assert.Equal("second", domain.Item.Label);

            // The second instance sets nothing, so its Persistent storage and its values can come
            // only from what the first instance wrote.
            var again = new ShopDomain(domain.EntityId);
            Assert.Equal(StatusStorageType.Persistent, again.StatusStorage);
            Assert.Equal("corner shop", again.Name);
            Assert.Equal(Colour.Blue, again.Colour);
            // The part is rebuilt as a new object, so ids and labels are compared instead of
            // references. GetItems returns only second, because first is no longer held.
            Assert.Equal(second.EntityId, again.Item.EntityId);
            Assert.Equal("second", again.Item.Label);
            Assert.Equal(new[] { second.EntityId }, again.GetItems<Item>().Select(x => x.EntityId));

            // Setting values to null on the first instance must also reach storage, since a new
            // instance reads them as null.
            domain.Name = null;
            domain.Item = null;
            again = new ShopDomain(domain.EntityId);
            Assert.Null(again.Name);
            Assert.Null(again.Item);
            domain.ReleaseStatusResources();
        }

        [Fact]
        public void DomainFilledInMemoryKeepsEverythingWhenSwitchedToPersistent()
        {
            var domain = new ShopDomain(Guid.NewGuid());
            domain.Name = "shop";
            // Inner is set to null explicitly, and the loop below checks that this null is still
            // there after the switch.
            domain.Item = new Item(domain) { Label = "held", Inner = null };
            domain.Numbers = new BlobList<int>(domain, new[] { 3, 1, 2 });
            domain.Items = new BlobList<Item>(domain, new[] { new Item(domain) { Label = "x" }, new Item(domain) { Label = "y" } });

            domain.StatusStorage = StatusStorageType.Persistent;

            // Values are checked on the switched instance and on a fresh one, so they must both
            // stay readable and have been written to storage.
            foreach (var read in new[] { domain, new ShopDomain(domain.EntityId) })
            {
                Assert.Equal("shop", read.Name);
                Assert.Equal("held", read.Item.Label);
                Assert.Null(read.Item.Inner);
                Assert.Equal(new[] { 3, 1, 2 }, read.Numbers);
                Assert.Equal(new[] { "x", "y" }, read.Items.Select(x => x.Label));
            }
            domain.ReleaseStatusResources();
        }

        [Fact]
        public void ReferencedPartCannotMoveToAnotherDomain()
        {
            var domain = ShopDomain.NewPersistent();
            var other = new ShopDomain(Guid.NewGuid());
            var item = new Item(domain);
            domain.Item = item;

            // item is held by domain.Item, so attaching it to other throws. Both domains are
            // released because each one created a schema when it was constructed.
            Assert.Throws<InvalidOperationException>(() => item.AttachToBlobDomain(other));
            domain.ReleaseStatusResources();
            other.ReleaseStatusResources();
        }

        [Fact]
        public void ProviderCallsOutsideTheLibrary()
        {
            var domainId = Guid.NewGuid();
            var entityId = Guid.NewGuid();
            var listId = Guid.NewGuid();
            _provider.CreateSchema(domainId);
            try
            {
                // A null string and an int are stored for entityId, plus a property for another
                // entity that must not appear in the registered names. Reading a name that was
                // never stored throws DataException.
                _provider.AddPropertyValue(domainId, entityId, "Name", PropertyValueType.Value, typeof(string).FullName, (string)null);
                _provider.AddPropertyValue(domainId, entityId, "Size", PropertyValueType.Value, typeof(int).FullName, 3);
                _provider.AddPropertyValue(domainId, Guid.NewGuid(), "Other", PropertyValueType.Value, typeof(int).FullName, 4);
                Assert.Equal(new[] { "Name", "Size" }, _provider.RetrieveRegisteredProperties(domainId, entityId).OrderBy(x => x));
                Assert.Null(_provider.RetrievePropertyValue<string>(domainId, entityId, "Name"));
                Assert.Throws<DataException>(() => _provider.RetrievePropertyValue<int>(domainId, entityId, "Missing"));

                _provider.AddEntityToCollection(domainId, listId, 0, typeof(int).FullName, 10);
                _provider.AddEntityToCollection(domainId, listId, 1, typeof(int).FullName, 11);
                // Updating position 1 replaces both the value and the type. The int 11 becomes the
                // long 12L and reads back with the long type name, while position 0 stays the int
                // 10.
                _provider.UpdateEntityToCollection(domainId, listId, 1, typeof(long).FullName, 12L);
                var items = _provider.RetrieveListItems(domainId, listId);
                Assert.Equal(new[] { 0, 1 }, items.Select(x => x.Position));
                Assert.Equal(new object[] { 10, 12L }, items.Select(x => x.Value));
                Assert.Equal(typeof(long).FullName, items[1].FullyQualifiedType);
            }
            finally
            {
                // The finally block removes the schema even when an assertion fails.
                _provider.RemoveSchema(domainId);
            }
        }
    }
}
