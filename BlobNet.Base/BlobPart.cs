using System;
using System.Configuration;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

using BlobNet.Base.Collections;
using BlobNet.Base.DataProviders;
using BlobNet.Base.Enums;
using BlobNet.Base.Interfaces;
using BlobNet.Base.Storage;

namespace BlobNet.Base
{
    /// <summary>
    /// Root class to inherit from for all domain classes which may need to be dynamically extended.
    /// </summary>
    [Serializable]
    public abstract class BlobPart : IPersisteable, IAttachable, IDeserializationCallback, ILateInitializable, IVariantStatusSource
    {
        /// <summary>
        /// Unique unmutable id associated to this instance.
        /// The identifier is immutable and is normally provided by constructor. If instances are other than singleton, then Guid should be created outside.
        /// </summary>
        private Guid _entityId = Guid.Empty;

        /// <summary>
        /// Current type of storage where the data is kept.
        /// </summary>
        private StatusStorageType _currentStorageType;

        /// <summary>
        /// Reference to the storage object which keeps the status.
        /// </summary>
        private IStorageManager _currentStorage;

        /// <summary>
        /// This is the plain <see cref="BlobDomain"/> one. For cross domain references, ie. BlobParts, we don't enable those for v1.
        /// </summary>
        private BlobDomain _blobDomain;

        /// <summary>
        /// Current factory of storages where the domain is able to create instances of differents formats.
        /// </summary>
        private IStorageManagerFactory _statusStorageFactory;

        /// <summary>
        /// Maximum lenght in characters for the names of the dynamic properties.
        /// </summary>
        private readonly int _propertyMaxLenght = int.Parse(ConfigurationManager.AppSettings["BlobPropertyNamesMaxLength"]);

        /// <summary>
        /// Initializes a new instance of the <see cref="BlobPart"/> class.
        /// Used by descendant instances for serialization.
        /// </summary>
        protected BlobPart()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BlobPart"/> class.
        /// You should not call this holder if you don't have specific reason to do it.
        /// </summary>
        /// <param name="entityId">The id which identifies this instance.</param>
        protected BlobPart(Guid entityId)
            : this(null, entityId, new StorageFactory())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BlobPart"/> class.
        /// </summary>
        /// <param name="blobDomain">Host <see cref="BlobDomain"/> associated to this instance.</param>
        /// <param name="entityId">The id which identifies this instance.</param>
        /// <exception cref="System.ArgumentException">entityId must be set to a non empty value</exception>
        protected BlobPart(BlobDomain blobDomain, Guid entityId)
            : this(blobDomain, entityId, new StorageFactory())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BlobPart"/> class.
        /// </summary>
        /// <param name="blobDomain">The host domain.</param>
        /// <param name="entityId">The id which identifies this instance.</param>
        /// <param name="statusStorageFactory">The <see cref="IStorageManagerFactory"/> to use to create new instance storages.</param>
        /// <exception cref="System.ArgumentException">entityId must be set to a non empty value</exception>
        protected BlobPart(BlobDomain blobDomain, Guid entityId, IStorageManagerFactory statusStorageFactory)
        {
            // Computed before any field is set so the constructor knows whether this instance is
            // itself the domain and must attach to itself rather than to the blobDomain argument.
            var ofTypeBlobDomain = typeof(BlobDomain).IsAssignableFrom(GetType());

            #region About assertions of ctor params

            // The factory is checked before the id, so a null factory with an empty id reports the
            // factory first.
            if (statusStorageFactory == null)
            {
                throw new ArgumentNullException("statusStorageFactory");
            }

            if (entityId == Guid.Empty)
            {
                throw new ArgumentException("entityId must be set to a non empty value");
            }

            #endregion

            // The setting is read again here although the field initializer already read it; a
            // missing key makes int.Parse throw, so no instance can be built without it.
            _propertyMaxLenght = int.Parse(ConfigurationManager.AppSettings["BlobPropertyNamesMaxLength"]);

            _blobDomain = blobDomain;
            _entityId = entityId;
            _statusStorageFactory = statusStorageFactory;
            // Setting the storage type through the property creates the first in-memory storage;
            // it must run before attaching, because detaching calls CanDettach on CurrentStorage.
            StatusStorage = StatusStorageType.Memory;

            // A plain part with no domain stays in memory and unattached; a domain always attaches
            // to itself.
            if (!ofTypeBlobDomain)
            {
                if (_blobDomain != null)
                {
                    AttachToBlobDomain(blobDomain);
                }
            }
            else
            {
                AttachToBlobDomain((BlobDomain)this);
            }
        }

