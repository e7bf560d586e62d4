using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using BlobNet.Base.Enums;

namespace BlobNet.Base.Collections.List
{
    /// <summary>
    /// Values are read and written through the data provider on every call, so the list holds no
    /// items in memory.
    /// </summary>
    [Serializable]
    [DebuggerDisplay("Count = {Count}")]
    internal abstract class PersistentListBase<TType> : BlobPartCollection, IList<TType>, ICollection
    {
        [NonSerialized]
        private object _syncRoot;

        protected PersistentListBase(BlobDomain blobDomain, Guid collectionId)
            : base(blobDomain, collectionId)
        {
            // The list keeps its own status where its items are, even while its domain still reads
            // Memory in the middle of its own switch to Persistent.
            StatusStorage = StatusStorageType.Persistent;
            // The version is itself a stored status value and starts at 0; enumerators compare
            // against it to detect changes.
            Version = 0;
        }
        
        protected PersistentListBase(BlobDomain blobDomain, Guid collectionId, IEnumerable<TType> source)
            : this(blobDomain, collectionId)
        {
            // A null source is ignored by InsertRange, so the list starts empty.
            AddRange(source);
        }

        protected PersistentListBase()
        {
        }

        /// <summary>
        /// Void capacity or force setting capacity, limited by array because it can be persisted
        /// </summary>
        public int Capacity
        {
            get
            {
                // Capacity has no meaning for provider-backed storage, so both reading and writing
                // it throw.
                throw new InvalidOperationException("Capacity is limited by storage");

            }
            set
            {
                throw new InvalidOperationException("Capacity cannot be set");

            }
        }

        /// <summary>
        /// Capacity can be changed, so it is not a fixed size.
        /// </summary>
        public bool IsFixedSize
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Allows to write in the collection
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Current version of the list, used to validate the list has not change in a thru an enumerator lifetime.
        /// </summary>
        protected int Version
        {
            get { return GetStatusValue<int>("Version"); }
            set { SetStatusValue("Version", value); }
        }

        #region ICollection and ICollection<TType> implementation

        /// <summary>
        /// Collection is not synchronized but callers should not bother about that. It is the collection who owes that
        /// </summary>
        bool ICollection.IsSynchronized
        {
            get
            {
                return false;
            }
        }

        object ICollection.SyncRoot
        {
            get
            {
                // CompareExchange makes sure racing threads all get the same lock object; it is
                // not serialized and is made again on first use after deserialization.
                if (_syncRoot == null) Interlocked.CompareExchange(ref _syncRoot, new object(), null);
                return _syncRoot;
            }
        }

        /// <summary>
        /// Total items current in list
        /// </summary>
        public int Count
        {
            get
            {
                // Every call asks the provider, so loops that test Count query storage once per
                // step.
                return DataProvider.GetCollectionCount(Domain.EntityId, EntityId);
            }
        }

        /// <summary>
        /// Collection not readonly for Generic IList Interface implementation
        /// </summary>
        bool ICollection<TType>.IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Not supported for performance reasons.
        /// </summary>
        /// <param name="array"></param>
        /// <param name="arrayIndex"></param>
        public void CopyTo(Array array, int arrayIndex)
        {
            throw new InvalidOperationException("This operation is not supported for performance reasons");
        }

        /// <summary>
        /// Removes all items from list
        /// </summary>
        public void Clear()
        {
            // The provider call is skipped on an empty list, but Version still rises so open
            // enumerators fail.
            if (Count > 0)
            {
                DataProvider.RemoveCollection(Domain.EntityId, EntityId);
            }

            Version++;
        }

        /// <summary>
        /// Copies all members to another array
        /// </summary>
        /// <param name="array"></param>
        /// <param name="arrayIndex"></param>
        public void CopyTo(TType[] array, int arrayIndex)
        {
            // Writes from arrayIndex on; the array must hold at least arrayIndex + Count items.
            for (int i = 0; i < Count; i++)
            {
                array[arrayIndex + i] = this[i];
            }
        }

