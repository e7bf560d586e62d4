/*
 * Stores object property values and ordered list items in SQL Server. Each domain, identified by a
 * Guid, has its own tables and stored procedures whose names begin with a prefix built from that
 * Guid. CreateSchema and RemoveSchema run embedded SQL scripts to create or drop those objects,
 * after filling in the catalog name, the prefix and a size setting. Every data method opens its
 * own connection from the appSettings connection string, calls one prefixed procedure and closes
 * it again. Values are stored as BinaryFormatter bytes: GetObjectBytes writes them and ReadBytes
 * reads them back, so both directions share one serialized form.
 */
#region

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using BlobNet.Base.Collections.List;
using BlobNet.Base.DataProviders;
using BlobNet.Base.Enums;

#endregion

namespace BlobNet.DefaultDataProviders.SqlServer2008
{
    [Serializable]
    public partial class DataProvider : IDataProvider
    {
        #region Inner classes

        /// <summary>
        /// Splits the configured connection string into key/value pairs once, so the catalog name
        /// can be put into the schema scripts in place of {DATABASE_NAME}.
        /// </summary>
        private static class ConnectionStringHandler
        {
            #region Fields

            /// <summary>
            /// Keys are trimmed and lower-cased, so "Initial Catalog" and " initial catalog " both
            /// end up as "initial catalog"; values are only trimmed.
            /// </summary>
            private static readonly Dictionary<string, string> connectionDict;

            #endregion

            #region Constructors

            /// <summary>
            /// Runs once, on first use of CurrentCatalog. Any exception thrown here surfaces as a
            /// TypeInitializationException, and every later use of the class fails the same way.
            /// </summary>
            static ConnectionStringHandler()
            {
                connectionDict = new Dictionary<string, string>();
                // Reads the same setting as ConnectionString. If the setting is missing, the Split
                // below throws on null.
                string connString = ConfigurationManager.AppSettings["BlobNet.DefaultProviders.SqlServer2008.ConnectionString"];

                foreach (string p in connString.Split(';'))
                {
                    // Only attribs[0] and attribs[1] are kept. For "Data Source=srv", the key is
                    // "data source" and the value is "srv"; any text after a second '=' in the
                    // same segment is dropped.
                    string[] attribs = p.Split('=');
                    // Skips segments with no '=', such as the empty string left after a trailing
                    // ';'.
                    if (attribs.Length < 2) continue;
                    // Dictionary.Add throws if the same key appears twice, including keys that
                    // differ only in case or in surrounding spaces.
                    connectionDict.Add(attribs[0].Trim().ToLower(), attribs[1].Trim());
                }
            }

            #endregion

            #region Public methods

            /// <summary>
            /// Returns the database name used for {DATABASE_NAME}.
            /// </summary>
            public static string CurrentCatalog
            {
                // "initial catalog" wins when both keys are present. If neither key exists, the
                // indexer throws KeyNotFoundException.
                get { return connectionDict.ContainsKey("initial catalog") ? connectionDict["initial catalog"] : connectionDict["database"]; }
            }

            #endregion
        }

        #endregion
        #region Consts

        /// <summary>
        /// In SqlParameter, a size of -1 means the MAX length, that is varbinary(max) or
        /// nvarchar(max), so serialized values of any length are sent.
        /// </summary>
        private const int SQL_SERVER_MAX_SIZE = -1;

        #endregion
        #region Fields

        /// <summary>
        /// Every placeholder ReplaceScriptKeywords looks for in the embedded scripts; each entry
        /// must have a matching case in its switch.
        /// </summary>
        private static readonly string[] _scriptKeywords = new[] { "{DATABASE_NAME}", "{CONTEXT_PREFIX}", "{SIZE_PROPERTIES}" };
        /// <summary>
        /// Lazily cached copy of the connection string, shared by all instances.
        /// </summary>
        private static string _connStr;

        #endregion
        #region Properties

