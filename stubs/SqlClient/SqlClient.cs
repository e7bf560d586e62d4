// Stand-in for SQL Server and its client System.Data.SqlClient, which these machines can't have.
// It holds only the members that BlobNet's SQL Server 2008 provider calls and hands the SQL on to
// SQLite: each Initial Catalog (or Database) of the connection string is one SQLite file,
// <catalog>.db in the working folder. What SQL Server does and SQLite does not, it does itself:
// it keeps stored procedures in a table of that file and runs them with the command's parameters,
// drops (MAX) from type lengths, reads <database>.sys.tables from SQLite's own table list, gives
// INT columns as int, and throws from GetBytes on NULL.

using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Text.RegularExpressions;

using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : IDisposable
    {
        internal const string ProceduresTable = "SqlServerProcedures";

        private readonly SqliteConnection _connection;

        public SqlConnection(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            object catalog;
            if (!builder.TryGetValue("Initial Catalog", out catalog)) catalog = builder["Database"];
            _connection = new SqliteConnection("Data Source=" + catalog + ".db");
        }

        internal SqliteConnection Connection
        {
            get { return _connection; }
        }

        public void Open()
        {
            _connection.Open();
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = "CREATE TABLE IF NOT EXISTS " + ProceduresTable + " (Name TEXT PRIMARY KEY, Body TEXT NOT NULL)";
                command.ExecuteNonQuery();
            }
        }

        public void Close()
        {
            _connection.Close();
        }

        public SqlCommand CreateCommand()
        {
            return new SqlCommand(this);
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        public static void ClearAllPools()
        {
            SqliteConnection.ClearAllPools();
        }
    }

    public sealed class SqlCommand : IDisposable
    {
        private static readonly Regex CreateProcedure = new Regex(@"^\s*CREATE\s+PROCEDURE\s+(\w+)\b.*?\bAS\b(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex DropProcedure = new Regex(@"^\s*DROP\s+PROCEDURE\s+(\w+)\s*;?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex MaxLength = new Regex(@"\(\s*MAX\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex SysTables = new Regex(@"\b\w+\.sys\.tables\b", RegexOptions.IgnoreCase);

        private readonly SqlConnection _connection;
        private readonly SqliteCommand _command;
        private readonly SqlParameterCollection _parameters = new SqlParameterCollection();

        internal SqlCommand(SqlConnection connection)
        {
            _connection = connection;
            _command = connection.Connection.CreateCommand();
        }

        public string CommandText { get; set; }

        public CommandType CommandType { get; set; }

        public SqlParameterCollection Parameters
        {
            get { return _parameters; }
        }

        public int ExecuteNonQuery()
        {
            return Prepare().ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            return Prepare().ExecuteScalar();
        }

        public SqlDataReader ExecuteReader(CommandBehavior behavior)
        {
            return new SqlDataReader(Prepare().ExecuteReader(behavior));
        }

        public void Dispose()
        {
            _command.Dispose();
        }

        /// <summary>
        /// Turns the command into the SQLite one that does its work, with the command's parameters.
        /// </summary>
        private SqliteCommand Prepare()
        {
            _command.Parameters.Clear();
            foreach (var parameter in _parameters.Items)
            {
                _command.Parameters.AddWithValue(parameter.ParameterName, parameter.Value ?? DBNull.Value);
            }

            var text = MaxLength.Replace(CommandText, string.Empty);
            Match procedure;
            if (CommandType == CommandType.StoredProcedure)
            {
                text = ProcedureBody(text.Trim());
            }
            else if ((procedure = CreateProcedure.Match(text)).Success)
            {
                text = "INSERT INTO " + SqlConnection.ProceduresTable + " (Name, Body) VALUES (@ProcedureName, @ProcedureBody)";
                _command.Parameters.AddWithValue("@ProcedureName", procedure.Groups[1].Value);
                _command.Parameters.AddWithValue("@ProcedureBody", procedure.Groups[2].Value);
            }
            else if ((procedure = DropProcedure.Match(text)).Success)
            {
                // Dropping a name that was never created deletes no row and raises nothing,
                // whereas SQL Server reports an error for a procedure that does not exist.
                text = "DELETE FROM " + SqlConnection.ProceduresTable + " WHERE Name = @ProcedureName";
                _command.Parameters.AddWithValue("@ProcedureName", procedure.Groups[1].Value);
            }
            else
            {
                text = SysTables.Replace(text, "(SELECT name FROM sqlite_master WHERE type = 'table')");
            }

            _command.CommandText = text;
            return _command;
        }

        private string ProcedureBody(string name)
        {
            using (var lookup = _connection.Connection.CreateCommand())
            {
                lookup.CommandText = "SELECT Body FROM " + SqlConnection.ProceduresTable + " WHERE Name = @ProcedureName";
                lookup.Parameters.AddWithValue("@ProcedureName", name);
                var body = (string)lookup.ExecuteScalar();
                if (body == null)
                {
                    throw new InvalidOperationException(string.Format("Could not find stored procedure '{0}'.", name));
                }
                return body;
            }
        }
    }

    public sealed class SqlParameterCollection
    {
        private readonly List<SqlParameter> _items = new List<SqlParameter>();

        internal IEnumerable<SqlParameter> Items
        {
            get { return _items; }
        }

        /// <summary>
        /// The SqlDbType is dropped here, and the three-argument overload drops the size as well,
        /// so SQLite binds each value by its runtime type. The real SqlParameterCollection keeps
        /// both on the parameter.
        /// </summary>
        public SqlParameter Add(string parameterName, SqlDbType sqlDbType)
        {
            var parameter = new SqlParameter(parameterName);
            _items.Add(parameter);
            return parameter;
        }

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size)
        {
            return Add(parameterName, sqlDbType);
        }
    }

    public sealed class SqlParameter
    {
        internal SqlParameter(string parameterName)
        {
            ParameterName = parameterName;
        }

        internal string ParameterName { get; private set; }

        public object Value { get; set; }

        /// <summary>
        /// Direction is stored but never read, so an Output or ReturnValue parameter gets no value
        /// back after the command runs. The real SqlClient writes such values into Value.
        /// </summary>
        public ParameterDirection Direction { get; set; }
    }

    public sealed class SqlDataReader : IDisposable
    {
        private readonly SqliteDataReader _reader;

        internal SqlDataReader(SqliteDataReader reader)
        {
            _reader = reader;
        }

        public object this[int i]
        {
            get
            {
                var value = _reader.GetValue(i);
                if (value is long && string.Equals(_reader.GetDataTypeName(i), "INT", StringComparison.OrdinalIgnoreCase))
                {
                    return Convert.ToInt32(value);
                }
                return value;
            }
        }

        public bool Read()
        {
            return _reader.Read();
        }

        public long GetBytes(int i, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            if (_reader.IsDBNull(i))
            {
                throw new SqlNullValueException();
            }
            return _reader.GetBytes(i, dataOffset, buffer, bufferOffset, length);
        }

        public void Dispose()
        {
            _reader.Dispose();
        }
    }
}
