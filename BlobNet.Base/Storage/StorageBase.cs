/*
 * Shared base for status storages: it keeps the entity id and host domain a storage is bound to,
 * declares abstract members matching those BlobPart calls on its current storage (filling from
 * another storage, clearing, detach checks, reading and writing named values), and classifies
 * values so generic lists can be mapped to BlobList<>.
 */
using System;
using System.Collections.Generic;
using BlobNet.Base.Collections;
using BlobNet.Base.Interfaces;

namespace BlobNet.Base.Storage
{
    [Serializable]
    internal abstract class StorageBase
    {
        /// <summary>
        /// Operations supported depending on the operation target. 
        /// </summary>
        protected internal enum StorageOperationType
        {
            /// <summary>
            /// Not set value.
            /// </summary>
            NotSet,
            /// <summary>
            /// Add
            /// </summary>
            Add,
            /// <summary>
            /// Update
            /// </summary>
            Update
        }

        protected internal enum SupportedObjectTypes
        {
            NotSupported,
            List,
            Dictionary
        }        

        protected BlobDomain _blobDomain;

        protected Guid _entityId;

        protected internal Guid EntityId
        {
            get { return _entityId; }
        }

        protected internal BlobDomain BlobDomain
        {
            get
            {
                return _blobDomain;
            }
        }

        /// <summary>
        /// Guid.Empty is rejected so each storage is keyed by a real entity; blobDomain is not
        /// checked and may be null.
        /// </summary>
        protected StorageBase(Guid entityId, BlobDomain blobDomain)
        {
            if (entityId == Guid.Empty)
            {
                throw new ArgumentException("Cannot be empty", "entityId");
            }

            _entityId = entityId;
            _blobDomain = blobDomain;
        }

        public abstract void FillFrom(IStorageManager currentStorage);

        public abstract void ClearData();

        public abstract bool CanDettach();        

        /// <summary>
        /// BlobPart re-attaches each returned item and moves it to the new storage type before
        /// FillFrom copies the data across.
        /// </summary>
        public abstract IList<IPersisteable> GetVariantSourcesItems();

        public abstract object SetStatusValue<TType>(string propertyName, TType value);

        public abstract TType GetStatusValue<TType>(string propertyName);

        public abstract bool HasStatusValue(string propertyName);

        /// <summary>
        /// For callers that need only the classification, discarding the resolved type and wrapper.
        /// </summary>
        protected SupportedObjectTypes GetSupportedObjectType<TType>(TType value)
        {
            Type currentType, typeWrapper;
            return GetSupportedObjectType(value, out currentType, out typeWrapper);
        }

        protected SupportedObjectTypes GetSupportedObjectType<TType>(TType value, out Type currentType, out Type typeWrapper)
        {
            var retValue = SupportedObjectTypes.NotSupported;
            // A null value has no runtime type, so the static TType is used; a null passed as
            // List<int> is still classified as List<int>.
            currentType = (value != null) ? value.GetType() : typeof(TType);
            typeWrapper = null;

            //Check if list
            if (currentType.IsGenericType && (Common.TypesHelper.GetGenericType(currentType, typeof(IList<>))).IsAssignableFrom(currentType))
            {
                // Only the first generic argument decides: List<int> or a list of a BlobPart type
                // maps to BlobList<>, while List<string> stays NotSupported because string is
                // neither a value type nor a BlobPart.
                var args = currentType.GetGenericArguments();
                var genericFirstTypeArg = args[0];

                //Check if complies with one constraint
                if (genericFirstTypeArg.IsValueType || typeof(BlobPart).IsAssignableFrom(genericFirstTypeArg))
                {
                    typeWrapper = typeof(BlobList<>);
                    retValue = SupportedObjectTypes.List;
                }
            }
            else if (currentType.IsGenericType && (Common.TypesHelper.GetGenericType(currentType, typeof(IDictionary<,>))).IsAssignableFrom(currentType))
            {
            }

            return retValue;
        }
    }
}
