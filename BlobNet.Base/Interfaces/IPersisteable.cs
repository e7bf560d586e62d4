/*
 * An attachable object with an entity id and a settable storage kind.
 */
using System;
using BlobNet.Base.Enums;

namespace BlobNet.Base.Interfaces
{
    public interface IPersisteable : IAttachable
    {
        StatusStorageType StatusStorage { get; set; }
     
        Guid EntityId { get; }
    }
}
