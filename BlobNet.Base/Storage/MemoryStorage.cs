/*
 * Keeps an entity's status values in a dictionary keyed by property name, so reads and writes
 * never touch the data provider. GetItems walks that dictionary and, recursively, the dictionaries
 * of BlobParts held directly or inside enumerables, which requires each nested part to use memory
 * storage as well. FillFrom copies every registered property out of a PersistentStorage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using BlobNet.Base.Common;
using BlobNet.Base.Enums;
using BlobNet.Base.Interfaces;

namespace BlobNet.Base.Storage
{
    [Serializable]
    internal class MemoryStorage : StorageBase , IStorageManager, IDeserializationCallback
    {
        private Dictionary<string, object> _cache;

        public Dictionary<string, object> Cache
        {
            get
            {
                return _cache;
            }
            // Rejects null with NullReferenceException; the constructor separately rejects a null
            // cache with ArgumentNullException.
            protected set
            {
                if (null == value)
                {
                    throw new NullReferenceException();
                }
                _cache = value;
            }
        }

        #region Override de IStorage
        public override bool HasStatusValue(string propertyName)
        {
            return Cache.ContainsKey(propertyName);
        }

        #endregion

        #region Constructors
        public MemoryStorage(Guid entityId, BlobDomain blobDomain)
            : this(entityId, blobDomain, new Dictionary<string, object>())
        { }

        /// <summary>
        ///     Creates a memory stoage with the specified cache.
        /// </summary>
        protected MemoryStorage(Guid entityId, BlobDomain blobDomain, Dictionary<string, object> cache)
            : base(entityId, blobDomain)
        {
            if (cache == null)
            {
                throw new ArgumentNullException("cache");
            }
            _cache = cache;
        }
        #endregion

        /// <summary>
        /// Only the value's kind is checked, through TypesHelper; a supported value replaces an
        /// existing entry or adds a new one, and is returned as object.
        /// </summary>
        public override object SetStatusValue<TPropertyType>(string propertyName, TPropertyType value)
        {
            var resultValue = (object)value;
            var propertyValueType = TypesHelper.GetPropertyValueType(value);
            if (propertyValueType == PropertyValueType.NotSupported)
            {
                throw new NotSupportedException();
            }

            if (!Cache.ContainsKey(propertyName))
            {
                Cache.Add(propertyName, resultValue);
            }
            else
            {
                Cache[propertyName] = resultValue;
            }
            return resultValue;
        }

        /// <summary>
        /// A missing name yields default(TPropertyType); a stored value is cast directly, so
        /// reading a stored int as long throws InvalidCastException.
        /// </summary>
        public override TPropertyType GetStatusValue<TPropertyType>(string propertyName)
        {
            TPropertyType returnValue;
            if (!Cache.ContainsKey(propertyName))
            {
                //HACK: to set a default value.
                returnValue = default(TPropertyType);
            }
            else
            {
                returnValue = (TPropertyType)Cache[propertyName];
            }
            return returnValue;
        }

        public override void ClearData()
        {
            Cache.Clear();
        }

        /// <summary>
        /// Expects a PersistentStorage and reads each of its registered properties as object.
        /// </summary>
        public override void FillFrom(IStorageManager currentStorage)
        {
            var properties = currentStorage.GetRegisteredProperties();
            foreach (var propertyName in properties)
            {
                SetStatusValue(propertyName, ((PersistentStorage)currentStorage).GetStatusValue<object>(propertyName));
            }
        }

        public override bool CanDettach()
        {
            // no hay que chequear nada porque no hay referencias de otros blobDomain a esta storagebase.
            return true;
        }

        /// <summary>
        /// Returns a copy of the keys, so the cache can change while the caller uses the list.
        /// </summary>
        public IList<string> GetRegisteredProperties()
        {
            return new List<string>(Cache.Keys);
        }

        public List<TItemType> GetItems<TItemType>() where TItemType : BlobPart
        {
            var returnItems = new List<TItemType>();
            returnItems.AddRange(ExploreCache<TItemType>(Cache));
            return returnItems;
        }

        /// <summary>
        /// Lazy iterator in three passes: results nested in BlobPart values, then results from
        /// enumerables of BlobParts, then the values that are TItemType themselves. A cache holding
        /// part A of TItemType whose own cache holds part B of TItemType yields B in the first pass
        /// and A in the third.
        /// </summary>
        private IEnumerable<TItemType> ExploreCache<TItemType>(Dictionary<string, object> target) where TItemType : BlobPart
        {
            //Getting all the BlobPart in this cache.
            var blobPartsInCache = (from x in target
                                    where x.Value is BlobPart
                                    select x.Value)
                                    .Cast<BlobPart>()
                                    .ToList();

            foreach (var blobPart in blobPartsInCache)
            {
                // Each nested BlobPart must use MemoryStorage, or this cast throws.
                var currentCache = (MemoryStorage)blobPart.CurrentStorage;
                foreach (var item in ExploreCache<TItemType>(currentCache.Cache))
                {
                    yield return item;
                }
            }

            //Ok now we do the same for the enumerables
            var enumerableBlobs = from x in target
                                  where x.Value is IEnumerable<BlobPart>
                                  select x.Value;
            // IEnumerable is covariant, so an enumerable of any BlobPart subtype matched the query
            // above.
            foreach (var item in enumerableBlobs)
            {
                // The elements of an enumerable already typed for TItemType are yielded and searched
                // too; other BlobPart enumerables are searched inside each element's cache.
                if (item is IEnumerable<TItemType>)
                {
                    //hay items del mismo tipo.
                    foreach (var itemInEnumerator in (IEnumerable<TItemType>)item)
                    {
                        yield return itemInEnumerator;
                        // A null element is still yielded but not searched.
                        if (itemInEnumerator == null) continue;
                        foreach (var innerItem in ExploreCache<TItemType>(((MemoryStorage)itemInEnumerator.CurrentStorage).Cache))
                        {
                            yield return innerItem;
                        }
                    }
                }
                else
                {
                    //if the item in the enumerable blob part is an enumerable then it cannot be in general 
                    //instace of the type so we need to run through it.
                    var subItems = item as System.Collections.IEnumerable;
                    foreach (var subItem in subItems)
                    {
                        var currentCache = (MemoryStorage)((BlobPart)subItem).CurrentStorage;

                        foreach (var innerSubItem in ExploreCache<TItemType>(currentCache.Cache))
                        {
                            yield return innerSubItem;
                        }
                    }
                }
            }

            //Now the normal blobparts
            var normalBlobParts = (from x in target
                                   where x.Value is TItemType
                                   select x.Value)
                                    .Cast<TItemType>();
            // Direct TItemType values come last, after their contents were already yielded in the
            // first pass.
            foreach (var itemInsideNormalCache in normalBlobParts)
            {
                yield return itemInsideNormalCache;
            }
        }

        /// <summary>
        /// Selects cache values whose runtime type implements IVariantStatusSource, matched by full
        /// interface name, and casts each to IPersisteable, which throws for a match that does not
        /// implement it.
        /// </summary>
        public override IList<IPersisteable> GetVariantSourcesItems()
        {
            var variantItems = from value in this.Cache.Values
                               where value != null && value.GetType().GetInterface("BlobNet.Base.Interfaces.IVariantStatusSource") != null
                               select value;
            var returnItems = (from x in variantItems
                               select (IPersisteable)x)
                              .ToList();

            return returnItems;
        }

        public virtual void OnDeserialization(object sender)
        {
        }
    }
}
