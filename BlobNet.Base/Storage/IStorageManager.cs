/*
 * Holds an object's status values by property name. It offers typed get and set, a presence check,
 * copying from another manager and clearing. It also reports registered properties, variant source
 * items and contained parts, and it receives IDeserializationCallback notification after
 * deserialization.
 */
using System.Collections.Generic;
using BlobNet.Base.Interfaces;
using BlobNet.Base.Storage;
using System.Runtime.Serialization;

namespace BlobNet.Base.Storage
{
	public interface IStorageManager : IDeserializationCallback
	{
		#region Status Storage Interface

        void FillFrom(IStorageManager currentStorage);
        bool HasStatusValue(string propertyName);
		object SetStatusValue<TPropertyType>(string propertyName, TPropertyType value);
		TPropertyType GetStatusValue<TPropertyType>(string propertyName);

        void ClearData();

		#endregion

        bool CanDettach();

        IList<IPersisteable> GetVariantSourcesItems();

        IList<string> GetRegisteredProperties();

        List<TItemType> GetItems<TItemType>() where TItemType : BlobPart;
	}
}