        /// <summary>
        /// Gets the unique unmutable id associated to this instance. 
        /// </summary>
        public Guid EntityId
        {
            get { return _entityId; }
        }

        /// <summary>
        /// Gets or sets the type of storage to keep the status.
        /// </summary>
        /// <value>
        /// The status holder.
        /// </value>
        /// <exception cref="InvalidOperationException">Keeping the holder in database is not allowed.</exception>
        public virtual StatusStorageType StatusStorage
        {
            get
            {
                return _currentStorageType;
            }

            set
            {
                ChangeStorage(value);
            }
        }

        /// <summary>
        /// Changes the storage from its current storage instance to a new one, copying the original content into the new instance.
        /// </summary>
        /// <param name="value">The new storage type.</param>
        /// <exception cref="InvalidOperationException">The value is None while the current storage type is None as well.</exception>
        /// <exception cref="System.NotSupportedException">The storage cannot change from persistent to memory.</exception>
        protected void ChangeStorage(StatusStorageType value)
        {
            // None is allowed only as the starting value; asking for None again while already None
            // is rejected.
            if (value == StatusStorageType.None && _currentStorageType == StatusStorageType.None)
            {
                throw new InvalidOperationException("CurrentHolder cannot be set with the value BlobPartType.None. This is an initialization and invalidation value only.");
            }

            // Moving from Persistent back to Memory is refused, so once persisted an instance
            // stays persistent; Persistent to None is not blocked here.
            if (_currentStorageType == StatusStorageType.Persistent && value == StatusStorageType.Memory)
            {
                throw new NotSupportedException("The status holder cannot change from database to memory");
            }

            // Setting the same type again does nothing, so no storage is recreated and no data is
            // copied.
            if (value != _currentStorageType)
            {
                // The storage is swapped before the type field changes; if RefreshStorage throws,
                // the old type and storage are both kept.
                RefreshStorage(value);
                _currentStorageType = value;
            }
        }

        /// <summary>
        /// The current <see cref="IStorageManager"/>
        /// </summary>
        internal IStorageManager CurrentStorage 
        {
            get { return _currentStorage; }
            private set { _currentStorage = value; }
        }

        /// <summary>
        /// Factory pattern mapper between each type of storage and the implementation of it.
        /// </summary>
        protected virtual IStorageManagerFactory StatusStorageFactory
        {
            get { return _statusStorageFactory; }
        }

        /// <summary>
        /// Indicates if it is allowed to keep the status in a database.
        /// </summary>
        public bool CanStoreInDataProvider
        {
            get
            {
                // For a domain this is always true, because BlobDomain overrides Domain to return
                // itself.
                return Domain != null;
            }
        }

        /// <summary>
        /// Gets the <see cref="BlobDomain"/> associated to this instance.
        /// </summary>
        public virtual BlobDomain Domain
        {
            get { return _blobDomain; }
            protected set { _blobDomain = value; }
        }

        /// <summary>
        /// Attaches the <see cref="BlobPart"/> instance to the given <see cref="BlobDomain"/>
        /// </summary>
        /// <param name="blobDomain">The new blobDomain.</param>
        /// <exception cref="InvalidOperationException">The identifier of the entity cannot be Guid.Empty</exception>
        /// <exception cref="System.ArgumentNullException">blobDomain cannot be null</exception>
        public virtual void AttachToBlobDomain(BlobDomain blobDomain)
        {
            if (blobDomain == null)
            {
                throw new ArgumentNullException("blobDomain");
            }

            if (EntityId == Guid.Empty)
            {
                throw new InvalidOperationException("The identifier of the entity cannot be Guid.Empty");
            }

            // Detach runs first and fails when the current storage reports it is in use, which
            // leaves the old domain in place.
            DettachFromBlobDomain();

            Domain = blobDomain;
            // The part takes on the storage type of its new domain, so attaching to a persistent
            // domain moves its data into persistent storage.
            StatusStorage = blobDomain.StatusStorage;
        }