        private static string ConnectionString
        {
            get
            {
                // A null or empty value is read again from configuration on every access, so a
                // missing setting is not cached.
                if (string.IsNullOrEmpty(_connStr))
                {
                    _connStr = ConfigurationManager.AppSettings["BlobNet.DefaultProviders.SqlServer2008.ConnectionString"];
                }
                return _connStr;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Creates all objects for one domain on a single connection, running the batches in script
        /// order.
        /// </summary>
        public void CreateSchema(Guid uniqueIdentifier)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                CreateDataProviderObjects(conn, uniqueIdentifier);
                conn.Close();
            }
            // Discards every pooled connection in the process, so later calls open new physical
            // connections after the schema change.
            SqlConnection.ClearAllPools();
        }

        /// <summary>
        /// Mirror of CreateSchema that runs the removal script for the domain's prefix.
        /// </summary>
        public void RemoveSchema(Guid uniqueIdentifier)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                RemoveDataProviderObjects(conn, uniqueIdentifier);
                conn.Close();
            }
            SqlConnection.ClearAllPools();
        }

        /// <summary>
        ///     Persists a non-collection value.
        /// </summary>
        public void AddPropertyValue<TValue>(Guid domainId, Guid ownerId, string propertyName, PropertyValueType propertyValueType, string fullyQualifiedType, TValue value)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    // Resolves to the domain-specific procedure, for example "X<guid with
                    // underscores>AddBlobStatusTable".
                    cmd.CommandText = GetBlobDomainObjectName(domainId, "AddBlobStatusTable");
                    cmd.CommandType = CommandType.StoredProcedure;

                    AddParameterToCommand(ownerId, cmd, "@Id", SqlDbType.UniqueIdentifier, ParameterDirection.Input);
                    AddParameterToCommand(propertyName, cmd, "@PropertyName", SqlDbType.NVarChar, ParameterDirection.Input, 100);
                    // The enum's numeric value is sent as text; an underlying value of 2 becomes
                    // "2". RetrievePropertyValue turns it back with Enum.Parse, which accepts
                    // numeric strings.
                    AddParameterToCommand(((int)propertyValueType).ToString(), cmd, "@ValueType", SqlDbType.NVarChar, ParameterDirection.Input, 1);
                    AddParameterToCommand(fullyQualifiedType, cmd, "@FullyQualifiedType", SqlDbType.NVarChar, ParameterDirection.Input, 512);
                    // Null is stored as SQL NULL rather than serialized, and RetrievePropertyValue
                    // maps it back to default(TValue).
                    AddParameterToCommand(value == null ? DBNull.Value : (object)GetObjectBytes(value), cmd, "@Value", SqlDbType.VarBinary, ParameterDirection.Input, SQL_SERVER_MAX_SIZE);

                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
                conn.Close();
            }
        }

        /// <summary>
        ///     Updates a non-collection value.
        /// </summary>
        public void UpdatePropertyValue<TValue>(Guid domainId, Guid ownerId, string propertyName, PropertyValueType propertyValueType, string fullyQualifiedType, TValue value)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = GetBlobDomainObjectName(domainId, "UpdateBlobStatusTable");
                    cmd.CommandType = CommandType.StoredProcedure;

                    AddParameterToCommand(ownerId, cmd, "@Id", SqlDbType.UniqueIdentifier, ParameterDirection.Input);
                    AddParameterToCommand(propertyName, cmd, "@PropertyName", SqlDbType.NVarChar, ParameterDirection.Input, 100);
                    AddParameterToCommand(((int)propertyValueType).ToString(), cmd, "@ValueType", SqlDbType.NVarChar, ParameterDirection.Input, 1);
                    // Sends the same parameters as AddPropertyValue, so the two procedures receive
                    // rows in an identical shape.
                    AddParameterToCommand(fullyQualifiedType, cmd, "@FullyQualifiedType", SqlDbType.NVarChar, ParameterDirection.Input, 512);
                    AddParameterToCommand(value == null ? DBNull.Value : (object)GetObjectBytes(value), cmd, "@Value", SqlDbType.VarBinary, ParameterDirection.Input, SQL_SERVER_MAX_SIZE);
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
                conn.Close();
            }
        }

        /// <summary>
        /// Reads one stored property and converts it to TValue according to the value type stored
        /// with it. Throws DataException when the owner has no such property.
        /// </summary>
        public TValue RetrievePropertyValue<TValue>(Guid domainId, Guid ownerId, string propertyName)
        {
            TValue ret;
            object value = null;
            PropertyValueType propertyValueType;
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = GetBlobDomainObjectName(domainId, "SelectValueBlobStatusTable");
                    cmd.CommandType = CommandType.StoredProcedure;
                    AddParameterToCommand(ownerId, cmd, "@Id", SqlDbType.UniqueIdentifier, ParameterDirection.Input);
                    AddParameterToCommand(propertyName, cmd, "@PropertyName", SqlDbType.NVarChar, ParameterDirection.Input, 100);
                    conn.Open();
                    // SequentialAccess streams the row, so columns must be read in increasing
                    // order: the type text in column 0, then the bytes in column 1.
                    using (SqlDataReader readerinternal = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
                    {
                        if (readerinternal.Read())
                        {
                            // Column 0 holds the numeric text written on insert. For example, "2"
                            // parses to the enum member whose value is 2.
                            propertyValueType = (PropertyValueType)Enum.Parse(typeof(PropertyValueType), (string)readerinternal[0]);
                            value = ReadBytes(readerinternal, 1);
                        }
                        else
                        {
                            // Throwing here also guarantees that propertyValueType has been
                            // assigned before the switch below.
                            throw new DataException("Not found");
                        }
                    }
                }
                conn.Close();
            }

            // ReadBytes returns null when the column cannot be read as bytes, for example when it
            // is SQL NULL.
            if (value == null || value == DBNull.Value)
            {
                ret = default(TValue);
            }
            else
            {
                switch (propertyValueType)
                {
                    case PropertyValueType.Enumeration:
                        // Requires the deserialized value to be a string holding a member name or
                        // number of TValue; any other object fails the cast.
                        ret = (TValue)Enum.Parse(typeof(TValue), (string)value);
                        break;
                    case PropertyValueType.Value:
                        // Convert.ChangeType allows a stored value to be read back as a
                        // convertible type, for example a stored int read as long.
                        ret = (TValue)Convert.ChangeType(value, typeof(TValue));
                        break;
                    case PropertyValueType.Entity:
                        // Entity values must deserialize to TValue itself or to a type assignable
                        // to it.
                        ret = (TValue)value;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            return ret;
        }

        /// <summary>
        /// Deletes every stored property row of one entity in a single call.
        /// </summary>
        public void RemovePropertyValues(Guid domainId, Guid entityId)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = GetBlobDomainObjectName(domainId, "DeleteEntityBlobStatusTable");
                    cmd.CommandType = CommandType.StoredProcedure;
                    AddParameterToCommand(entityId, cmd, "@Id", SqlDbType.UniqueIdentifier, ParameterDirection.Input);
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
                conn.Close();
            }
        }

        public bool EntityIsReferenced(Guid domainId, Guid entityId)
        {
            bool isRef;
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = GetBlobDomainObjectName(domainId, "BlobPartReferenced");
                    cmd.CommandType = CommandType.StoredProcedure;
                    // Stored values are BinaryFormatter bytes, so the id is serialized the same
                    // way before being handed to the procedure for comparison.
                    byte[] bin = GetObjectBytes(entityId);
                    AddParameterToCommand(bin, cmd, "@EntityIdBin", SqlDbType.VarBinary, ParameterDirection.Input, SQL_SERVER_MAX_SIZE);
                    conn.Open();
                    object returnValue = cmd.ExecuteScalar();
                    // A null result converts to false; any non-zero number converts to true.
                    isRef = Convert.ToBoolean(returnValue);
                }
                conn.Close();
            }
            return isRef;
        }

        /// <summary>
        /// True when the procedure's scalar result converts to a true value; a null result gives
        /// false.
        /// </summary>
        public bool HasPropertyValue(Guid domainId, Guid entityId, string propertyName)
        {
            bool ret;
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = GetBlobDomainObjectName(domainId, "HasValueBlobStatusTable");
                    cmd.CommandType = CommandType.StoredProcedure;
                    AddParameterToCommand(entityId, cmd, "@Id", SqlDbType.UniqueIdentifier, ParameterDirection.Input);
                    AddParameterToCommand(propertyName, cmd, "@PropertyName", SqlDbType.NVarChar, ParameterDirection.Input, 100);
                    conn.Open();
                    object retobj = cmd.ExecuteScalar();
                    ret = Convert.ToBoolean(retobj);
                }
                conn.Close();
            }
            return ret;
        }

        /// <summary>
        /// Returns the property names recorded for an entity, in the order the procedure returns
        /// them; an entity with none gives an empty list.
        /// </summary>
        public IEnumerable<string> RetrieveRegisteredProperties(Guid domainId, Guid entityId)
        {
            List<string> ret = new List<string>();
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = GetBlobDomainObjectName(domainId, "SelectPropertiesBlobStatusTable");
                    cmd.CommandType = CommandType.StoredProcedure;
                    AddParameterToCommand(entityId, cmd, "@Id", SqlDbType.UniqueIdentifier, ParameterDirection.Input);
                    conn.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
                    {
                        while (reader.Read())
                        {
                            ret.Add((string)reader[0]);
                        }
                    }
                }
                conn.Close();
            }
            return ret;
        }

        /// <summary>
        /// Checks whether the domain's status table exists, using a plain text query rather than a
        /// stored procedure.
        /// </summary>
        public bool ExistsBlobDomain(Guid entityId)
        {
            bool ret;
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    // The database searched comes from the "DataProviderName" setting, not from
                    // the catalog in the connection string, and it is inserted into the SQL text
                    // as is.
                    string dbName = ConfigurationManager.AppSettings["DataProviderName"];
                    cmd.CommandText = string.Format("SELECT count(1) FROM {0}.sys.tables WHERE NAME = @Name", dbName);
                    // Matches the exact table name that CreateSchema gives this domain, for
                    // example "X<guid with underscores>BlobStatusTable".
                    AddParameterToCommand(GetBlobDomainObjectName(entityId, "BlobStatusTable"), cmd, "@Name", SqlDbType.NVarChar, ParameterDirection.Input, 128);
                    conn.Open();
                    // count(1) is 0 or more; Convert.ToBoolean maps 0 to false and any positive
                    // count to true.
                    ret = Convert.ToBoolean(cmd.ExecuteScalar());
                }
                conn.Close();
            }
            SqlConnection.ClearAllPools();
            return ret;
        }

        /// <summary>
        /// Lists the ids of stored items whose recorded type text equals typeof(TType).FullName,
        /// for example "System.String".
        /// </summary>
        public List<Guid> RetrieveItemsIds<TType>(Guid domainId)
        {
            List<Guid> ret = new List<Guid>();
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = GetBlobDomainObjectName(domainId, "SelectItemsOfTypeBlobStatusTable");
                    cmd.CommandType = CommandType.StoredProcedure;
                    AddParameterToCommand(typeof(TType).FullName, cmd, "@FullyQualifiedType", SqlDbType.NVarChar, ParameterDirection.Input, 512);
                    conn.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
                    {
                        while (reader.Read())
                        {
                            // Column 0 holds a serialized Guid; the cast throws if the bytes
                            // deserialize to anything else.
                            object obj = ReadBytes(reader, 0);
                            ret.Add((Guid)obj);
                        }
                    }
                }
                conn.Close();
            }
            return ret;
        }

        /// <summary>
        ///     Adds an item to the list.
        /// </summary>
        public void AddEntityToCollection(Guid domainId, Guid collectionId, int position, string fullyQualifiedType, object value)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = GetBlobDomainObjectName(domainId, "AddBlobPartsListTable");
                    cmd.CommandType = CommandType.StoredProcedure;
                    AddParameterToCommand(collectionId, cmd, "@Id", SqlDbType.UniqueIdentifier, ParameterDirection.Input);
                    AddParameterToCommand(position, cmd, "@Position", SqlDbType.Int, ParameterDirection.Input);
                    AddParameterToCommand(GetObjectBytes(value), cmd, "@Value", SqlDbType.VarBinary, ParameterDirection.Input, SQL_SERVER_MAX_SIZE);
                    // Unlike the property methods, which use 512, the type text here is sent with
                    // the MAX size.
                    AddParameterToCommand(fullyQualifiedType, cmd, "@FullyQualifiedType", SqlDbType.NVarChar, ParameterDirection.Input, SQL_SERVER_MAX_SIZE);
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
                conn.Close();
            }
        }


        /// <summary>
        /// Sends the same parameters as AddEntityToCollection; which row changes depends on
        /// collectionId and position.
        /// </summary>
        public void UpdateEntityToCollection(Guid domainId, Guid collectionId, int position, string fullyQualifiedType, object value)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = GetBlobDomainObjectName(domainId, "UpdateBlobPartsListTable");
                    cmd.CommandType = CommandType.StoredProcedure;
                    AddParameterToCommand(collectionId, cmd, "@Id", SqlDbType.UniqueIdentifier, ParameterDirection.Input);
                    AddParameterToCommand(position, cmd, "@Position", SqlDbType.Int, ParameterDirection.Input);
                    AddParameterToCommand(GetObjectBytes(value), cmd, "@Value", SqlDbType.VarBinary, ParameterDirection.Input, SQL_SERVER_MAX_SIZE);
                    AddParameterToCommand(fullyQualifiedType, cmd, "@FullyQualifiedType", SqlDbType.NVarChar, ParameterDirection.Input, SQL_SERVER_MAX_SIZE);
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
                conn.Close();
            }
        }

        /// <summary>
        /// Deletes the item at one position of one list.
        /// </summary>
        public void RemoveEntityFromCollection(Guid domainId, Guid collectionId, int position)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = GetBlobDomainObjectName(domainId, "DeleteBlobPartsListTableEntity");
                    cmd.CommandType = CommandType.StoredProcedure;
                    AddParameterToCommand(collectionId, cmd, "@Id", SqlDbType.UniqueIdentifier, ParameterDirection.Input);
                    AddParameterToCommand(position, cmd, "@Position", SqlDbType.Int, ParameterDirection.Input);
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
                conn.Close();
            }
        }

        public int GetCollectionCount(Guid domainId, Guid collectionId)
        {
            int count;
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = GetBlobDomainObjectName(domainId, "CountBlobPartsListTable");
                    cmd.CommandType = CommandType.StoredProcedure;
                    AddParameterToCommand(collectionId, cmd, "@Id", SqlDbType.UniqueIdentifier, ParameterDirection.Input);
                    conn.Open();
                    // Convert.ToInt32 returns 0 for a null scalar, so an empty result counts as
                    // zero items.
                    count = Convert.ToInt32(cmd.ExecuteScalar());
                }
                conn.Close();
            }
            return count;
        }

        /// <summary>
        /// Removes a whole list through its collection id.
        /// </summary>
        public void RemoveCollection(Guid domainId, Guid collectionId)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = GetBlobDomainObjectName(domainId, "DeleteBlobPartsListTable");
                    cmd.CommandType = CommandType.StoredProcedure;
                    AddParameterToCommand(collectionId, cmd, "@Id", SqlDbType.UniqueIdentifier, ParameterDirection.Input);
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
                conn.Close();
            }
        }

        /// <summary>
        /// Builds one TupleList per row from position (column 0), type text (column 1) and
        /// deserialized value (column 2), keeping the procedure's row order.
        /// </summary>
        public IList<ITupleList> RetrieveListItems(Guid domainId, Guid collectionId)
        {
            List<ITupleList> ret = new List<ITupleList>();
            
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = GetBlobDomainObjectName(domainId, "SelectBlobPartsListTable");
                    cmd.CommandType = CommandType.StoredProcedure;
                    AddParameterToCommand(collectionId, cmd, "@Id", SqlDbType.UniqueIdentifier, ParameterDirection.Input);
                    conn.Open();
                    SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.SequentialAccess);
                    while (reader.Read())
                    {
                        int position = (int)reader[0];
                        // Column 1 must be read before column 2 because the reader uses
                        // SequentialAccess.
                        var item = new TupleList(position, collectionId, reader[1].ToString(), ReadBytes(reader, 2));
                        ret.Add(item);
                    }
                }
                conn.Close();
            }

            return ret;
        }

        /// <summary>
        /// Returns null when no item exists at that position. The position passed in is reused,
        /// since this procedure returns only type and value.
        /// </summary>
        public ITupleList RetrieveListItem(Guid domainId, Guid collectionId, int position)
        {
            ITupleList ret = null;

            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = GetBlobDomainObjectName(domainId, "SelectBlobPartsListTableEntity");
                    cmd.CommandType = CommandType.StoredProcedure;
                    AddParameterToCommand(collectionId, cmd, "@Id", SqlDbType.UniqueIdentifier, ParameterDirection.Input);
                    AddParameterToCommand(position, cmd, "@Position", SqlDbType.Int, ParameterDirection.Input);
                    conn.Open();
                    SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.SequentialAccess);
                    if (reader.Read())
                    {
                        ret = new TupleList(position, collectionId, reader[0].ToString(), ReadBytes(reader, 1));
                    }
                }
                conn.Close();
            }

            return ret;
        }

        /// <summary>
        /// Looks up a list item by its stored value: the entity id is serialized so it can be
        /// compared with the stored bytes. Returns null when nothing matches.
        /// </summary>
        public ITupleList RetrieveListItem(Guid domainId, Guid collectionId, Guid entityId)
        {
            ITupleList ret = null;

            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = GetBlobDomainObjectName(domainId, "SelectBlobPartsListTableEntityByEntityId");
                    cmd.CommandType = CommandType.StoredProcedure;
                    AddParameterToCommand(collectionId, cmd, "@Id", SqlDbType.UniqueIdentifier, ParameterDirection.Input);
                    // The unsized overload is used, so the parameter size follows the length of
                    // the serialized bytes.
                    AddParameterToCommand(GetObjectBytes(entityId), cmd, "@EntityId", SqlDbType.VarBinary, ParameterDirection.Input);
                    conn.Open();
                    SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.SequentialAccess);
                    if (reader.Read())
                    {
                        // This procedure returns the position first, so the columns are shifted by
                        // one compared with the position-based lookup.
                        ret = new TupleList((int)reader[0], collectionId, reader[1].ToString(), ReadBytes(reader, 2));
                    }
                }
                conn.Close();
            }

            return ret;
        }


        /// <summary>
        /// Copies numItemsToCopy items from sourceCollectionId, starting at initialPosition, into
        /// destinationCollectionId in one procedure call.
        /// </summary>
        public void CopyListRange(Guid domainId, Guid sourceCollectionId, Guid destinationCollectionId, int initialPosition, int numItemsToCopy)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = GetBlobDomainObjectName(domainId, "CopyRangeBlobPartsListTable");
                    cmd.CommandType = CommandType.StoredProcedure;

                    AddParameterToCommand(sourceCollectionId, cmd, "@SourceCollectionId", SqlDbType.UniqueIdentifier, ParameterDirection.Input);
                    AddParameterToCommand(destinationCollectionId, cmd, "@DestinationCollectionId", SqlDbType.UniqueIdentifier, ParameterDirection.Input);
                    AddParameterToCommand(initialPosition, cmd, "@InitialPosition", SqlDbType.Int, ParameterDirection.Input);
                    AddParameterToCommand(numItemsToCopy, cmd, "@NumItems", SqlDbType.Int, ParameterDirection.Input);
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
                conn.Close();
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Example: a domain prefix of "X1a2b..." and the name "CountBlobPartsListTable" give
        /// "X1a2b...CountBlobPartsListTable", with no separator between them.
        /// </summary>
        private static string GetBlobDomainObjectName(Guid blobDomainId, string genericName)
        {
            return GetBlobDomainPrefix(blobDomainId) + genericName;
        }

        /// <summary>
        /// Guid 12345678-9abc-def0-1234-56789abcdef0 becomes
        /// "X12345678_9abc_def0_1234_56789abcdef0". The leading letter is needed because a Guid may
        /// start with a digit, and T-SQL regular identifiers must start with a letter; underscores
        /// replace hyphens, which such identifiers cannot contain.
        /// </summary>
        private static string GetBlobDomainPrefix(Guid blobDomainId)
        {
            return "X" + blobDomainId.ToString().Replace('-', '_');
        }

        /// <summary>
        /// The same domain Guid is used for the script's {CONTEXT_PREFIX} and for every name
        /// GetBlobDomainObjectName builds later, which keeps the two consistent.
        /// </summary>
        private void CreateDataProviderObjects(SqlConnection conn, Guid blobDomainId)
        {
            string[] commands = GetScriptCommands(blobDomainId, "BlobNet.DefaultDataProviders.SqlServer2008.Scripts.CreateStorage.sql");
            ExecuteChainOfCommands(commands, conn);
        }

        private void RemoveDataProviderObjects(SqlConnection conn, Guid blobDomainId)
        {
            string[] commands = GetScriptCommands(blobDomainId, "BlobNet.DefaultDataProviders.SqlServer2008.Scripts.RemoveStorage.sql");
            ExecuteChainOfCommands(commands, conn);
        }

        /// <summary>
        /// Runs the batches one after another on the caller's open connection, so later batches can
        /// depend on objects created by earlier ones. The first failure stops the chain and leaves
        /// the earlier batches applied.
        /// </summary>
        private void ExecuteChainOfCommands(string[] commands, SqlConnection conn)
        {
            foreach (string command in commands)
            {
                // Skips the empty strings that can appear between separators.
                if (command.Length <= 0) continue;
                using (var cmd = conn.CreateCommand())
                {
                    try
                    {
                        cmd.CommandText = command;
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// Loads an embedded script and cuts it into batches. If the resource name does not match,
        /// GetManifestResourceStream returns null and the StreamReader constructor throws
        /// ArgumentNullException.
        /// </summary>
        private string[] GetScriptCommands(Guid blobDomainId, string manifestResName)
        {
            string script;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(manifestResName))
            using (StreamReader reader = new StreamReader(stream))
            {
                script = reader.ReadToEnd();
            }
            string scriptCommand = ReplaceScriptKeywords(blobDomainId, script);
            // GO is a client-side batch separator that SQL Server itself rejects, so the text is
            // split on it. Line breaks and tabs become spaces first, so each batch arrives as a
            // single line.
            return scriptCommand.Replace(Environment.NewLine, " ").Replace('\t', ' ').Split(new[] { "GO" }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Replaces each placeholder in _scriptKeywords order, on the already-substituted text of
        /// the previous step.
        /// </summary>
        private static string ReplaceScriptKeywords(Guid blobDomainId, string scriptString)
        {
            string newScrpitString = scriptString;

            // First use of ConnectionStringHandler runs its static constructor, which parses the
            // connection string.
            string currentCatalog = ConnectionStringHandler.CurrentCatalog;
            string blobDomainPrefix = GetBlobDomainPrefix(blobDomainId);

            foreach (string keyword in _scriptKeywords)
            {
                switch (keyword)
                {
                    case "{DATABASE_NAME}":
                        newScrpitString = newScrpitString.Replace(keyword, currentCatalog);
                        break;
                    case "{CONTEXT_PREFIX}":
                        newScrpitString = newScrpitString.Replace(keyword, blobDomainPrefix);
                        break;
                    case "{SIZE_PROPERTIES}":
                        // If "BlobPropertyNamesMaxLength" is missing, the value is null, and
                        // String.Replace with a null replacement removes the placeholder entirely.
                        newScrpitString = newScrpitString.Replace(keyword, ConfigurationManager.AppSettings["BlobPropertyNamesMaxLength"]);
                        break;
                    default:
                        // Reached only if a new entry is added to _scriptKeywords without a
                        // matching case here.
                        throw new NotImplementedException(keyword);
                }

            }

            return newScrpitString;
        }


        /// <summary>
        /// Sized overload: a null value is sent as DBNull.Value, which ADO.NET needs to send SQL
        /// NULL. Pass SQL_SERVER_MAX_SIZE for MAX columns.
        /// </summary>
        private void AddParameterToCommand(object value, SqlCommand cmd, string parameterName, SqlDbType sqlDbType, ParameterDirection parameterDirection, int size)
        {
            SqlParameter parameter = cmd.Parameters.Add(parameterName, sqlDbType, size);
            parameter.Direction = parameterDirection;
            parameter.Value = value ?? DBNull.Value;
        }

        /// <summary>
        /// Unsized overload: the value is assigned as given, with no null mapping, and the size is
        /// taken from the value.
        /// </summary>
        private void AddParameterToCommand(object value, SqlCommand cmd, string parameterName, SqlDbType sqlDbType, ParameterDirection parameterDirection)
        {
            SqlParameter parameter = cmd.Parameters.Add(parameterName, sqlDbType);
            parameter.Direction = parameterDirection;
            parameter.Value = value;
        }

        /// <summary>
        /// Serializes any [Serializable] object with BinaryFormatter; a type that is not
        /// serializable makes Serialize throw SerializationException. Null returns null, so callers
        /// can map it to SQL NULL.
        /// </summary>
        private byte[] GetObjectBytes(object value)
        {
            if (value == null)
            {
                return null;
            }

            byte[] objectAsByteArray = null;
            using (MemoryStream ms = new MemoryStream())
            {
                BinaryFormatter bif = new BinaryFormatter();
                bif.Serialize(ms, value);
                objectAsByteArray = ms.ToArray();
            }

            return objectAsByteArray;
        }

        /// <summary>
        /// Reads a varbinary column in 4096-byte chunks at increasing offsets, which
        /// SequentialAccess requires, and deserializes the collected bytes with BinaryFormatter.
        /// </summary>
        private static object ReadBytes(SqlDataReader reader, int columnPos)
        {
            object ret = null;

            int bufferSize = 4096;
            byte[] buffer = new byte[bufferSize];

            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(memoryStream))
                {
                    long count;
                    long offset = 0;
                    try
                    {
                        // GetBytes throws for a SQL NULL column; that case is returned as null,
                        // which callers treat as "no value".
                        count = reader.GetBytes(columnPos, offset, buffer, 0, bufferSize);
                    }
                    catch
                    {
                        return null;
                    }

                    // A full chunk means more data may follow. For 10000 bytes the reads return
                    // 4096, 4096 and 1808; for exactly 8192 bytes the last read returns 0, and
                    // nothing is written.
                    while (count == bufferSize)
                    {
                        writer.Write(buffer);
                        writer.Flush();
                        offset += bufferSize;
                        count = reader.GetBytes(columnPos, offset, buffer, 0, bufferSize);
                    }
                    // Writes the final partial chunk. A zero-length value leaves the stream empty,
                    // and Deserialize then throws.
                    writer.Write(buffer, 0, (int)count);
                    writer.Flush();

                    BinaryFormatter oBF = new BinaryFormatter();
                    memoryStream.Position = 0; //reset position to enable read access to the binary stream
                    // Deserialization happens inside the using blocks, because disposing the
                    // BinaryWriter also closes the MemoryStream.
                    ret = oBF.Deserialize(memoryStream);
                }
            }
            return ret;
        }

        #endregion
    }
}
