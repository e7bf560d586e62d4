/*
 * Immutable record of one list entry: its position, the id of the owning list, the full name of
 * the value's type and the value itself.
 */
using System;

namespace BlobNet.Base.Collections.List
{
    [Serializable]
    public class TupleList : ITupleList
    {
        private readonly object _value;
        private readonly Guid _listId;
        private readonly int _position;
        private readonly string _fullyQualifiedType;

        /// <summary>
        /// Nothing is checked here; ValueTypePersistentList builds one per item and passes its
        /// fields to the data provider.
        /// </summary>
        public TupleList(int position, Guid listId, string fullyQualifiedType, object value)
        {
            _position = position;
            _listId = listId;
            _fullyQualifiedType = fullyQualifiedType;
            _value = value;
        }

        public object Value
        {
            get { return _value; }
        }

        public Guid ListId
        {
            get { return _listId; }
        }

        public string FullyQualifiedType
        {
            get { return _fullyQualifiedType; }
        }

        public int Position
        {
            get { return _position; }
        }
    }
}
