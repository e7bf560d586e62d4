/*
 * Abstract base for collections that are also BlobParts: a derived class supplies every
 * ICollection<TType> member, while identity, domain attachment and status storage come from
 * BlobPart through the constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace BlobNet.Base.Collections
{
    /// <summary>
    /// Descendant classed must implement IList.
    /// </summary>
    [Serializable]
    public abstract class BlobCollection<TType> : BlobPart, ICollection<TType> /* ICollection is redundant, but is more meaningfull this way */
    {
        /// <summary>
        /// Goes through BlobPart's constructor, so entityId must not be Guid.Empty and a non-null
        /// blobDomain attaches the collection to it.
        /// </summary>
        protected BlobCollection(BlobDomain blobDomain, Guid entityId) :
            base(blobDomain, entityId)
        {
        }

        #region IEnumerable and IEnumerable<TType> implementation

        public abstract IEnumerator<TType> GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator()
        {
            // Non-generic enumeration reuses the derived generic enumerator.
            return GetEnumerator();
        }

        #endregion

        #region ICollection implementation

        public abstract void Add(TType item);
        public abstract void Clear();
        public abstract bool Contains(TType item);
        public abstract void CopyTo(TType[] array, int arrayIndex);
        public abstract bool Remove(TType item);

        public abstract int Count { get; }
        public abstract bool IsReadOnly { get; }

        #endregion
    }
}
