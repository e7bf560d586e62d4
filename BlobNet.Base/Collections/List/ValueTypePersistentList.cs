using System;
using System.Collections.Generic;

using BlobNet.Base.Enums;
using BlobNet.Base.Collections;

namespace BlobNet.Base.Collections.List
{
    [Serializable]
    internal class ValueTypePersistentList<TType> : PersistentListBase<TType> 
    {
        /// <summary>for serialization</summary>
        private ValueTypePersistentList() { }

        public ValueTypePersistentList(BlobDomain blobDomain, Guid collectionId)
            : this(blobDomain, collectionId, null)
        {
        }

        public ValueTypePersistentList(BlobDomain blobDomain, Guid collectionId, IEnumerable<TType> source)
            : base(blobDomain, collectionId, source)
        {
        }

        /// <summary>
        /// Gets a range of items into a new list.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <param name="count">The count.</param>
        /// <returns></returns>
        public ValueTypePersistentList<TType> GetRange(int index, int count)
        {
            var newCollectionId = Guid.NewGuid();
            // The provider copies the range into a new collection id; the new list only wraps that
            // id and adds nothing itself.
            DataProvider.CopyListRange(Domain.EntityId, EntityId, newCollectionId, index, count);

            return new ValueTypePersistentList<TType>(Domain, newCollectionId);
        }
        
        /// <summary>
        /// Adds one new member to the list
        /// </summary>
        /// <param name="item"></param>
        public override void Add(TType item)
        {
            // The new item always goes at position Count, the end of the list.
            var index = Count;

            // item.GetType() throws on a null item, so nulls cannot be added.
            var newItem = new TupleList(index, EntityId, item.GetType().FullName, item);

            DataProvider.AddEntityToCollection(Domain.EntityId, EntityId, newItem.Position, newItem.FullyQualifiedType, newItem.Value);
            Version++;
        }

        /// <summary>
        /// Looks for one item and returns a boolean indicating if exists or not.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public override bool Contains(TType item)
        {
            var found = false;

            var currentCount = Count;
            for (int i = 0; i < currentCount; i++)
            {
                // Object.Equals is used, so boxed value types compare by value.
                if (Equals(item, this[i]))
                {
                    found = true;
                    break;
                }
            }

            return found;
        }

        /// <summary>
        /// Looks for the firs index of the item provided
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public override int IndexOf(TType item)
        {
            var index = -1;

            var currentCount = Count;
            for (int i = 0; i < currentCount; i++)
            {
                if (Equals(this[i], item))
                {
                    index = i;
                    break;
                }
            }

            return index;
        }

        /// <summary>
        /// Puts  a new member into one position into the list
        /// </summary>
        /// <param name="index"></param>
        /// <param name="item"></param>
        public override void Insert(int index, TType item)
        {
            // index equal to Count is allowed and adds at the end.
            if ((uint) index > (uint) Count)
            {
                throw new ArgumentOutOfRangeException("index");
            }

            var newItem = new TupleList(index, EntityId, item.GetType().FullName, item);

            DataProvider.AddEntityToCollection(Domain.EntityId, EntityId, index, newItem.FullyQualifiedType, newItem.Value);

            Version++;
        }

        /// <summary>
        /// Inserts a group of values to the collection after an index.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <param name="collection">The collection.</param>
        public override void InsertRange(int index, IEnumerable<TType> collection)
        {
            if (collection == null)
            {
                // A null collection does nothing and leaves Version unchanged.
                return;
            }

            if ((uint) index > (uint) Count)
            {
                throw new ArgumentOutOfRangeException("index");
            }

            var initialIndex = index;

            foreach (var item in collection)
            {
                // Positions rise by one per item from index: inserting 3 items at 2 uses 2, 3 and
                // 4.
                var newItem = new TupleList(initialIndex++, EntityId, item.GetType().FullName, item);

                DataProvider.AddEntityToCollection(Domain.EntityId, EntityId, newItem.Position, newItem.FullyQualifiedType, newItem.Value);
            }
                
            // Version rises once per batch even when the collection is empty.
            Version++;
        }

        /// <summary>
        /// Retreives an item from the list. From version 1.0 the TType can be BlobParts as well.
        /// </summary>
        /// <param name="index">position in the list</param>
        /// <returns>T</returns>
        public override TType this[int index]
        {
            get
            {
                if ((uint)index >= (uint)Count)
                {
                    throw new ArgumentOutOfRangeException();
                }

                var item = DataProvider.RetrieveListItem(Domain.EntityId, EntityId, index);
                // A missing provider item reads as the default value, 0 for int.
                return (item != null) ? (TType)item.Value : default(TType);
            }

            set
            {
                if ((uint)index >= (uint)Count)
                {
                    throw new ArgumentOutOfRangeException();
                }

                var newItem = new TupleList(index, EntityId, value.GetType().FullName, value);

                // The item is removed and added again at the same index; if the add fails the old
                // value is gone.
                DataProvider.RemoveEntityFromCollection(Domain.EntityId, EntityId, index);
                DataProvider.AddEntityToCollection(Domain.EntityId, EntityId, index, newItem.FullyQualifiedType, newItem.Value);
                Version++;
            }
        }
    }
}