        /// <summary>
        /// Removes the association between the <see cref="BlobPart"/> instance and the <see cref="BlobDomain"/>.
        /// </summary>
        /// <exception cref="InvalidOperationException">if the part is being used in collections or references the dettach will be rejected.</exception>
        private void DettachFromBlobDomain()
        {
            // Requires CurrentStorage to exist; the constructor creates it before any attach call.
            if (!CurrentStorage.CanDettach())
            {
                throw new InvalidOperationException("The object cannot be dettached from its storage as is in use. Remove first References from collections or from BlobPart variables");
            }

            Domain = null;
            // Resetting to Memory throws NotSupportedException when the part is already
            // Persistent, so a persisted part cannot be moved to another domain.
            StatusStorage = StatusStorageType.Memory;
        }

        /// <summary>
        /// Copies the content from the original <see cref="IStorageManager"/> to the target type specified, changing the current storage used.
        /// </summary>
        /// <param name="holderType">Type of the holder.</param>
        /// <exception cref="InvalidOperationException">The object is attached to one blobDomain which doesn't allow to keep the status in a database</exception>
        private void RefreshStorage(StatusStorageType holderType)
        {
            // Persistent storage needs a domain that allows it; other types skip these checks.
            if (holderType == StatusStorageType.Persistent)
            {
                if (Domain == null)
                {
                    throw new InvalidOperationException("The object must be attached to a blobDomain prior the execution of this operation. Use AttachToBlobDomain");
                }
                
                if (!Domain.CanKeepStatusInDb)
                {
                    throw new InvalidOperationException("The object is attached to one blobDomain which doesn't allow to keep the status in a database");
                }
            }

            // The target is built before anything is copied, so a failure here leaves the current
            // storage untouched.
            IStorageManager targetStorage = StatusStorageFactory.CreateStorage(holderType, EntityId, Domain);
            
            if(CurrentStorage != null)
            {
                // Nested parts held in the current storage are moved to the same domain and
                // storage type first, so references copied into the target point to parts already
                // in the new storage.
                foreach (var currentStorageItem in CurrentStorage.GetVariantSourcesItems())
                {
                    currentStorageItem.AttachToBlobDomain(Domain);
                    currentStorageItem.StatusStorage = holderType;
                }
                targetStorage.FillFrom(CurrentStorage);
                // The old storage is cleared only after the copy, so its data is never lost before
                // the target holds it.
                CurrentStorage.ClearData();
            }

            // On first use CurrentStorage is null and the new storage simply starts empty.
            CurrentStorage = targetStorage;
        }

        /// <summary>
        /// Loads the referenced <see cref="BlobPart"/> for the specified <see cref="BlobDomain"/> type.
        /// </summary>
        /// <param name="statusType">Type of the status.</param>
        /// <param name="blobDomain">The BlobDomain.</param>
        /// <exception cref="ArgumentOutOfRangeException">statusType</exception>
        protected internal void Load(StatusStorageType statusType, BlobDomain blobDomain)
        {
            // Only Persistent can be loaded; any other type throws.
            switch (statusType)
            {
                case StatusStorageType.Persistent:
                    // Domain is set directly without detaching, and the storage change after it
                    // requires this domain to allow keeping status in a database.
                    Domain = blobDomain;
                    StatusStorage = StatusStorageType.Persistent;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("statusType");
            }
        }

