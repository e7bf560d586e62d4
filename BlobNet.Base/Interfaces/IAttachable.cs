/*
 * Exposes an object's BlobDomain and lets it be attached to one.
 */
namespace BlobNet.Base.Interfaces
{
    public interface IAttachable
    {
        BlobDomain Domain { get; }

        void AttachToBlobDomain(BlobDomain blobDomain);
    }
}
