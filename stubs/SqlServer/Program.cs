// A plain stand-in for SQL Server, for the tests and the example only: a TDS 7.4 listener on
// 127.0.0.1 that System.Data.SqlClient connects to with Encrypt=false. Each TDS connection opens
// one MariaDB connection (MySqlConnector) with the login's user, password and database, so
// MariaDB checks the login, and every request is handed on to MariaDB; the answers are written
// back as TDS. It covers what SqlClient sends when driven by the library's SqlBlock, nothing more.
// Settings: SQLSTUB_PORT (14330), DB_HOST (127.0.0.1), DB_PORT (3306).
using System.Buffers.Binary;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace SqlServerStub;

static class Program
{
    static void Main()
    {
        int port = int.Parse(Environment.GetEnvironmentVariable("SQLSTUB_PORT") ?? "14330");
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            client.NoDelay = true;
            new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
        }
    }
}

/// <summary>One TDS connection and the MariaDB connection behind it.</summary>
sealed class Session
{
    const int PacketSize = 4096;
    static readonly Regex ExecRx = new(@"^\s*exec(?:ute)?\s+([\w.\[\]]+)\s*(.*?)\s*;?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);
    static readonly Regex FmtOnlyRx = new(@"^\s*(?:SET\s+FMTONLY\s+OFF\s*;\s*)?SET\s+FMTONLY\s+ON\s*;(.*?)\s*;?\s*SET\s+FMTONLY\s+OFF\s*;?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    readonly TcpClient client;
    readonly NetworkStream stream;
    MySqlConnection db;
    long tranId;
    bool inTran;
    byte packetId;

    public Session(TcpClient c) { client = c; stream = c.GetStream(); }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, status, payload) = ReadMessage();
                if (payload == null) break;
                var w = new TokenWriter();
                // A reset-connection flag here only rolls back an open transaction before it is
                // acknowledged; SQL Server also resets the rest of the session's state, such as
                // temporary tables and SET options.
                if ((status & 0x18) != 0) Reset(w);
                bool keep = true;
                switch (type)
                {
                    case 0x12: Prelogin(w); break;
                    case 0x10: keep = Login(new TdsReader(payload), w); break;
                    case 0x01: Batch(payload, w); break;
                    case 0x03: Rpc(payload, w); break;
                    case 0x0E: TransactionRequest(payload, w); break;
                    // An attention is acknowledged at once without cancelling anything, since each
                    // connection handles one request at a time, whereas SQL Server stops the
                    // request that is running.
                    case 0x06: w.Done(TokenWriter.TokDone, TokenWriter.DoneAttn, 0, 0); break;
                    default:
                        w.Message(true, 50000, 16, $"request type {type} is not supported by the stand-in");
                        w.Done(TokenWriter.TokDone, TokenWriter.DoneError, 0, 0);
                        break;
                }
                Send(w.ToArray());
                if (!keep) break;
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
        finally
        {
            db?.Dispose();
            client.Dispose();
        }
    }

    // ---- packets ----

    (byte, byte, byte[]) ReadMessage()
    {
        var ms = new MemoryStream();
        byte type = 0, status = 0, first = 0xFF;
        var header = new byte[8];
        do
        {
            if (!Fill(header)) return (0, 0, null);
            type = header[0];
            status = header[1];
            if (first == 0xFF) first = status;
            int len = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8;
            var body = new byte[len];
            if (!Fill(body)) return (0, 0, null);
            ms.Write(body);
        } while ((status & 0x01) == 0);
        return (type, first, ms.ToArray());
    }

    bool Fill(byte[] buf)
    {
        int got = 0;
        while (got < buf.Length)
        {
            int n = stream.Read(buf, got, buf.Length - got);
            if (n == 0) return false;
            got += n;
        }
        return true;
    }

