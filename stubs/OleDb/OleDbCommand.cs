// Part of the System.Data.OleDb replacement (see OleDbConnection.cs): commands, parameters and
// the data reader. Text commands bind `?` parameters in order; stored procedures bind theirs by
// position, output values coming back through session variables once the call is done.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using MySqlConnector;

namespace System.Data.OleDb
{
    public sealed class OleDbCommand : DbCommand
    {
        OleDbConnection connection;
        readonly OleDbParameterCollection parameters = new();
        List<(OleDbParameter Parameter, string Variable)> outputs;

        public OleDbCommand() { }
        public OleDbCommand(string text, OleDbConnection c) { CommandText = text; connection = c; }
        public OleDbCommand(string text, OleDbConnection c, OleDbTransaction t) : this(text, c) { Transaction = t; }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        public new OleDbParameterCollection Parameters => parameters;
        public new OleDbTransaction Transaction { get; set; }
        public new OleDbConnection Connection { get => connection; set => connection = value; }
        protected override DbConnection DbConnection { get => connection; set => connection = (OleDbConnection)value; }
        protected override DbParameterCollection DbParameterCollection => parameters;
        protected override DbTransaction DbTransaction { get => Transaction; set => Transaction = (OleDbTransaction)value; }
        protected override DbParameter CreateDbParameter() => new OleDbParameter();

        /// <summary>
        /// Both bodies are empty here: nothing is prepared and a running statement is not
        /// cancelled, whereas System.Data.OleDb's OleDbCommand prepares the command on the provider
        /// and asks the provider to cancel it.
        /// </summary>
        public override void Prepare() { }
        public override void Cancel() { }

        internal string ProcedureName => CommandText.Split(';')[0].Trim();

        /// <summary>The MariaDB command for this one, with the output variables set up first.</summary>
        MySqlCommand Build()
        {
            var cmd = new MySqlCommand { Connection = connection.Inner, Transaction = Transaction?.Inner, CommandTimeout = CommandTimeout };
            outputs = null;
            if (CommandType != CommandType.StoredProcedure)
            {
                cmd.CommandText = CommandText;
                foreach (OleDbParameter p in parameters) cmd.Parameters.Add(new MySqlParameter { Value = p.Value ?? DBNull.Value });
                return cmd;
            }
            var args = new List<string>();
            outputs = new List<(OleDbParameter, string)>();
            foreach (OleDbParameter p in parameters)
            {
                // A ReturnValue parameter is only reset to DBNull here and never receives a value,
                // unlike System.Data.OleDb, where the provider fills it in after the call.
                if (p.Direction == ParameterDirection.ReturnValue) { p.Value = DBNull.Value; continue; }
                if (p.Direction == ParameterDirection.Input)
                {
                    args.Add("?");
                    cmd.Parameters.Add(new MySqlParameter { Value = p.Value ?? DBNull.Value });
                    continue;
                }
                string variable = "@oledb_out" + outputs.Count;
                using (var set = new MySqlCommand("SET " + variable + " = ?", connection.Inner, Transaction?.Inner))
                {
                    set.Parameters.Add(new MySqlParameter
                    {
                        Value = p.Direction == ParameterDirection.InputOutput ? p.Value ?? DBNull.Value : DBNull.Value
                    });
                    set.ExecuteNonQuery();
                }
                args.Add(variable);
                outputs.Add((p, variable));
            }
            cmd.CommandText = "CALL " + ProcedureName + "(" + string.Join(", ", args) + ")";
            return cmd;
        }

        /// <summary>After the call: the warnings, then the output values.</summary>
        internal void Finish()
        {
            connection.RaiseWarnings();
            if (outputs == null || outputs.Count == 0) return;
            using var cmd = new MySqlCommand("SELECT " + string.Join(", ", outputs.Select(o => o.Variable)), connection.Inner, Transaction?.Inner);
            using var rdr = cmd.ExecuteReader();
            rdr.Read();
            for (int i = 0; i < outputs.Count; i++) outputs[i].Parameter.Value = rdr.GetValue(i);
            outputs = null;
        }

        public override int ExecuteNonQuery() => OleDbConnection.Translate(() =>
        {
            using var cmd = Build();
            int n = cmd.ExecuteNonQuery();
            Finish();
            return n;
        });

        public override object ExecuteScalar()
        {
            using var rdr = ExecuteReader();
            object v = rdr.Read() ? rdr.GetValue(0) : null;
            rdr.Close();
            return v;
        }

