namespace BlobNet.Base.Interfaces
{
    /// <summary>
    /// A persisteable object whose status follows its holder when the holder changes domain or
    /// storage type.
    /// </summary>
    public interface IVariantStatusSource : IPersisteable
    {
    }
}
