/*
 * Keeps an entity's status values in the data provider, addressing each by the domain's EntityId,
 * the entity's EntityId and the property name. SetStatusValue sorts a value into enumeration,
 * plain value or entity by its runtime value and writes it as an add or an update; GetStatusValue
 * sorts by the requested type and reads it back, rebuilding entities from their stored id.
 * FillFrom copies a MemoryStorage's dictionary in, and GetItems rebuilds every item of a type that
 * the provider lists for the domain.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using BlobNet.Base.Collections;
using BlobNet.Base.Common;
using BlobNet.Base.DataProviders;
using BlobNet.Base.Enums;
using BlobNet.Base.Collections.List;
using BlobNet.Base.Interfaces;

namespace BlobNet.Base.Storage
{
    [Serializable]
    internal class PersistentStorage : StorageBase, IStorageManager, IDeserializationCallback
    {
        #region Properties

        /// <summary>
        /// Taken from DataProviderFactory on each access; being virtual, a subclass can return
        /// another provider.
        /// </summary>
        protected virtual IDataProvider DataProvider
        {
            get
            {
                return DataProviderFactory.Provider;
            }
        }


        /// <summary>
        /// Asks the provider whether this property already has a stored row; SetStatusValue uses
        /// the answer to choose between add and update.
        /// </summary>
        public override bool HasStatusValue(string propertyName)
        {
            return DataProvider.HasPropertyValue(BlobDomain.EntityId, EntityId, propertyName);
        }


        #endregion

        #region Constructor

        /// <summary>
        /// A domain is required, since every provider call here is keyed by its EntityId.
        /// </summary>
        internal PersistentStorage(Guid entityId, BlobDomain blobDomain)
            : base(entityId, blobDomain)
        {
            if (blobDomain == null)
            {
                throw new ArgumentNullException("blobDomain");
            }
        }

        #endregion

        #region Metodos

        /// <summary>
        /// Expects a MemoryStorage and writes each entry with TPropertyType object, so the kind is
        /// decided by the entry's runtime value.
        /// </summary>
        public override void FillFrom(IStorageManager currentStorage)
        {
            //sacamos cache
            // para cada par agregamos en el currentstorage cuidando que el que implementa el storage actual sea distinto un persistent storage.
            var cache = ((MemoryStorage) currentStorage).Cache;
            foreach (var pair in cache)
            {
                SetStatusValue(pair.Key, pair.Value);
            }

        }

        /// <summary>
        /// Values and enumerations come back as stored; an entity property holds only the part's
        /// id, and a new instance of the requested type is built from that id and this domain; a
        /// cleared one reads as null.
        /// </summary>
        public override TPropertyType GetStatusValue<TPropertyType>(string propertyName)
        {
            // Classifies by the requested type, whereas SetStatusValue classifies by the value
            // being stored.
            var propValueType = TypesHelper.GetPropertyValueType(typeof(TPropertyType));
            TPropertyType returnValue;
            switch (propValueType)
            {
                case PropertyValueType.Value:
                case PropertyValueType.Enumeration:
                    returnValue = DataProvider.RetrievePropertyValue<TPropertyType>(BlobDomain.EntityId, EntityId, propertyName);
                    break;
                case PropertyValueType.Entity:
                    var entityId = DataProvider.RetrievePropertyValue<Guid>(BlobDomain.EntityId, EntityId, propertyName);
                    returnValue = entityId == Guid.Empty ? default(TPropertyType) : (TPropertyType)ObjectBuilder.Default.GetNewInstance(typeof(TPropertyType).FullName, BlobDomain, entityId);
                    break;
                case PropertyValueType.NotSupported:
                    throw new NotSupportedException();
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return returnValue;
        }

        /// <summary>
        /// Costs one provider query to decide between Add and Update before the write itself; the
        /// value is returned as given.
        /// </summary>
        public override object SetStatusValue<TPropertyType>(string propertyName, TPropertyType value)
        {
            var operationType = StorageOperationType.Add;
            if (HasStatusValue(propertyName))
            {
                operationType = StorageOperationType.Update;
            }
            var propValueType = TypesHelper.GetPropertyValueType(value);
            object resultValue;
            switch (propValueType)
            {
                // The enum is unboxed to int, so an enum with another underlying type fails this
                // cast; the stored type name is that of TPropertyType.
                case PropertyValueType.Enumeration:
                    resultValue = value;
                    StoreEnumValue(operationType, propertyName, (int)resultValue, typeof(TPropertyType).FullName);
                    break;
                case PropertyValueType.Value:
                    StorePropertyValue(operationType, propertyName, value);
                    resultValue = value;
                    break;
                case PropertyValueType.Entity:
                    StoreEntity(operationType, propertyName, (BlobPart)(object)value);
                    resultValue = value;
                    break;
                default:
                    throw new NotSupportedException();
            }

            return resultValue;
        }

        /// <summary>
        /// Refused while the provider reports this entity as referenced within the domain.
        /// </summary>
        public override bool CanDettach()
        {
            return !DataProvider.EntityIsReferenced(BlobDomain.EntityId, EntityId);
        }

        public override IList<IPersisteable> GetVariantSourcesItems()
        {
            throw new NotImplementedException();
        }
       
        public IList<string> GetRegisteredProperties()
        {
            var properties = DataProvider.RetrieveRegisteredProperties(BlobDomain.EntityId, EntityId);
            return new List<string>(properties);
        }

        /// <summary>
        /// Lists ids of that type across the whole domain, not only this entity, and builds a new
        /// instance for each.
        /// </summary>
        public List<TItemType> GetItems<TItemType>() where TItemType : BlobPart
        {
            var returnItems = new List<TItemType>();
            var items = DataProvider.RetrieveItemsIds<TItemType>(BlobDomain.EntityId);
            foreach (var itemId in items)
            {
                returnItems.Add((TItemType)ObjectBuilder.Default.GetNewInstance(typeof(TItemType).FullName, BlobDomain, itemId));
            }
            return returnItems;
          
        }


        public override void ClearData()
        {
            DataProvider.RemovePropertyValues(BlobDomain.EntityId, EntityId);
        }

        /// <summary>
        /// Only a part from the same domain can be stored; the row keeps the part's runtime type
        /// name and its EntityId, and that id is returned.
        /// </summary>
        private Guid StoreEntity(StorageOperationType operationType, string propertyName, BlobPart value)
        {
            if (value.Domain != BlobDomain)
            {
                throw new InvalidOperationException("Cant store an BlobPart from another blobDomain");
            }
            switch (operationType)
            {
                case StorageOperationType.Add:
                    DataProvider.AddPropertyValue(BlobDomain.EntityId, EntityId, propertyName, PropertyValueType.Entity, value.GetType().FullName, (object)value.EntityId);
                    break;
                case StorageOperationType.Update:
                    DataProvider.UpdatePropertyValue(BlobDomain.EntityId, EntityId, propertyName, PropertyValueType.Entity, value.GetType().FullName, (object)value.EntityId);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            return value.EntityId;
        }

        /// <summary>
        /// The stored type name comes from value.GetType(); a null value is stored as an object
        /// with no value.
        /// </summary>
        private void StorePropertyValue(StorageOperationType operationType, string propertyName, object value)
        {
            switch (operationType)
            {
                case StorageOperationType.Add:
                    DataProvider.AddPropertyValue(BlobDomain.EntityId, EntityId, propertyName, PropertyValueType.Value, (value == null ? typeof(object) : value.GetType()).FullName, value);
                    break;
                case StorageOperationType.Update:
                    DataProvider.UpdatePropertyValue(BlobDomain.EntityId, EntityId, propertyName, PropertyValueType.Value, (value == null ? typeof(object) : value.GetType()).FullName, value);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        /// <summary>
        /// Stores the int as its decimal string, for example 2 as "2", together with the enum's
        /// type name.
        /// </summary>
        private void StoreEnumValue(StorageOperationType operationType, string propertyName, int value, string fullName)
        {
            switch (operationType)
            {
                case StorageOperationType.Add:
                    DataProvider.AddPropertyValue(BlobDomain.EntityId, EntityId, propertyName, PropertyValueType.Enumeration, fullName, value.ToString());
                    break;
                case StorageOperationType.Update:
                    DataProvider.UpdatePropertyValue(BlobDomain.EntityId, EntityId, propertyName, PropertyValueType.Enumeration, fullName, value.ToString());
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        #endregion

        public void Dispose()
        {
        }

        public virtual void OnDeserialization(object sender)
        {
        }
    }
}
