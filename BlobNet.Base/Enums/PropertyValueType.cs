/*
 * Kind of value passed with each property a data provider stores.
 */
using System;

namespace BlobNet.Base.Enums
{
    [Serializable()]
    public enum PropertyValueType
	{
        NotSupported,
        Value,
        Entity,
        Enumeration
	}
}
