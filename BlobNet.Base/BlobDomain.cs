using System;
using System.Collections.Generic;

using BlobNet.Base.DataProviders;
using BlobNet.Base.Enums;
using BlobNet.Base.Storage;

namespace BlobNet.Base
{
    /// <summary>
    /// BlobDomain class is the main entry point (unit of work) to the persistence engine.
    /// </summary>
    [Serializable]
    public abstract class BlobDomain : BlobPart
    {
        private readonly bool _canKeepStatusInDb;
        private bool _dbCreated;
        private readonly IDataProvider _dataProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="BlobDomain"/> class.
        /// </summary>
        /// <param name="entityId"></param>
        protected BlobDomain(Guid entityId)
            : this(entityId, true)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BlobDomain"/> class.
        /// </summary>
        /// <param name="entityId">Id for the blob domain.</param>
        /// <param name="statusStorageFactory">The <see cref="IStorageManagerFactory"/> to use to create new instance storages.</param>
        internal BlobDomain(Guid entityId, IStorageManagerFactory statusStorageFactory)
            : this(entityId, statusStorageFactory, true)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BlobDomain"/> class.
        /// </summary>
        /// <param name="canKeepStatusInDb">Check if keep status in db.</param>
        /// <param name="entityId">Id for the blob domain.</param>
        internal BlobDomain(Guid entityId, bool canKeepStatusInDb)
            : this(entityId, new StorageFactory(), canKeepStatusInDb)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BlobDomain"/> class.
        /// </summary>
        /// <param name="entityId">Id for the blob domain.</param>
        /// <param name="statusStorageFactory">The <see cref="IStorageManagerFactory"/> to use to create new instance storages.</param>
        /// <param name="canKeepStatusInDb">Indicates if the BlobDomain can use the database to keep the status.</param>
        internal BlobDomain(Guid entityId, IStorageManagerFactory statusStorageFactory, bool canKeepStatusInDb)
            : base(null, entityId, statusStorageFactory)
        {
            // The provider is read once from DataProviderFactory when the domain is built; later
            // changes to the factory do not reach this domain.
            _dataProvider = DataProviderFactory.Provider;

            // An already stored domain is always made persistent, whatever canKeepStatusInDb was
            // passed.
            if (_dataProvider != null && _dataProvider.ExistsBlobDomain(entityId))
            {
                _canKeepStatusInDb = true;
                // This runs after the BlobPart constructor has already attached the domain to
                // itself with Memory storage, so the in-memory contents are copied into the
                // persistent storage.
                ChangeStorage(StatusStorageType.Persistent);
            }
            else
            {
                // Without a provider, status can never be kept in the database even when asked
                // for.
                _canKeepStatusInDb = canKeepStatusInDb && _dataProvider != null;

                if (_canKeepStatusInDb)
                {
                    // A new domain that may persist gets its schema created but stays in Memory
                    // storage; only a domain found in the provider starts as Persistent.
                    KeepStatusInDataProvider();
                }
            }
        }

        /// <summary>
        /// Provider we currently use.
        /// </summary>
        protected internal virtual IDataProvider DataProvider
        {
            get
            {
                return _dataProvider;
            }
        }

        /// <summary>
        /// This is the BlobDomain on this case.
        /// </summary>
        public override BlobDomain Domain
        {
            get
            {
                // A domain is always its own domain, so the setter in BlobPart has no effect on
                // what this returns.
                return this;
            }
        }

        /// <summary>
        /// Indicates if the schema associated to this BlobDomain has been created.
        /// </summary>
        private bool DbCreated
        {
            get 
            { 
                return _dbCreated; 
            }

            set 
            {
                _dbCreated = value; 
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance can keep status in the data provider.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance can keep status in Db.
        /// If we can keep status in data provider, we can keep references for the list, which can be usefull and performant.
        ///   Otherwise, <c>false</c>.
        /// </value>
        public bool CanKeepStatusInDb
        {
            get
            {
                return _canKeepStatusInDb;
            }
        }

        /// <summary>
        /// Removes the entire schema of the data for this domain if there is an active data provider. Please don't use this on production under any conditions. Only testing.
        /// </summary>
        public void ReleaseStatusResources()
        {
            // Only a schema created by this instance is removed; for a domain loaded from an
            // existing schema DbCreated is false and nothing is removed.
            if (DbCreated)
            {
                DataProvider.RemoveSchema(EntityId);
                DbCreated = false;
            }
        }

        /// <summary>
        /// Gets an array of items with all child items instances avaible on the table for the type provided.
        /// </summary>
        /// <typeparam name="TItemType">The type of the items to look for.</typeparam>
        /// <returns></returns>
        public List<TItemType> GetItems<TItemType>() where TItemType : BlobPart
        {
            // Throws NullReferenceException when CurrentStorage is null.
            return CurrentStorage.GetItems<TItemType>();
        }

        /// <summary>
        /// Saves the status in database using the current DataProvider if exists.On execution the object is enforced to use the given storage type.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">Unique identifier for this object should be set</exception>
        private void KeepStatusInDataProvider()
        {
            if (EntityId == Guid.Empty)
            {
                throw new InvalidOperationException("UniqueIdentifier must be set prior to this operation");
            }

            if (!DbCreated)
            {
                // Creates storage for this domain id once for each instance.
                DataProvider.CreateSchema(EntityId);
                DbCreated = true;
            }
        }
    }
}
