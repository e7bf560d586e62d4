/*
 * Contract for the backend that stores blob data, partitioned by a domain id whose schema is
 * created and removed. Property values are addressed by owner id and property name, and each is
 * stored with its value kind and type name. Collections are addressed by collection id and integer
 * position, and their items come back as ITupleList entries. Further queries report whether an
 * entity is referenced, which properties it has, whether a domain exists, and the ids of the items
 * of a type.
 */
using System;
using System.Collections.Generic;
using BlobNet.Base.Collections.List;
using BlobNet.Base.Enums;

namespace BlobNet.Base.DataProviders
{
	public interface IDataProvider
	{
        void CreateSchema(Guid domainId);
        void RemoveSchema(Guid domainId);

		#region Properties Methods

		void AddPropertyValue<TValue>(Guid domainId, Guid ownerId, string propertyName, PropertyValueType propertyValueType, string fullyQualifiedType, TValue value);

        void UpdatePropertyValue<TValue>(Guid domainId, Guid ownerId, string propertyName, PropertyValueType propertyValueType, string fullyQualifiedType, TValue value);

        TValue RetrievePropertyValue<TValue>(Guid domainId, Guid ownerId, string propertyName);

        void RemovePropertyValues(Guid domainId, Guid entityId);
        
		#endregion

		#region List Methods

		void AddEntityToCollection(Guid domainId, Guid collectionId, int position, string fullyQualifiedType, object value);

        void UpdateEntityToCollection(Guid domainId, Guid collectionId, int position, string fullyQualifiedType, object value);

        void RemoveEntityFromCollection(Guid domainId, Guid collectionId, int position);

        int GetCollectionCount(Guid domainId, Guid collectionId);

        void RemoveCollection(Guid domainId, Guid collectionId);

        IList<ITupleList> RetrieveListItems(Guid domainId, Guid collectionId);

        ITupleList RetrieveListItem(Guid domainId, Guid collectionId, int position);
        
        ITupleList RetrieveListItem(Guid domainId, Guid collectionId, Guid entityId);

        /// <summary>
        /// Copies numItemsToCopy entries, starting at initialPosition, from the source collection
        /// to the destination collection.
        /// </summary>
        void CopyListRange(Guid domainId, Guid sourceCollectionId, Guid destinationCollectionId, int initialPosition, int numItemsToCopy);

		#endregion


        bool EntityIsReferenced(Guid domainId, Guid entityId);

		bool HasPropertyValue(Guid domainId, Guid entityId, string propertyName);

        IEnumerable<string> RetrieveRegisteredProperties(Guid domainId, Guid entityId);

	    bool ExistsBlobDomain(Guid entityId);

        List<Guid> RetrieveItemsIds<TType>(Guid domainId);
	}
}