        public new OleDbDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);
        public new OleDbDataReader ExecuteReader(CommandBehavior behavior) => (OleDbDataReader)ExecuteDbDataReader(behavior);

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => OleDbConnection.Translate(() =>
        {
            var cmd = Build();
            // Only the SingleResult flag reaches MariaDB. CloseConnection is dropped, so closing
            // this reader leaves the connection open, while System.Data.OleDb's reader closes the
            // connection.
            var inner = cmd.ExecuteReader(behavior & CommandBehavior.SingleResult);
            return new OleDbDataReader(this, cmd, inner, (behavior & CommandBehavior.SchemaOnly) != 0);
        });
    }

    public sealed class OleDbParameter : DbParameter
    {
        public OleDbParameter() { }
        public OleDbParameter(string name, OleDbType type) { ParameterName = name; OleDbType = type; }

        /// <summary>
        /// OleDbType and DbType are independent here, and ResetDbType does nothing. In
        /// System.Data.OleDb, setting either one sets the other, and ResetDbType infers the type
        /// again from Value.
        /// </summary>
        public OleDbType OleDbType { get; set; } = OleDbType.VarWChar;
        public override DbType DbType { get; set; } = DbType.String;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; } = true;
        public override string ParameterName { get; set; } = "";
        public override int Size { get; set; }
        public override string SourceColumn { get; set; } = "";
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }
        public override void ResetDbType() { }
    }

    public sealed class OleDbParameterCollection : DbParameterCollection
    {
        readonly List<OleDbParameter> items = new();

        public OleDbParameter Add(string name, OleDbType type)
        {
            var p = new OleDbParameter(name, type);
            items.Add(p);
            return p;
        }

        public new OleDbParameter this[int index] => items[index];
        public override int Count => items.Count;
        public override object SyncRoot => items;
        public override int Add(object value) { items.Add((OleDbParameter)value); return items.Count - 1; }
        public override void AddRange(Array values) { foreach (object v in values) Add(v); }
        public override void Clear() => items.Clear();
        public override bool Contains(object value) => items.Contains(value);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => items.GetEnumerator();
        protected override DbParameter GetParameter(int index) => items[index];
        /// <summary>
        /// A name that is not in the list gives List's ArgumentOutOfRangeException here, where
        /// System.Data.OleDb's collection throws IndexOutOfRangeException; RemoveAt(string) and
        /// SetParameter(string) behave the same way.
        /// </summary>
        protected override DbParameter GetParameter(string name) => items[IndexOf(name)];
        public override int IndexOf(object value) => items.IndexOf((OleDbParameter)value);
        public override int IndexOf(string name) => items.FindIndex(p => string.Equals(p.ParameterName, name, StringComparison.OrdinalIgnoreCase));
        public override void Insert(int index, object value) => items.Insert(index, (OleDbParameter)value);
        public override void Remove(object value) => items.Remove((OleDbParameter)value);
        public override void RemoveAt(int index) => items.RemoveAt(index);
        public override void RemoveAt(string name) => items.RemoveAt(IndexOf(name));
        protected override void SetParameter(int index, DbParameter value) => items[index] = (OleDbParameter)value;
        protected override void SetParameter(string name, DbParameter value) => items[IndexOf(name)] = (OleDbParameter)value;
    }

    public static class OleDbCommandBuilder
    {
        /// <summary>The procedure's declared parameters, in order, with names, directions and types.</summary>
        public static void DeriveParameters(OleDbCommand command)
        {
            // CommandType is not checked here, so the text before the first ';' of any command is
            // looked up as a procedure name; System.Data.OleDb throws InvalidOperationException
            // unless CommandType is StoredProcedure.
            command.Parameters.Clear();
            string[] name = command.ProcedureName.Split('.');
            const string sql = "SELECT PARAMETER_NAME, PARAMETER_MODE, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, " +
                "NUMERIC_SCALE FROM information_schema.PARAMETERS WHERE ROUTINE_TYPE = 'PROCEDURE' AND ORDINAL_POSITION > 0 " +
                "AND SPECIFIC_SCHEMA = COALESCE(@schema, DATABASE()) AND SPECIFIC_NAME = @name ORDER BY ORDINAL_POSITION";
            OleDbConnection.Translate(() =>
            {
                using var cmd = new MySqlCommand(sql, command.Connection.Inner, command.Transaction?.Inner);
                cmd.Parameters.AddWithValue("@schema", name.Length > 1 ? name[^2] : null);
                cmd.Parameters.AddWithValue("@name", name[^1]);
                using var rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    var p = new OleDbParameter("@" + rdr.GetString(0), OleDbSchema.TypeOf(rdr.GetString(2)))
                    {
                        Direction = rdr.GetString(1) switch
                        {
                            "IN" => ParameterDirection.Input, "INOUT" => ParameterDirection.InputOutput, _ => ParameterDirection.Output
                        },
                        Size = rdr.IsDBNull(3) ? 0 : (int)Math.Min(rdr.GetInt64(3), int.MaxValue),
                        Precision = rdr.IsDBNull(4) ? (byte)0 : (byte)rdr.GetInt64(4),
                        Scale = rdr.IsDBNull(5) ? (byte)0 : (byte)rdr.GetInt64(5)
                    };
                    command.Parameters.Add(p);
                }
                return 0;
            });
        }
    }

    public sealed class OleDbDataReader : DbDataReader
    {
        readonly OleDbCommand command;
        readonly MySqlCommand cmd;
        readonly MySqlDataReader inner;
        readonly bool schemaOnly;
        bool closed;

        internal OleDbDataReader(OleDbCommand command, MySqlCommand cmd, MySqlDataReader inner, bool schemaOnly)
        {
            this.command = command; this.cmd = cmd; this.inner = inner; this.schemaOnly = schemaOnly;
        }

        public override bool IsClosed => closed;
        public override void Close()
        {
            if (closed) return;
            closed = true;
            OleDbConnection.Translate(() =>
            {
                inner.Dispose();
                cmd.Dispose();
                command.Finish();
                return 0;
            });
        }

        public override bool Read() => !schemaOnly && OleDbConnection.Translate(() => inner.Read());
        public override bool NextResult() => !schemaOnly && OleDbConnection.Translate(() => inner.NextResult());

        /// <summary>OLE DB's layout: ColumnSize at 2 and ProviderType, an OleDbType code, at 6.</summary>
        public override DataTable GetSchemaTable()
        {
            if (inner.FieldCount == 0) return null;
            var t = new DataTable("SchemaTable");
            (string, Type)[] cols =
            {
                ("ColumnName", typeof(string)), ("ColumnOrdinal", typeof(int)), ("ColumnSize", typeof(int)),
                ("NumericPrecision", typeof(short)), ("NumericScale", typeof(short)), ("DataType", typeof(Type)),
                ("ProviderType", typeof(int)), ("IsLong", typeof(bool)), ("AllowDBNull", typeof(bool)),
                ("IsReadOnly", typeof(bool)), ("IsRowVersion", typeof(bool)), ("IsUnique", typeof(bool)),
                ("IsKey", typeof(bool)), ("IsAutoIncrement", typeof(bool)), ("BaseSchemaName", typeof(string)),
                ("BaseCatalogName", typeof(string)), ("BaseTableName", typeof(string)), ("BaseColumnName", typeof(string))
            };
            foreach (var (name, type) in cols) t.Columns.Add(name, type);
            foreach (var c in inner.GetColumnSchema())
            {
                int size = (int)Math.Min(c.ColumnSize ?? int.MaxValue, int.MaxValue);
                OleDbType type = OleDbSchema.TypeOf(c.DataType, size);
                bool isLong = type == OleDbType.LongVarBinary || type == OleDbType.LongVarWChar;
                t.Rows.Add(c.ColumnName, c.ColumnOrdinal ?? 0, isLong ? int.MaxValue : size,
                    (short)(c.NumericPrecision ?? 0), (short)(c.NumericScale ?? 0), c.DataType, (int)type, isLong,
                    c.AllowDBNull ?? true, c.IsReadOnly ?? false, false, c.IsUnique ?? false, c.IsKey ?? false,
                    c.IsAutoIncrement ?? false, c.BaseSchemaName, c.BaseCatalogName, c.BaseTableName, c.BaseColumnName);
            }
            return t;
        }

        public override int Depth => 0;
        public override int FieldCount => inner.FieldCount;
        public override bool HasRows => !schemaOnly && inner.HasRows;
        public override int RecordsAffected => inner.RecordsAffected;
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override bool GetBoolean(int i) => inner.GetBoolean(i);
        public override byte GetByte(int i) => inner.GetByte(i);
        public override long GetBytes(int i, long offset, byte[] buffer, int bufferOffset, int length) =>
            inner.GetBytes(i, offset, buffer, bufferOffset, length);
        public override char GetChar(int i) => inner.GetChar(i);
        public override long GetChars(int i, long offset, char[] buffer, int bufferOffset, int length)
        {
            // A null buffer gets no special handling here and throws once there are characters to
            // copy, so GetChars cannot ask for the field's length as in System.Data.OleDb, where a
            // null buffer returns the length in characters.
            string s = inner.GetString(i);
            int n = (int)Math.Max(0, Math.Min(length, s.Length - offset));
            if (n > 0) s.CopyTo((int)offset, buffer, bufferOffset, n);
            return n;
        }
        public override string GetDataTypeName(int i) => inner.GetDataTypeName(i);
        public override DateTime GetDateTime(int i) => inner.GetDateTime(i);
        public override decimal GetDecimal(int i) => inner.GetDecimal(i);
        public override double GetDouble(int i) => inner.GetDouble(i);
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);
        public override Type GetFieldType(int i) => inner.GetFieldType(i);
        public override float GetFloat(int i) => inner.GetFloat(i);
        public override Guid GetGuid(int i) => inner.GetGuid(i);
        public override short GetInt16(int i) => inner.GetInt16(i);
        public override int GetInt32(int i) => inner.GetInt32(i);
        public override long GetInt64(int i) => inner.GetInt64(i);
        public override string GetName(int i) => inner.GetName(i);
        public override int GetOrdinal(string name) => inner.GetOrdinal(name);
        public override string GetString(int i) => inner.GetString(i);
        public override object GetValue(int i) => inner.GetValue(i);
        public override int GetValues(object[] values) => inner.GetValues(values);
        public override bool IsDBNull(int i) => inner.IsDBNull(i);
    }
}
