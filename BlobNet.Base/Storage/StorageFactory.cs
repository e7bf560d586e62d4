/*
 * Creates the storage that matches a status storage mode: a dictionary-backed MemoryStorage or a
 * provider-backed PersistentStorage for the given entity id and domain.
 */
using System;
using BlobNet.Base.Enums;

namespace BlobNet.Base.Storage
{
    [Serializable]
    internal class StorageFactory : IStorageManagerFactory
    {
        #region Implementation of IStorageManagerFactory

        public IStorageManager CreateStorage(StatusStorageType holderType, Guid idEntity, BlobDomain blobDomain)
        {
            IStorageManager returnStorage = null;
            switch (holderType)
            {
                case StatusStorageType.Memory:
                    returnStorage = new MemoryStorage(idEntity, blobDomain);
                    break;
                case StatusStorageType.Persistent:
                    returnStorage = new PersistentStorage(idEntity, blobDomain);
                    break;
                // None and any other mode throw ArgumentOutOfRangeException.
                default:
                    throw new ArgumentOutOfRangeException();
            }
            return returnStorage;
        }

        #endregion
    }
}
