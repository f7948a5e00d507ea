// A small working replacement for System.Data.OleDb, with only the members that the library's
// OleDbBlock and DbBlock call. System.Data.OleDb runs on Windows only; this one hands the work on
// to MariaDB through MySqlConnector. The connection string is OLE DB's (Provider, Data Source
// "host[,port]", User ID, Password, Initial Catalog); Provider and DataSource report what it names.
using System.Collections.Generic;
using System.Data.Common;
using MySqlConnector;

namespace System.Data.OleDb
{
    public delegate void OleDbInfoMessageEventHandler(object sender, OleDbInfoMessageEventArgs e);

    public sealed class OleDbConnection : DbConnection, ICloneable
    {
        string connectionString = "";
        internal MySqlConnection Inner;
        internal OleDbTransaction Current;

        public event OleDbInfoMessageEventHandler InfoMessage;

        public OleDbConnection() { }
        public OleDbConnection(string connectionString) { ConnectionString = connectionString; }

        /// <summary>
        /// The string as given; once the connection has been opened, without the password unless
        /// Persist Security Info is true, as OLE DB's own. Clone keeps the whole login.
        /// </summary>
        public override string ConnectionString
        {
            get
            {
                if (Inner == null || string.Equals(Keyword("Persist Security Info"), "true", StringComparison.OrdinalIgnoreCase))
                    return connectionString;
                var b = new DbConnectionStringBuilder { ConnectionString = connectionString };
                b.Remove("Password");
                return b.ConnectionString;
            }
            set => connectionString = value ?? "";
        }

        object ICloneable.Clone() => new OleDbConnection(connectionString);

        string Keyword(string name)
        {
            var b = new DbConnectionStringBuilder { ConnectionString = connectionString };
            return b.TryGetValue(name, out object v) ? Convert.ToString(v) : "";
        }

        public string Provider => Keyword("Provider");
        public override string DataSource => Keyword("Data Source");
        /// <summary>
        /// This always reports Initial Catalog from the string, so it does not follow
        /// ChangeDatabase, unlike System.Data.OleDb, which reports the current database.
        /// </summary>
        public override string Database => Keyword("Initial Catalog");
        /// <summary>
        /// Before the first Open this gives null, whereas System.Data.OleDb's ServerVersion throws
        /// InvalidOperationException on a closed connection.
        /// </summary>
        public override string ServerVersion => Inner?.ServerVersion;
        public override ConnectionState State => Inner?.State ?? ConnectionState.Closed;

        public override void Open()
        {
            string[] source = DataSource.Split(',');
            // Provider is never read here: every connection goes to MariaDB whatever provider the
            // string names, while System.Data.OleDb loads the provider it names.
            var csb = new MySqlConnectionStringBuilder
            {
                Server = source[0].Length > 0 ? source[0] : "127.0.0.1",
                UserID = Keyword("User ID"), Password = Keyword("Password"), Database = Database,
                AllowUserVariables = true, GuidFormat = MySqlGuidFormat.None, IgnoreCommandTransaction = true,
                ConvertZeroDateTime = true
            };
            if (source.Length > 1) csb.Port = uint.Parse(source[1].Trim());
            Inner = new MySqlConnection(csb.ConnectionString);
            Translate(() => { Inner.Open(); return 0; });
        }

        public override void Close()
        {
            Inner?.Close();
            Current = null;
        }

        public override void ChangeDatabase(string databaseName) => Translate(() => { Inner.ChangeDatabase(databaseName); return 0; });

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            var level = isolationLevel == IsolationLevel.Unspecified ? IsolationLevel.ReadCommitted : isolationLevel;
            Current = new OleDbTransaction(this, Translate(() => Inner.BeginTransaction(level)), isolationLevel);
            return Current;
        }