    void Send(byte[] data)
    {
        int pos = 0;
        do
        {
            int n = Math.Min(PacketSize - 8, data.Length - pos);
            var pkt = new byte[n + 8];
            pkt[0] = 0x04; // tabular result
            pkt[1] = (byte)(pos + n >= data.Length ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(2), (ushort)(n + 8));
            pkt[6] = ++packetId;
            Array.Copy(data, pos, pkt, 8, n);
            stream.Write(pkt);
            pos += n;
        } while (pos < data.Length);
    }

    // ---- login ----

    static void Prelogin(TokenWriter w)
    {
        // Options: version, encryption (not supported), instance, thread id, MARS (off).
        (byte Token, byte[] Data)[] opts =
        {
            (0, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }),
            (3, new byte[4]), (4, new byte[] { 0 })
        };
        int offset = opts.Length * 5 + 1;
        foreach (var (token, data) in opts)
        {
            w.B(token); w.B((byte)(offset >> 8)); w.B((byte)offset); w.B(0); w.B((byte)data.Length);
            offset += data.Length;
        }
        w.B(0xFF);
        foreach (var (_, data) in opts) w.Raw(data);
    }

    bool Login(TdsReader r, TokenWriter w)
    {
        string Field(int at, bool password = false)
        {
            r.Pos = at;
            int off = r.UShort(), len = r.UShort();
            r.Pos = off;
            if (!password) return r.Chars(len);
            byte[] b = r.Bytes(2 * len);
            // LOGIN7 password encoding: each byte had its nibbles swapped and was XORed with 0xA5.
            for (int i = 0; i < b.Length; i++) { int x = b[i] ^ 0xA5; b[i] = (byte)((x << 4 | x >> 4) & 0xFF); }
            return Encoding.Unicode.GetString(b);
        }
        string user = Field(40), password = Field(44, true), database = Field(68);
        // An empty database in the login falls back to a database named dbo, where SQL Server uses
        // the login's default database.
        if (database.Length == 0) database = "dbo";
        var csb = new MySqlConnectionStringBuilder
        {
            Server = Environment.GetEnvironmentVariable("DB_HOST") ?? "127.0.0.1",
            Port = uint.Parse(Environment.GetEnvironmentVariable("DB_PORT") ?? "3306"),
            UserID = user, Password = password, Database = database,
            AllowUserVariables = true, Pooling = false, GuidFormat = MySqlGuidFormat.None,
            IgnoreCommandTransaction = true, DefaultCommandTimeout = 0, ConvertZeroDateTime = true
        };
        try
        {
            db = new MySqlConnection(csb.ConnectionString);
            db.Open();
        }
        catch (MySqlException e)
        {
            // A refused login is reported with MariaDB's error number and text, not with SQL
            // Server's login-failure error 18456.
            w.Message(true, e.Number, 14, e.Message);
            w.Done(TokenWriter.TokDone, TokenWriter.DoneError, 0, 0);
            return false;
        }
        w.EnvChange(1, database, "master");
        w.EnvChangeBytes(7, Tds.DefaultCollation, Array.Empty<byte>());
        w.LoginAck("SQL Server stand-in");
        w.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
        w.Done(TokenWriter.TokDone, 0, 0, 0);
        return true;
    }

    void Reset(TokenWriter w)
    {
        if (inTran) Run("ROLLBACK");
        inTran = false;
        w.EnvChangeBytes(18, Array.Empty<byte>(), Array.Empty<byte>());
    }

    // ---- requests ----

    void Batch(byte[] payload, TokenWriter w)
    {
        var r = new TdsReader(payload);
        r.SkipAllHeaders();
        string sql = r.Chars((payload.Length - r.Pos) / 2);
        Execute(sql, null, w, TokenWriter.TokDone, CommandType.Text);
        w.Done(TokenWriter.TokDone, 0, 0, 0);
    }

    void TransactionRequest(byte[] payload, TokenWriter w)
    {
        var r = new TdsReader(payload);
        r.SkipAllHeaders();
        int request = r.UShort();
        byte[] descriptor = BitConverter.GetBytes(tranId);
        try
        {
            switch (request)
            {
                case 5: // begin, with the isolation level
                    // An isolation value of 0 or 5 leaves MariaDB's level unchanged, while SQL
                    // Server switches to snapshot isolation for 5.
                    string level = r.Byte() switch
                    {
                        1 => "READ UNCOMMITTED", 2 => "READ COMMITTED", 3 => "REPEATABLE READ", 4 => "SERIALIZABLE", _ => null
                    };
                    if (level != null) Run("SET TRANSACTION ISOLATION LEVEL " + level);
                    Run("START TRANSACTION");
                    inTran = true;
                    w.EnvChangeBytes(8, BitConverter.GetBytes(++tranId), Array.Empty<byte>());
                    break;
                case 7: // commit
                    Run("COMMIT");
                    inTran = false;
                    w.EnvChangeBytes(9, Array.Empty<byte>(), descriptor);
                    break;
                case 8: // rollback
                    Run("ROLLBACK");
                    inTran = false;
                    w.EnvChangeBytes(10, Array.Empty<byte>(), descriptor);
                    break;
                default:
                    // Save points and the distributed-transaction requests, which SQL Server
                    // accepts, end here in an error.
                    throw new NotSupportedException($"transaction request {request} is not supported by the stand-in");
            }
            w.Done(TokenWriter.TokDone, 0, 0, 0);
        }
        catch (Exception e) when (e is MySqlException || e is NotSupportedException)
        {
            w.Message(true, (e as MySqlException)?.Number ?? 50000, 16, e.Message);
            w.Done(TokenWriter.TokDone, TokenWriter.DoneError, 0, 0);
        }
    }

    void Run(string sql)
    {
        using var cmd = new MySqlCommand(sql, db);
        cmd.ExecuteNonQuery();
    }

    sealed class RpcParam
    {
        public string Name;
        public bool Output;
        public TypeInfo Type;
        public object Value;
        public MySqlParameter Bound;
    }

    void Rpc(byte[] payload, TokenWriter w)
    {
        var r = new TdsReader(payload);
        r.SkipAllHeaders();
        int nameLen = r.UShort();
        // An RPC by procedure ID is accepted only for sp_executesql (10); SQL Server also serves
        // sp_prepare, sp_execute and the other system procedures by ID.
        string proc = nameLen == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : null) : r.Chars(nameLen);
        r.UShort(); // option flags
        var args = new List<RpcParam>();
        try
        {
            while (r.More && r.Peek() != 0xFF && r.Peek() != 0xFE && r.Peek() != 0x80)
            {
                var p = new RpcParam { Name = r.BVarChar(), Output = (r.Byte() & 0x01) != 0 };
                p.Type = Tds.ReadTypeInfo(r);
                p.Value = Tds.ReadValue(r, p.Type);
                args.Add(p);
            }
            if (proc == null) throw new NotSupportedException("only sp_executesql and named procedures are supported by the stand-in");
        }
        catch (NotSupportedException e)
        {
            w.Message(true, 50000, 16, e.Message);
            w.Done(TokenWriter.TokDone, TokenWriter.DoneError, 0, 0);
            return;
        }

        string text;
        List<RpcParam> bound;
        CommandType kind;
        if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            text = Convert.ToString(args[0].Value);
            bound = args.Skip(2).ToList();
            kind = CommandType.Text;
        }
        else
        {
            int semi = proc.IndexOf(';');
            text = semi < 0 ? proc : proc[..semi];
            bound = args;
            kind = CommandType.StoredProcedure;
        }
        foreach (var p in bound)
        {
            string name = kind == CommandType.StoredProcedure ? p.Name.TrimStart('@') : p.Name;
            p.Bound = new MySqlParameter(name, p.Value)
            {
                Direction = p.Output ? ParameterDirection.InputOutput : ParameterDirection.Input
            };
        }
        bool ok = Execute(text, bound.Select(p => p.Bound).ToList(), w, TokenWriter.TokDoneInProc, kind);
        if (ok)
        {
            foreach (var p in bound.Where(p => p.Output))
            {
                w.B(0xAC); w.U16(args.IndexOf(p)); w.BVarChar(p.Name); w.B(0x01); w.I32(0); w.U16(0x0001);
                w.TypeInfo(p.Type);
                w.Value(p.Type, p.Bound.Value);
            }
        }
        // The return status is always 0 whatever the procedure did, where SQL Server sends the
        // procedure's RETURN value.
        w.B(0x79); w.I32(0); // return status
        w.Done(TokenWriter.TokDoneProc, ok ? (ushort)0 : TokenWriter.DoneError, 0, 0);
    }

    /// <summary>
    /// Runs SQL (or a procedure) on MariaDB and writes its result sets and the affected count;
    /// MariaDB's errors become ERROR tokens, its warnings INFO tokens. Returns false on an error.
    /// </summary>
    bool Execute(string sql, List<MySqlParameter> parms, TokenWriter w, byte doneToken, CommandType kind)
    {
        bool schemaOnly = false;
        var m = FmtOnlyRx.Match(sql);
        if (m.Success) { schemaOnly = true; sql = m.Groups[1].Value; }
        bool ok = true;
        long affected = -1, rows = -1;
        try
        {
            if (kind == CommandType.Text) sql = RewriteExec(sql);
            using var cmd = new MySqlCommand(sql, db) { CommandType = kind };
            if (parms != null) cmd.Parameters.AddRange(parms.ToArray());
            using (var rdr = cmd.ExecuteReader())
            {
                do
                {
                    if (rdr.FieldCount == 0) continue;
                    // A result set's DONE waits for the next one, so the last one's comes after the warnings.
                    if (rows >= 0) w.Done(doneToken, (ushort)(TokenWriter.DoneMore | TokenWriter.DoneCount), 0xC1, rows);
                    var cols = rdr.GetColumnSchema().Select(c => (c.ColumnName, ColumnType(c))).ToList();
                    w.ColMetadata(cols);
                    rows = 0;
                    while (!schemaOnly && rdr.Read())
                    {
                        w.B(0xD1);
                        for (int i = 0; i < cols.Count; i++)
                            w.Value(cols[i].Item2, rdr.IsDBNull(i) ? null : rdr.GetValue(i));
                        rows++;
                    }
                } while (rdr.NextResult());
                affected = rdr.RecordsAffected;
            }
        }
        catch (Exception e) when (e is MySqlException || e is NotSupportedException || e is InvalidCastException ||
                                  e is FormatException || e is OverflowException)
        {
            w.Message(true, (e as MySqlException)?.Number ?? 50000, 16, e.Message);
            ok = false;
        }
        Warnings(ok ? w : null);
        if (rows >= 0) w.Done(doneToken, (ushort)(TokenWriter.DoneMore | TokenWriter.DoneCount), 0xC1, rows);
        ushort status = (ushort)(TokenWriter.DoneMore | (ok ? 0 : TokenWriter.DoneError) | (affected >= 0 ? TokenWriter.DoneCount : 0));
        w.Done(doneToken, status, 0xC3, Math.Max(affected, 0));
        return ok;
    }

    /// <summary>
    /// MariaDB's warnings for the last statement, as INFO tokens (none when w is null). MariaDB
    /// keeps a list until a later statement uses a table or warns itself, so a list that held
    /// anything is emptied by a statement that names a table: the next one reports only its own.
    /// </summary>
    void Warnings(TokenWriter w)
    {
        bool any = false;
        using (var cmd = new MySqlCommand("SHOW WARNINGS", db))
        using (var rdr = cmd.ExecuteReader())
            while (rdr.Read())
            {
                any = true;
                if (w != null && rdr.GetString(0) == "Warning") w.Message(false, rdr.GetInt32(1), 0, rdr.GetString(2));
            }
        if (any) Run("DO (SELECT 1 FROM information_schema.ENGINES LIMIT 0)");
    }

    /// <summary>`exec[ute] NAME args` becomes `CALL NAME(args)`, the missing trailing arguments NULL.</summary>
    string RewriteExec(string sql)
    {
        var m = ExecRx.Match(sql);
        if (!m.Success) return sql;
        string name = m.Groups[1].Value;
        var args = SplitArgs(m.Groups[2].Value);
        using (var cmd = new MySqlCommand(
            "SELECT COUNT(*) FROM information_schema.PARAMETERS WHERE SPECIFIC_SCHEMA = DATABASE() " +
            "AND SPECIFIC_NAME = @name AND ROUTINE_TYPE = 'PROCEDURE' AND ORDINAL_POSITION > 0", db))
        {
            cmd.Parameters.AddWithValue("@name", name[(name.LastIndexOf('.') + 1)..]);
            long declared = Convert.ToInt64(cmd.ExecuteScalar());
            while (args.Count < declared) args.Add("NULL");
        }
        return $"CALL {name}({string.Join(", ", args)})";
    }

    static List<string> SplitArgs(string s)
    {
        var list = new List<string>();
        var cur = new StringBuilder();
        bool quoted = false;
        foreach (char c in s)
        {
            if (c == '\'') quoted = !quoted;
            if (c == ',' && !quoted) { list.Add(cur.ToString().Trim()); cur.Clear(); }
            else cur.Append(c);
        }
        if (cur.ToString().Trim().Length > 0) list.Add(cur.ToString().Trim());
        return list;
    }

    /// <summary>The TDS type that a MariaDB column is sent as.</summary>
    static TypeInfo ColumnType(System.Data.Common.DbColumn c)
    {
        Type t = c.DataType;
        int size = c.ColumnSize ?? int.MaxValue;
        if (t == typeof(bool) || (c is MySqlDbColumn m && m.ProviderType == MySqlDbType.Bit && size == 1))
            return new TypeInfo { Type = Tds.BitN, MaxLen = 1 };
        if (t == typeof(byte)) return new TypeInfo { Type = Tds.IntN, MaxLen = 1 };
        if (t == typeof(sbyte) || t == typeof(short)) return new TypeInfo { Type = Tds.IntN, MaxLen = 2 };
        if (t == typeof(ushort) || t == typeof(int)) return new TypeInfo { Type = Tds.IntN, MaxLen = 4 };
        if (t == typeof(uint) || t == typeof(long)) return new TypeInfo { Type = Tds.IntN, MaxLen = 8 };
        if (t == typeof(float)) return new TypeInfo { Type = Tds.FltN, MaxLen = 4 };
        if (t == typeof(double)) return new TypeInfo { Type = Tds.FltN, MaxLen = 8 };
        if (t == typeof(decimal) || t == typeof(ulong))
        {
            int prec = Math.Clamp(c.NumericPrecision ?? 38, 1, 38), scale = Math.Min(c.NumericScale ?? 0, prec);
            if (t == typeof(ulong)) (prec, scale) = (20, 0);
            int len = prec <= 9 ? 5 : prec <= 19 ? 9 : prec <= 28 ? 13 : 17;
            return new TypeInfo { Type = Tds.DecimalN, MaxLen = len, Prec = (byte)prec, Scale = (byte)scale };
        }
        // MariaDB TIME columns go out as datetime on 1 January 1900, not as the TDS time type.
        if (t == typeof(DateTime) || t == typeof(TimeSpan))
            return new TypeInfo { Type = Tds.DateTimN, MaxLen = 8 };
        if (t == typeof(byte[]))
            return new TypeInfo { Type = Tds.BigVarBinary, MaxLen = size > 0 && size <= 8000 ? size : 0xFFFF };
        // Any other column type is sent as nvarchar text, where SQL Server would send the column's
        // own type.
        return new TypeInfo { Type = Tds.NVarChar, MaxLen = size > 0 && size <= 4000 ? 2 * size : 0xFFFF };
    }
}
