/*
 * Creates the storage manager for one entity, given its storage kind and domain.
 */
using System;
using BlobNet.Base.Enums;
using BlobNet.Base.Storage;

namespace BlobNet.Base.Storage 
{

	public interface IStorageManagerFactory 
	{
        IStorageManager CreateStorage(StatusStorageType holderType, Guid idEntity, BlobDomain blobDomain);
    }
}
