/*
 * Stores a list of BlobParts in the data provider as rows, each holding a position, the part's
 * full type name and its EntityId, under the domain's id and this list's EntityId. Reads rebuild
 * an item through ObjectBuilder from the stored type name and id, and lookups by item match on the
 * part's EntityId rather than on equality. Each write method bumps Version once.
 */
using System;
using System.Collections.Generic;
using BlobNet.Base.Common;
using BlobNet.Base.Enums;

namespace BlobNet.Base.Collections.List
{
    [Serializable]
    internal class BlobPartsPersistentList<TType> : PersistentListBase<TType>
    {
        /// <summary>for serialization</summary>
        private BlobPartsPersistentList() { }
        /// <summary>
        /// Opens a list by id without adding items; GetRange uses it to wrap the copied rows.
        /// </summary>
        public BlobPartsPersistentList(BlobDomain blobDomain, Guid collectionId)
            : this(blobDomain, collectionId, null)
        { }
        public BlobPartsPersistentList(BlobDomain blobDomain, Guid collectionId, IEnumerable<TType> source)
            : base(blobDomain, collectionId, source)
        {
        }

        /// <summary>
        /// The index must lie in 0..Count-1; the row at that index is rebuilt into an item, and a
        /// missing row reads as default.
        /// </summary>
        public override TType this[int index]
        {
            get
            {
                if (index < 0 || index >= Count)
                {
                    throw new ArgumentOutOfRangeException();
                }

                var match = DataProvider.RetrieveListItem(Domain.EntityId, EntityId, index);
                return match != null ? (TType)ObjectBuilder.Default.GetNewInstance(match.FullyQualifiedType, Domain, (Guid)match.Value) : default(TType);
            }
            // Replaces by removing the row at index and adding a row for the new part at the same
            // index. Unlike Add, a part with no domain is not attached here, so it is refused as
            // coming from another domain.
            set
            {
                if (index < 0 || index >= Count)
                {
                    throw new ArgumentOutOfRangeException();
                }

                var domainblobPart = value as BlobPart;

                if (domainblobPart.Domain != Domain)
                {
                    throw new InvalidOperationException("Cant set an BlobPart from another blobDomain");
                }
                var newItem = new TupleList(index, EntityId, domainblobPart.GetType().FullName, domainblobPart.EntityId);

                DataProvider.RemoveEntityFromCollection(Domain.EntityId, EntityId, index);

                //lo grabamos
                DataProvider.AddEntityToCollection(Domain.EntityId, EntityId, index, newItem.FullyQualifiedType, newItem.Value);

                //actualizacion de cambios
                Version++;
            }
        }


        /// <summary>
        /// Copies count rows starting at index into a new list id inside the provider and returns a
        /// list over that id; no items are rebuilt.
        /// </summary>
        public BlobPartsPersistentList<TType> GetRange(int index, int count)
        {
            var newListId = Guid.NewGuid();

            //retornamos una nueva lista.
            DataProvider.CopyListRange(Domain.EntityId, EntityId, newListId, index, count);
            return new BlobPartsPersistentList<TType>(Domain, newListId);
        }

        /// <summary>
        /// Appends at position Count, e.g. position 3 when three items are stored. A detached part
        /// is first attached to this domain, then switched to persistent storage before its row is
        /// written.
        /// </summary>
        public override void Add(TType item)
        {
            var localNextIndex = Count;

            var blobPart = item as BlobPart;
            //si no esta insertado en ningun blobDomain, entonces lo insertamos
            if (blobPart.Domain == null)
            {
                blobPart.AttachToBlobDomain(Domain);
            }

            //si no esta insertado en nuesro blobDomain, entonces no puede ser
            if (blobPart.Domain != Domain)
            {
                throw new InvalidOperationException("Cant set an BlobPart from another blobDomain");
            }
            blobPart.StatusStorage = StatusStorageType.Persistent;
            var newItem = new TupleList(localNextIndex, EntityId, item.GetType().FullName, blobPart.EntityId);

            DataProvider.AddEntityToCollection(Domain.EntityId, EntityId, newItem.Position, newItem.FullyQualifiedType, newItem.Value);

            //actualizacion de cambios
            Version++;
        }

        /// <summary>
        /// Finds the row by the part's EntityId, so another instance with the same id counts as
        /// contained.
        /// </summary>
        public override bool Contains(TType item)
        {
            var domainEntity = item as BlobPart;
            //existe en esta lista?
            return DataProvider.RetrieveListItem(Domain.EntityId, EntityId, domainEntity.EntityId) != null;
        }

        /// <summary>
        /// Returns the stored Position of the row holding the part's EntityId, or -1 when no row
        /// does.
        /// </summary>
        public override int IndexOf(TType item)
        {
            var result = -1;
            var domainEntity = item as BlobPart;
            var match = DataProvider.RetrieveListItem(Domain.EntityId, EntityId, domainEntity.EntityId);
            if (match != null)
            {
                //ok exite
                result = match.Position;
            }
            return result;
        }

        /// <summary>
        /// The index may equal Count, which appends. Unlike Add, the part is neither attached nor
        /// switched to persistent storage here.
        /// </summary>
        public override void Insert(int index, TType item)
        {
            if (index < 0 || index > Count)
            {
                throw new ArgumentOutOfRangeException("index");
            }

            var domainblobPart = item as BlobPart;

            if (domainblobPart.Domain != Domain)
            {
                throw new InvalidOperationException("Cant insert an BlobPart from another blobDomain");
            }
            var newItem = new TupleList(index, EntityId, domainblobPart.GetType().FullName, domainblobPart.EntityId);

            DataProvider.AddEntityToCollection(Domain.EntityId, EntityId, index, newItem.FullyQualifiedType, newItem.Value);

            //actualizacion de cambios
            Version++;
        }

        /// <summary>
        /// A null collection does nothing. Items get consecutive positions from index, so index 2
        /// with three items writes positions 2, 3 and 4. Rows written before a failing item remain,
        /// and Version rises once per call, even for an empty collection.
        /// </summary>
        public override void InsertRange(int index, IEnumerable<TType> collection)
        {
            if (collection == null)
            {
                return;
            }

            if (index < 0 || index > Count)
            {
                throw new ArgumentOutOfRangeException("index");
            }

            var pos = index;
            foreach (var item in collection)
            {
                var domainblobPart = item as BlobPart;
                if (domainblobPart.Domain == null)
                {
                    domainblobPart.AttachToBlobDomain(Domain);
                }

                if (domainblobPart.Domain != Domain)
                {
                    throw new InvalidOperationException("Cant insert an BlobPart from another blobDomain");
                }
                domainblobPart.StatusStorage = StatusStorageType.Persistent;
                var newItem = new TupleList(pos++, EntityId, domainblobPart.GetType().FullName, domainblobPart.EntityId);
                DataProvider.AddEntityToCollection(Domain.EntityId, EntityId, newItem.Position, newItem.FullyQualifiedType, newItem.Value);
            }
            //actualizacion de cambios
            Version++;
        }
    }
}
