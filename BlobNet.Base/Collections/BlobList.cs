/*
 * Keeps an IList of TType whose items live either in a plain in-memory List or in a persistent
 * list held in the domain's status storage. Every list operation goes through CurrentCollection,
 * whose getter picks the backing list from StatusStorage and, in persistent mode, from Behaviour,
 * which records whether TType is a value type or a BlobPart. Changing StatusStorage rebuilds the
 * items in the other kind of list, so the mode can switch after construction. UpdateBehaviour
 * fixes the persistent list kind during construction and rejects any other element type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BlobNet.Base.Collections.List;
using BlobNet.Base.Enums;
using BlobNet.Base.Storage;
using BlobNet.Base.Interfaces;

namespace BlobNet.Base.Collections
{
    [Serializable]
    [DebuggerDisplay("Count = {Count}")]
    public class BlobList<TType> : BlobCollection<TType>,
                                   IList<TType>
    {
        /// <summary>
        /// Holds the items only while StatusStorage is Memory; in any other mode CurrentCollection
        /// reads and writes the status value named "CurrentCollection" instead.
        /// </summary>
        private IList<TType> _whenMemoryCollection;

        #region Constructors

        public BlobList(BlobDomain blobDomain)
            : this(blobDomain, new List<TType>())
        {
        }

        /// <summary>
        /// The items are first copied into a new List, and StatusStorage is assigned afterwards;
        /// that setter reads the current collection and rebuilds it in the chosen storage.
        /// UpdateBehaviour runs before anything is stored, so an unsupported TType such as string
        /// throws NotSupportedException here.
        /// </summary>
        public BlobList(BlobDomain blobDomain, IEnumerable<TType> collection)
            : base(blobDomain, Guid.NewGuid())
        {
            if (collection == null) { throw new ArgumentNullException("collection"); }

            UpdateBehaviour();

            // A null domain, as passed by the parameterless constructor, or a domain whose own
            // StatusStorage is not Persistent gives a memory list.
            if (null != blobDomain && blobDomain.StatusStorage == StatusStorageType.Persistent)
            {
                CurrentCollection = new List<TType>(collection);
                StatusStorage = StatusStorageType.Persistent;
            }
            else
            {
                CurrentCollection = new List<TType>(collection);
                StatusStorage = StatusStorageType.Memory;
            }
        }

        public BlobList()
            : this(null, new List<TType>())
        {
        }
        /// <summary>
        /// ValueType selects ValueTypePersistentList and BlobPart selects BlobPartsPersistentList
        /// as the backing list in persistent mode.
        /// </summary>
        private enum PrivatePersistentListType
        {
            ValueType = 1,
            BlobPart = 2,
        }
        #endregion

        #region internal stuff
        /// <summary>
        /// Read and written through the status storage under the name "Behaviour" rather than held
        /// in a field.
        /// </summary>
        private PrivatePersistentListType Behaviour
        {
            get
            {
                return GetStatusValue<PrivatePersistentListType>("Behaviour");
            }
            set
            {
                SetStatusValue("Behaviour", value);
            }
        }

        /// <summary>
        /// Resolves the backing list on every access: null for None, the private field for Memory,
        /// and otherwise the stored status value cast to the class Behaviour selects. A reference
        /// taken before a StatusStorage change still points at the old backing list.
        /// </summary>
        protected IList<TType> CurrentCollection
        {
            get
            {
                IList<TType> returnValue;
                if (StatusStorageType.None == StatusStorage)
                {
                    returnValue = null;
                }
                else if (StatusStorage == StatusStorageType.Memory)
                {
                    returnValue = _whenMemoryCollection;
                }
                else
                {
                    switch (Behaviour)
                    {
                        case PrivatePersistentListType.ValueType:
                            returnValue = GetStatusValue<ValueTypePersistentList<TType>>("CurrentCollection");
                            break;
                        case PrivatePersistentListType.BlobPart:
                            returnValue = GetStatusValue<BlobPartsPersistentList<TType>>("CurrentCollection");
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
                return returnValue;
            }

            // In Memory mode only the field changes; in any other mode the list is stored as a
            // status value and must be a BlobPart, which a plain List is not.
            private set
            {
                if (StatusStorage == StatusStorageType.Memory)
                {
                    _whenMemoryCollection = value;
                     return;
                }

                SetStatusValue("CurrentCollection", (BlobPart)value);
            }
        }
        #endregion

        #region IQueryable stuff
        /// <summary>
        /// Returns a new BlobList in the same domain holding count items from index; for example
        /// GetRange(1, 2) on a, b, c, d gives b, c. The new list's storage follows the domain's
        /// StatusStorage through the constructor, not this list's mode, and in memory mode
        /// List.GetRange throws for a range outside the list.
        /// </summary>
        public BlobList<TType> GetRange(int index, int count)
        {
            BlobList<TType> range;
            
            if (StatusStorage == StatusStorageType.Memory)
            {
                return new BlobList<TType>(Domain, ((List<TType>)CurrentCollection).GetRange(index, count));
            }
            
            // The persistent lists return their own range lists, which the BlobList constructor
            // then copies into a new List.
            switch (Behaviour)
            {
                case PrivatePersistentListType.ValueType:
                    range = new BlobList<TType>(Domain, ((ValueTypePersistentList<TType>)CurrentCollection).GetRange(index, count));
                    break;
                case PrivatePersistentListType.BlobPart:
                    range = new BlobList<TType>(Domain, ((BlobPartsPersistentList<TType>)CurrentCollection).GetRange(index, count));
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            return range;
        }
        #endregion

        #region stuff

        /// <summary>
        /// Chooses from TType alone: int gives ValueType, any BlobPart subclass gives BlobPart,
        /// anything else throws NotSupportedException.
        /// </summary>
        private void UpdateBehaviour()
        {
            if (typeof(TType).IsValueType)
            {
                Behaviour = PrivatePersistentListType.ValueType;
            }
            else if (typeof(BlobPart).IsAssignableFrom(typeof(TType)))
            {
                Behaviour = PrivatePersistentListType.BlobPart;
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Builds the persistent list class Behaviour selects, keyed by this list's EntityId and
        /// seeded with the given items; used when switching to Persistent.
        /// </summary>
        private IList<TType> GetBlobListInstance(IEnumerable<TType> collection)
        {
            IList<TType> persistentList = null;
            switch (Behaviour)
            {
                case PrivatePersistentListType.ValueType:
                    persistentList = new ValueTypePersistentList<TType>(Domain, EntityId, collection);
                    break;
                case PrivatePersistentListType.BlobPart:
                    persistentList = new BlobPartsPersistentList<TType>(Domain, EntityId, collection);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            return persistentList;
        }
        

        /// <summary>
        /// Dispatches on the runtime type of the backing list; a memory List sorts with TType's
        /// default comparer, which throws InvalidOperationException when TType has none.
        /// </summary>
        public void Sort()
        {
            //HACK: This prevents from defining an inumerable() extension method for Sort().
            var currentCollectionType = CurrentCollection.GetType();
            if (currentCollectionType == typeof(List<TType>))
            {
                ((List<TType>)CurrentCollection).Sort();
            }
            else if (typeof(PersistentListBase<TType>).IsAssignableFrom(currentCollectionType))
            {
                ((PersistentListBase<TType>)CurrentCollection).Sort();
            }
            else
            {
                throw new NotImplementedException($"This method doesn't support the list of type {currentCollectionType}");
            }
        }

        /// <summary>
        /// All three enumerators come from whichever backing list CurrentCollection returns at the
        /// moment of the call.
        /// </summary>
        public override IEnumerator<TType> GetEnumerator()
        {
            return CurrentCollection.GetEnumerator();
        }

        IEnumerator<TType> IEnumerable<TType>.GetEnumerator()
        {
            return CurrentCollection.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return CurrentCollection.GetEnumerator();
        }
        #endregion

        #region implementation of ICollection

        /// <summary>
        /// Switching storage moves the items: the old backing list is read first, then the base
        /// mode changes, then a backing list of the new kind is filled from the old items.
        /// </summary>
        public override StatusStorageType StatusStorage
        {
            get
            {
                return base.StatusStorage;
            }
            set
            {
                //si el blobDomain no soporta persistencia error 
                // esta seteando a un estado que el blobDomain no soporta?
                if (value == StatusStorageType.Persistent && (!CanStoreInDataProvider || !Domain.CanKeepStatusInDb))
                {
                    throw new InvalidOperationException("The blobDomain cannot keep the data in the database");
                }

                // Must be read before base.StatusStorage changes, because the CurrentCollection
                // getter picks its source from StatusStorage.
                var oldValue = this.CurrentCollection;
                base.StatusStorage = value;
                switch (value)
                {
                    // Going to memory copies each item into a new List and also switches every
                    // non-null BlobPart item to memory storage; a null old collection leaves the
                    // new list empty.
                    case StatusStorageType.Memory:
                        var newCurrentCollection = new List<TType>();
                        var isBlobPart = typeof(BlobPart).IsAssignableFrom(typeof(TType));
                        if (oldValue != null)
                        {
                            foreach (var item in oldValue)
                            {
                                if (isBlobPart && item != null) ((BlobPart)(object)item).StatusStorage = StatusStorageType.Memory;
                                newCurrentCollection.Add(item);
                            }
                        }

                        CurrentCollection = newCurrentCollection;
                        break;
                    // Going to persistent writes the old items into a new persistent list, then
                    // empties the in-memory field, which CurrentCollection does not read in this
                    // mode.
                    case StatusStorageType.Persistent:
                        CurrentCollection = GetBlobListInstance(oldValue);
                        this._whenMemoryCollection.Clear();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("value");
                }
            }
        }

        /// <summary>
        /// An array whose runtime type is not TType[] fails the cast with InvalidCastException.
        /// </summary>
        public void CopyTo(Array array, int index)
        {
            CurrentCollection.CopyTo((TType[])array, index);
        }

        /// <summary>
        /// Requires the backing list to implement the non-generic ICollection; List&lt;TType&gt;
        /// does.
        /// </summary>
        public object SyncRoot
        {
            get { return ((ICollection)CurrentCollection).SyncRoot; }
        }

        public bool IsSynchronized
        {
            get { return ((ICollection)CurrentCollection).IsSynchronized; }
        }

        public override int Count
        {
            get { return CurrentCollection.Count; }
        }

        /// <summary>
        /// A BlobPart item must have no domain or this list's domain. A null item has no type,
        /// IsAssignableFrom returns false for it, and it is added without the check.
        /// </summary>
        public override void Add(TType item)
        {
            //if the item is a blob then it cannot be attached to another blobDomain.
            var typeOfItem = item?.GetType();

            if (typeof(BlobPart).IsAssignableFrom(typeOfItem))
            {
                var blobDomain = ((BlobPart)(object)item).Domain;
                if (blobDomain != null && Domain != blobDomain)
                {
                    throw new InvalidOperationException("Cannot add items from another BlobDomain");
                }
            }
            CurrentCollection.Add(item);
        }

        public void AddRange(IEnumerable<TType> collection)
        {
            InsertRange(Count, collection);
        }

        /// <summary>
        /// AddRange lands here with index Count. Memory mode calls List.InsertRange directly,
        /// without the per-item domain check Add makes; persistent mode passes the items to the
        /// persistent list's InsertRange.
        /// </summary>
        public void InsertRange(int index, IEnumerable<TType> collection)
        {
            if (StatusStorage == StatusStorageType.Memory)
            {
                ((List<TType>)CurrentCollection).InsertRange(index, collection);
            }
            else
            {
                ((PersistentListBase<TType>)CurrentCollection).InsertRange(index, collection);
            }
        }

        public override void Clear()
        {
            CurrentCollection.Clear();
        }

        public override bool Contains(TType item)
        {
            return CurrentCollection.Contains(item);
        }

        public override void CopyTo(TType[] array, int arrayIndex)
        {
            CurrentCollection.CopyTo(array, arrayIndex);
        }

        public override bool Remove(TType item)
        {
            return CurrentCollection.Remove(item);
        }

        public override bool IsReadOnly
        {
            get { return CurrentCollection.IsReadOnly; }
        }

        /// <summary>
        /// Attaching to the domain already set does nothing, and attaching when another domain is
        /// set throws. After the base attach, items whose runtime type implements
        /// IVariantStatusSource, matched by the interface's full name, are attached too and given
        /// this list's StatusStorage.
        /// </summary>
        public override void AttachToBlobDomain(BlobDomain blobDomain)
        {
            if (Domain != blobDomain)
            {
                if (null != Domain)
                {
                    throw new InvalidOperationException("The list is already attached to a blobDomain");
                }

                base.AttachToBlobDomain(blobDomain);

                // ToList takes a snapshot, so items are changed only after the backing list has
                // been fully enumerated; each match must also implement IPersisteable or the cast
                // throws.
                var variantItems = (from x in CurrentCollection
                                    where x != null &&
                                          x.GetType().GetInterface("BlobNet.Base.Interfaces.IVariantStatusSource") != null
                                    select x)
                                    .Select(x => (IPersisteable)x)
                                    .ToList();

                foreach (IPersisteable blobItem in variantItems)
                {
                    blobItem.AttachToBlobDomain(Domain);
                    blobItem.StatusStorage = StatusStorage;
                }
            }
        }


        /// <summary>
        /// This and the following members delegate straight to the current backing list, so range
        /// checks and results come from it.
        /// </summary>
        public int IndexOf(TType item)
        {
            return CurrentCollection.IndexOf(item);
        }

        public void Insert(int index, TType item)
        {
            CurrentCollection.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            CurrentCollection.RemoveAt(index);
        }

        public TType this[int index]
        {
            get
            {
                return CurrentCollection[index];
            }
            set
            {
                CurrentCollection[index] = value;
            }
        }
        #endregion
    }
}