        IEnumerator<TType> IEnumerable<TType>.GetEnumerator()
        {
            return new BlobListEnumerator(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new BlobListEnumerator(this);
        }

        /// <summary>
        /// Remove the first appearance on the collection of one item and normalize the storages after that
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool Remove(TType item)
        {
            var found = false;

            // A null item is never searched for, so Remove(null) always returns false.
            if (item != null)
            {
                var index = IndexOf(item);

                if (index >= 0)
                {
                    RemoveAt(index);
                    found = true;
                }
            }

            return found;
        }

        public virtual void RemoveAt(int index)
        {
            // The uint cast also rejects negative indexes in the same check: -1 becomes
            // 4294967295.
            if ((uint)index >= (uint)Count)
            {
                throw new ArgumentOutOfRangeException();
            }

            DataProvider.RemoveEntityFromCollection(Domain.EntityId, EntityId, index);

            // Any removal bumps Version, so an enumerator still in use throws on its next
            // MoveNext.
            Version++;
        }

        [Serializable]
        public struct BlobListEnumerator : IEnumerator<TType>
        {
            private readonly PersistentListBase<TType> list;
            private readonly int version;
            private TType current;
            private int index;

            internal BlobListEnumerator(PersistentListBase<TType> list)
            {
                this.list = list;
                index = 0;
                // The version is captured once; any later Add, Insert, Remove or Clear makes
                // MoveNext and Reset throw.
                version = list.Version;
                current = default(TType);
            }

            public TType Current
            {
                get { return current; }
            }

            object IEnumerator.Current
            {
                get
                {
                    // Index 0 means before the first item and Count + 1 means after the end; both
                    // are invalid positions to read.
                    if (index == 0 || index == (list.Count + 1))
                    {
                        throw new InvalidOperationException("index out of bounds");
                    }
                    return Current;
                }
            }

            public void Dispose()
            {
                // No pool for enumerators is considered. Dispose method meaningless then
            }

            public bool MoveNext()
            {
                PersistentListBase<TType> localList = list;
                // Each item is read from the provider on the move; a changed version or the end of
                // the list goes to MoveNextRare.
                if (version == localList.Version && ((uint)index < (uint)localList.Count))
                {
                    current = localList[index];
                    index++;
                    return true;
                }
                return MoveNextRare();
            }

            void IEnumerator.Reset()
            {
                if (version != list.Version)
                {
                    throw new InvalidOperationException("The version of the list is not valid");
                }

                index = 0;
                current = default(TType);
            }

            private bool MoveNextRare()
            {
                if (version != list.Version)
                {
                    throw new InvalidOperationException("The version of the list is not valid");
                }

                // Count + 1 marks the end, so the non-generic Current throws after enumeration
                // ends.
                index = list.Count + 1;
                current = default(TType);
                return false;
            }
        }

        #endregion

        #region IList and IList<TType> implementation

        public void CopyTo(TType[] array)
        {
            CopyTo(array, 0);
        }

        public void CopyTo(int index, TType[] array, int arrayIndex, int count)
        {
            throw new InvalidOperationException("This operation is not supported for performance reasons");
        }

        public void AddRange(IEnumerable<TType> collection)
        {
            InsertRange(Count, collection);
        }

        /// <summary>
        /// Sorts the elements in this blobpart value list storage using the default comparer and the natural order or the modified one underlying the type T.
        /// </summary>
        public void Sort()
        {
            //Get all items in an array and sort it by default comparer.
            var items = new TType[Count];
            // Sorting happens on a local copy, then the stored list is cleared and written again
            // in order; a failure between Clear and AddRange leaves it empty.
            CopyTo(items);
            // A null comparer means the default comparer of TType is used; items without a
            // comparison throw InvalidOperationException.
            Array.Sort(items, 0, items.Length, null);
            Clear();
            AddRange(items);
        }

        public void Dispose()
        {
        }
        
        public abstract void Add(TType item);

        public abstract bool Contains(TType item);

        public abstract int IndexOf(TType item);

        public abstract void Insert(int index, TType item);

        public abstract void InsertRange(int index, IEnumerable<TType> collection);

        public abstract TType this[int index] { get; set; }

        #endregion
    }
}