        public new OleDbCommand CreateCommand() => new OleDbCommand(null, this);
        protected override DbCommand CreateDbCommand() => CreateCommand();

        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions) => OleDbSchema.Get(this, schema, restrictions);

        /// <summary>Runs a MariaDB call, turning its errors into OleDbException.</summary>
        internal static T Translate<T>(Func<T> call)
        {
            try { return call(); }
            catch (MySqlException e)
            {
                throw new OleDbException(e.Message, new OleDbError(e.Message, e.Number, "MariaDB", e.SqlState));
            }
        }

        /// <summary>
        /// MariaDB's warnings for the last statement, raised as InfoMessage. MariaDB keeps a list
        /// until a later statement uses a table or warns itself, so a list that held anything is
        /// emptied by a statement that names a table: the next one reports only its own.
        /// </summary>
        internal void RaiseWarnings()
        {
            var errors = new List<OleDbError>();
            bool any = false;
            using (var cmd = new MySqlCommand("SHOW WARNINGS", Inner))
            using (var rdr = cmd.ExecuteReader())
                while (rdr.Read())
                {
                    any = true;
                    if (rdr.GetString(0) == "Warning") errors.Add(new OleDbError(rdr.GetString(2), rdr.GetInt32(1), "MariaDB", "01000"));
                }
            if (any)
                using (var clear = new MySqlCommand("DO (SELECT 1 FROM information_schema.ENGINES LIMIT 0)", Inner))
                    clear.ExecuteNonQuery();
            if (errors.Count > 0) InfoMessage?.Invoke(this, new OleDbInfoMessageEventArgs(new OleDbErrorCollection(errors)));
        }
    }

    public sealed class OleDbTransaction : DbTransaction
    {
        readonly OleDbConnection connection;
        readonly IsolationLevel level;
        internal readonly MySqlTransaction Inner;

        internal OleDbTransaction(OleDbConnection c, MySqlTransaction t, IsolationLevel l) { connection = c; Inner = t; level = l; }

        public new OleDbConnection Connection => connection;
        protected override DbConnection DbConnection => connection;
        public override IsolationLevel IsolationLevel => level;

        public override void Commit() { OleDbConnection.Translate(() => { Inner.Commit(); return 0; }); connection.Current = null; }
        public override void Rollback() { OleDbConnection.Translate(() => { Inner.Rollback(); return 0; }); connection.Current = null; }
    }

    public sealed class OleDbError
    {
        internal OleDbError(string message, int nativeError, string source, string sqlState)
        {
            Message = message; NativeError = nativeError; Source = source; SQLState = sqlState;
        }
        public string Message { get; }
        public int NativeError { get; }
        public string Source { get; }
        public string SQLState { get; }
        public override string ToString() => Message;
    }

    public sealed class OleDbErrorCollection
    {
        readonly List<OleDbError> errors;
        internal OleDbErrorCollection(List<OleDbError> e) { errors = e; }
        public int Count => errors.Count;
        public OleDbError this[int index] => errors[index];
    }

    /// <summary>
    /// Each exception here carries exactly one OleDbError and the same ErrorCode, whatever MariaDB
    /// reported, while System.Data.OleDb takes both the errors and the code from the provider.
    /// </summary>
    public sealed class OleDbException : DbException
    {
        // DB_E_ERRORSINCOMMAND
        internal OleDbException(string message, OleDbError error) : base(message, unchecked((int)0x80040E14))
        {
            Errors = new OleDbErrorCollection(new List<OleDbError> { error });
        }
        public OleDbErrorCollection Errors { get; }
    }

    public sealed class OleDbInfoMessageEventArgs : EventArgs
    {
        internal OleDbInfoMessageEventArgs(OleDbErrorCollection errors) { Errors = errors; }
        public OleDbErrorCollection Errors { get; }
        public string Message
        {
            get
            {
                var parts = new List<string>();
                for (int i = 0; i < Errors.Count; i++) parts.Add(Errors[i].Message);
                return string.Join("\r\n", parts);
            }
        }
    }

    /// <summary>OLE DB's type codes (DBTYPE_*).</summary>
    public enum OleDbType
    {
        /// <summary>
        /// Only part of System.Data.OleDb's OleDbType appears here; members such as Empty, BSTR,
        /// Error, Filetime, IDispatch and IUnknown are missing.
        /// </summary>
        SmallInt = 2, Integer = 3, Single = 4, Double = 5, Currency = 6, Date = 7, Boolean = 11, Variant = 12,
        Decimal = 14, TinyInt = 16, UnsignedTinyInt = 17, UnsignedSmallInt = 18, UnsignedInt = 19, BigInt = 20,
        UnsignedBigInt = 21, Guid = 72, Binary = 128, Char = 129, WChar = 130, Numeric = 131, DBDate = 133,
        DBTime = 134, DBTimeStamp = 135, VarNumeric = 139, VarChar = 200, LongVarChar = 201, VarWChar = 202,
        LongVarWChar = 203, VarBinary = 204, LongVarBinary = 205
    }
}