        /// <summary>
        /// Sets the value under the specified name.
        /// </summary>
        /// <typeparam name="TValue">The type of the property value.</typeparam>
        /// <param name="propertyName">The name of the property.</param>
        /// <param name="value">The value.</param>
        /// <exception cref="System.ArgumentException">
        /// propertyName
        /// or
        /// The propertyName must not exceed {0} chars lenght.
        /// </exception>
        protected void SetStatusValue<TValue>(string propertyName, TValue value)
        {
            // Raise an ex if property name null or empty
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentException("propertyName");
            }

            // Raise an ex if this property lenght is greater than
            if (propertyName.Length > _propertyMaxLenght)
            {
                // The limit comes from the BlobPropertyNamesMaxLength setting; a name of exactly
                // that length is accepted.
                throw new ArgumentException(string.Format("The propertyName must not exceed {0} chars lenght.", _propertyMaxLenght));
            }

            // Raise an ex if propertyName not valid
            CheckPropertyNameCharacters(propertyName);

            // Unlike GetStatusValue, there is no null check on CurrentStorage here.
            CurrentStorage.SetStatusValue(propertyName, value);
        }

        /// <summary>
        /// Checks if a property name contain valid chars. Otherwise raise an exception.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <exception cref="System.ArgumentException">If the propertyName has wrong characters</exception>
        private void CheckPropertyNameCharacters(string propertyName)
        {
            // Removing every non-word character and comparing is a whole-name test: "Name_1"
            // passes, "my-name" or "a b" throws.
            string charsRemoved = Regex.Replace(propertyName, @"[^\w]", string.Empty); //Replace all ne chars for empty

            if (charsRemoved != propertyName)
            {
                throw new ArgumentException(string.Format("the propertyName:{0}, has wrong characters", propertyName));
            }
        }

        /// <summary>
        /// Gets the value with the given name or <c>defaultValue</c> if no value exists with the given name.
        /// </summary>
        /// <typeparam name="TValue">Type of the value to obtain.</typeparam>
        /// <param name="propertyName">Name of the property.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentException">Cannot be null or empty string</exception>
        protected TValue GetStatusValue<TValue>(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentException("propertyName");
            }

            CheckPropertyNameCharacters(propertyName);

            // GetStatusValue returns the default value when no storage exists, and does not check
            // the name length.
            if (CurrentStorage == null)
            {
                return default(TValue);
            }
            
            return CurrentStorage.GetStatusValue<TValue>(propertyName);
        }

        /// <summary>
        /// Checks if the status in the given property named contains one value.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentException">propertyName cannot be null or empty string</exception>
        protected bool HasStatusValue(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentException("propertyName");
            }

            CheckPropertyNameCharacters(propertyName);

            // There is no null check on CurrentStorage here, unlike GetStatusValue.
            return CurrentStorage.HasStatusValue(propertyName);
        }

        /// <summary>
        /// Initializes again the status of the instance placing it on the right place, whatever it is. This is commonly used when the instance is retrieved from a blobDomain
        /// </summary>
        /// <param name="parameters">The params to use to restore the object.</param>
        public virtual void InitializeObjectStatus(params object[] parameters)
        {
            // Expects parameters[0] to be the BlobDomain and parameters[1] the Guid id; another
            // order or type fails with InvalidCastException.
            var blobDomain = (BlobDomain)parameters[0];
            var entityId = (Guid)parameters[1];

            _blobDomain = blobDomain;
            _entityId = entityId;
            _statusStorageFactory = new StorageFactory();

            // The type is set directly and not through ChangeStorage, so the Persistent-to-Memory
            // rule and the same-value skip are bypassed and the persistent storage is always
            // rebuilt.
            _currentStorageType = StatusStorageType.Persistent;
            RefreshStorage(StatusStorageType.Persistent);

            // Called after the persistent storage is in place, so overrides can read their stored
            // values.
            RestoringStatusfromPersistance();
        }

        /// <summary>
        /// Derived classess can place their code to restore data from their status.
        /// </summary>
        protected virtual void RestoringStatusfromPersistance()
        {
        }

        /// <summary>
        /// Runs when the entire object graph has been deserialized.
        /// </summary>
        /// <param name="sender">The object that initiated the callback.</param>
        public virtual void OnDeserialization(object sender)
        {
        }
    }
}
