using System;

using BlobNet.Base.DataProviders;

namespace BlobNet.Base.Collections
{
    /// <summary>
    /// This is the root for all collections supported by Nonconnected and may be the root of a derived private implementation.
    /// </summary>
    [Serializable]
    internal class BlobPartCollection : BlobPart
    {
        protected BlobPartCollection(BlobDomain blobDomain, Guid collectionId)
            : base(blobDomain, collectionId)
	    {
	    }

        protected BlobPartCollection()
        {
        }


        /// <summary>
        /// Provider being used
        /// </summary>
        protected IDataProvider DataProvider
        {
            get
            {
                // Reads the factory's provider on each call, unlike BlobDomain, which keeps the
                // one it saw at construction.
                return DataProviderFactory.Provider;
            }
        }
    }
}
