/*
 * One stored list entry: its list id, position, type name and value.
 */
using System;

namespace BlobNet.Base.Collections.List
{
	public interface ITupleList
	{
        Guid ListId { get; }
        string FullyQualifiedType { get; }
        Int32 Position { get; }
        object Value { get; }
	}
}
