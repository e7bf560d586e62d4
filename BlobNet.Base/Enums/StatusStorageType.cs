/*
 * Storage kind given to CreateStorage and held in IPersisteable.StatusStorage.
 */
using System;

namespace BlobNet.Base.Enums
{
    [Serializable()]
    public enum StatusStorageType
	{
        None,
        Memory,
        Persistent
	}
}
