/*
 * Defines the test model. ShopDomain is a BlobDomain whose typed properties each read and write
 * one named status value, and Item is a BlobPart that can hold another Item. Store and Has pass
 * any name straight to SetStatusValue and HasStatusValue, so tests can check the name rules.
 */
using System;

using BlobNet.Base;
using BlobNet.Base.Collections;
using BlobNet.Base.Enums;

namespace BlobNet.Tests
{
    public enum Colour
    {
        Red,
        Green,
        Blue
    }

    /// <summary>
    /// A domain as a caller writes one: typed properties over the status values.
    /// </summary>
    [Serializable]
    public class ShopDomain : BlobDomain
    {
        public ShopDomain(Guid entityId)
            : base(entityId)
        {
        }

        /// <summary>
        /// Switches to Persistent right after construction, before any value is set, so every value
        /// written later goes to Persistent storage.
        /// </summary>
        public static ShopDomain NewPersistent()
        {
            var domain = new ShopDomain(Guid.NewGuid());
            domain.StatusStorage = StatusStorageType.Persistent;
            return domain;
        }

        /// <summary>
        /// Each key matches its property's name. Tests call Has("Name"), so this key must stay
        /// "Name".
        /// </summary>
        public string Name
        {
            get { return GetStatusValue<string>("Name"); }
            set { SetStatusValue("Name", value); }
        }

        public Colour Colour
        {
            get { return GetStatusValue<Colour>("Colour"); }
            set { SetStatusValue("Colour", value); }
        }

        public Item Item
        {
            get { return GetStatusValue<Item>("Item"); }
            set { SetStatusValue("Item", value); }
        }

        public BlobList<int> Numbers
        {
            get { return GetStatusValue<BlobList<int>>("Numbers"); }
            set { SetStatusValue("Numbers", value); }
        }

        public BlobList<Item> Items
        {
            get { return GetStatusValue<BlobList<Item>>("Items"); }
            set { SetStatusValue("Items", value); }
        }

        public void Store(string propertyName, string value)
        {
            SetStatusValue(propertyName, value);
        }

        public bool Has(string propertyName)
        {
            return HasStatusValue(propertyName);
        }
    }

    /// <summary>
    /// A part of the domain; the private constructor is the one the library rebuilds it with.
    /// </summary>
    [Serializable]
    public class Item : BlobPart
    {
        private Item()
        {
        }

        /// <summary>
        /// Passing null as the domain gives a loose item, which the persistent tests attach to a
        /// domain by adding it to a list.
        /// </summary>
        public Item(BlobDomain domain)
            : base(domain, Guid.NewGuid())
        {
        }

        public string Label
        {
            get { return GetStatusValue<string>("Label"); }
            set { SetStatusValue("Label", value); }
        }

        public Item Inner
        {
            get { return GetStatusValue<Item>("Inner"); }
            set { SetStatusValue("Inner", value); }
        }
    }
}
