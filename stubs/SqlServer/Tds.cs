// Part of the SQL Server stand-in (a plain stand-in for tests and the example, not a server):
// the TDS 7.4 wire formats it needs, written from the public MS-TDS documents.
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace SqlServerStub;

/// <summary>A TDS data type with its TYPE_INFO: fixed-length, byte-length, USHORT-length or PLP.</summary>
sealed class TypeInfo
{
    public byte Type;
    public int MaxLen;
    public byte Prec, Scale;
    public byte[] Collation;
    public bool Plp => MaxLen == 0xFFFF && (Type == Tds.NVarChar || Type == Tds.NChar || Type == Tds.BigVarChar ||
        Type == Tds.BigChar || Type == Tds.BigVarBinary || Type == Tds.BigBinary);

    public bool IsUnicode => Type == Tds.NVarChar || Type == Tds.NChar || Type == Tds.NText;
}

static class Tds
{
    public const byte IntN = 0x26, BitN = 0x68, FltN = 0x6D, DecimalN = 0x6A, NumericN = 0x6C, DateTimN = 0x6F,
        MoneyN = 0x6E, Guid = 0x24, NVarChar = 0xE7, NChar = 0xEF, BigVarChar = 0xA7, BigChar = 0xAF,
        BigVarBinary = 0xA5, BigBinary = 0xAD, Text = 0x23, NText = 0x63, Image = 0x22,
        Int1 = 0x30, Bit = 0x32, Int2 = 0x34, Int4 = 0x38, Int8 = 0x7F, Flt4 = 0x3B, Flt8 = 0x3E,
        DateTime = 0x3D, SmallDateTime = 0x3A, Money = 0x3C, Money4 = 0x7A, Null = 0x1F;

    // Latin1 General, case-insensitive: LCID 1033, sort id 52.
    public static readonly byte[] DefaultCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly System.DateTime Epoch = new(1900, 1, 1);

    public static int FixedLength(byte type) => type switch
    {
        Int1 or Bit => 1, Int2 => 2, Int4 or Flt4 or SmallDateTime or Money4 => 4,
        Int8 or Flt8 or DateTime or Money => 8, Null => 0, _ => -1
    };

    // ---- reading what the client sends ----

    public static TypeInfo ReadTypeInfo(TdsReader r)
    {
        var ti = new TypeInfo { Type = r.Byte() };
        int fixedLen = FixedLength(ti.Type);
        if (fixedLen >= 0) { ti.MaxLen = fixedLen; return ti; }
        switch (ti.Type)
        {
            case IntN: case BitN: case FltN: case DateTimN: case MoneyN: case Guid:
                ti.MaxLen = r.Byte(); break;
            case DecimalN: case NumericN:
                ti.MaxLen = r.Byte(); ti.Prec = r.Byte(); ti.Scale = r.Byte(); break;
            case NVarChar: case NChar: case BigVarChar: case BigChar:
                ti.MaxLen = r.UShort(); ti.Collation = r.Bytes(5); break;
            case BigVarBinary: case BigBinary:
                ti.MaxLen = r.UShort(); break;
            case Text: case NText:
                ti.MaxLen = r.Int(); ti.Collation = r.Bytes(5); break;
            case Image:
                ti.MaxLen = r.Int(); break;
            default:
                // Types outside this list, such as date, time, datetime2, datetimeoffset, xml and
                // table-valued parameters, are rejected here, though SQL Server accepts them.
                throw new NotSupportedException($"TDS type 0x{ti.Type:X2} is not supported by the stand-in");
        }
        return ti;
    }

    public static object ReadValue(TdsReader r, TypeInfo ti)
    {
        byte[] data;
        int fixedLen = FixedLength(ti.Type);
        if (ti.Plp) data = r.Plp();
        else if (fixedLen >= 0) data = r.Bytes(fixedLen);
        else if (ti.Type is Text or NText or Image)
        {
            int len = r.Int();
            data = len == -1 ? null : r.Bytes(len);
        }
        else if (ti.Type is NVarChar or NChar or BigVarChar or BigChar or BigVarBinary or BigBinary)
        {
            int len = r.UShort();
            data = len == 0xFFFF ? null : r.Bytes(len);
        }
        else
        {
            int len = r.Byte();
            data = len == 0 ? null : r.Bytes(len);
        }
        if (data == null || ti.Type == Null) return DBNull.Value;
        return Decode(ti, data);
    }

    static object Decode(TypeInfo ti, byte[] d)
    {
        switch (ti.Type)
        {
            case IntN: case Int1: case Int2: case Int4: case Int8:
                return d.Length switch
                {
                    1 => (object)(int)d[0], 2 => BinaryPrimitives.ReadInt16LittleEndian(d),
                    4 => BinaryPrimitives.ReadInt32LittleEndian(d), _ => BinaryPrimitives.ReadInt64LittleEndian(d)
                };
            case BitN: case Bit: return d[0] != 0;
            case FltN: case Flt4: case Flt8:
                return d.Length == 4 ? BinaryPrimitives.ReadSingleLittleEndian(d) : BinaryPrimitives.ReadDoubleLittleEndian(d);
            case DecimalN: case NumericN:
            {
                var mag = new BigInteger(d.AsSpan(1), isUnsigned: true);
                var digits = mag.ToString().PadLeft(ti.Scale + 1, '0');
                return decimal.Parse((d[0] == 1 ? "" : "-") + digits.Insert(digits.Length - ti.Scale, "."),
                    System.Globalization.CultureInfo.InvariantCulture);
            }
            case DateTimN: case DateTime: case SmallDateTime:
                if (d.Length == 4)
                    return Epoch.AddDays(BinaryPrimitives.ReadUInt16LittleEndian(d))
                        .AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(2)));
                return Epoch.AddDays(BinaryPrimitives.ReadInt32LittleEndian(d))
                    .AddMilliseconds(Math.Round(BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(4)) * 10 / 3.0));
            case MoneyN: case Money: case Money4:
                if (d.Length == 4) return BinaryPrimitives.ReadInt32LittleEndian(d) / 10000m;
                long units = ((long)BinaryPrimitives.ReadInt32LittleEndian(d) << 32) | BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(4));
                return units / 10000m;
            case Guid: return new System.Guid(d);
            case BigVarBinary: case BigBinary: case Image: return d;
            // Non-Unicode text is read as Latin-1 whatever collation came with it, while SQL
            // Server uses the collation's code page.
            default: return ti.IsUnicode ? Encoding.Unicode.GetString(d) : Encoding.Latin1.GetString(d);
        }
    }
}

/// <summary>Reads little-endian TDS fields from a message.</summary>
sealed class TdsReader
{
    readonly byte[] buf;
    public int Pos;
    public TdsReader(byte[] b, int pos = 0) { buf = b; Pos = pos; }
    public bool More => Pos < buf.Length;
    public byte Peek() => buf[Pos];
    public byte Byte() => buf[Pos++];
    public int UShort() { int v = BinaryPrimitives.ReadUInt16LittleEndian(buf.AsSpan(Pos)); Pos += 2; return v; }
    public int Int() { int v = BinaryPrimitives.ReadInt32LittleEndian(buf.AsSpan(Pos)); Pos += 4; return v; }
    public byte[] Bytes(int n) { var b = buf.AsSpan(Pos, n).ToArray(); Pos += n; return b; }
    public string Chars(int n) { var s = Encoding.Unicode.GetString(buf, Pos, 2 * n); Pos += 2 * n; return s; }
    public string BVarChar() => Chars(Byte());
    public string USVarChar() => Chars(UShort());

    /// <summary>Skips ALL_HEADERS (TDS 7.2 and later) at the start of a request.</summary>
    public void SkipAllHeaders() => Pos += BinaryPrimitives.ReadInt32LittleEndian(buf.AsSpan(Pos));

    public byte[] Plp()
    {
        ulong total = BinaryPrimitives.ReadUInt64LittleEndian(buf.AsSpan(Pos)); Pos += 8;
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (int len = Int(); len != 0; len = Int()) { ms.Write(buf, Pos, len); Pos += len; }
        return ms.ToArray();
    }
}

/// <summary>Builds a tabular response (tokens) for one request.</summary>
sealed class TokenWriter
{
    public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
    public const byte TokDone = 0xFD, TokDoneProc = 0xFE, TokDoneInProc = 0xFF;
    readonly MemoryStream ms = new();

    public byte[] ToArray() => ms.ToArray();
    public void B(byte b) => ms.WriteByte(b);
    public void U16(int v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)v); ms.Write(s); }
    public void I32(int v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(s, v); ms.Write(s); }
    public void I64(long v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(s, v); ms.Write(s); }
    public void Raw(byte[] b) => ms.Write(b);
    public void BVarChar(string s) { s ??= ""; if (s.Length > 255) s = s[..255]; B((byte)s.Length); Raw(Encoding.Unicode.GetBytes(s)); }
    public void USVarChar(string s) { s ??= ""; U16(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        B(0xE3); U16(3 + 2 * (newValue.Length + oldValue.Length)); B(type); BVarChar(newValue); BVarChar(oldValue);
    }

    public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue)
    {
        B(0xE3); U16(3 + newValue.Length + oldValue.Length); B(type);
        B((byte)newValue.Length); Raw(newValue); B((byte)oldValue.Length); Raw(oldValue);
    }

    public void LoginAck(string progName)
    {
        // LOGINACK always names the same TDS and program versions, whatever version the client's
        // LOGIN7 asked for.
        B(0xAD); U16(1 + 4 + 1 + 2 * progName.Length + 4);
        B(1); Raw(new byte[] { 0x74, 0x00, 0x00, 0x04 }); BVarChar(progName);
        Raw(new byte[] { 15, 0, 0x07, 0xD0 });
    }

    /// <summary>An ERROR (class 11 and up) or INFO token.</summary>
    public void Message(bool error, int number, byte cls, string text)
    {
        const string server = "stand-in";
        text ??= "";
        B(error ? (byte)0xAA : (byte)0xAB);
        U16(4 + 1 + 1 + 2 + 2 * text.Length + 1 + 2 * server.Length + 1 + 4);
        // State and line number are always 1, the server name is fixed and the procedure name
        // empty, where SQL Server fills in the real server, procedure and line.
        I32(number); B(1); B(cls); USVarChar(text); BVarChar(server); BVarChar(""); I32(1);
    }

    public void Done(byte token, ushort status, ushort curCmd, long count)
    {
        B(token); U16(status); U16(curCmd); I64(count);
    }

    public void ColMetadata(IList<(string Name, TypeInfo Type)> cols)
    {
        B(0x81); U16(cols.Count);
        foreach (var (name, ti) in cols)
        {
            // Every column is flagged nullable with user type 0, whatever MariaDB knows of it; SQL
            // Server sends each column's real nullability and other flags.
            I32(0); U16(0x0001); // user type; flags: nullable
            TypeInfo(ti);
            BVarChar(name);
        }
    }

    public void TypeInfo(TypeInfo ti)
    {
        B(ti.Type);
        if (Tds.FixedLength(ti.Type) >= 0) return;
        switch (ti.Type)
        {
            case Tds.DecimalN: case Tds.NumericN: B((byte)ti.MaxLen); B(ti.Prec); B(ti.Scale); break;
            case Tds.NVarChar: case Tds.NChar: case Tds.BigVarChar: case Tds.BigChar:
                U16(ti.MaxLen); Raw(ti.Collation ?? Tds.DefaultCollation); break;
            case Tds.BigVarBinary: case Tds.BigBinary: U16(ti.MaxLen); break;
            default: B((byte)ti.MaxLen); break;
        }
    }

    /// <summary>Writes a value in the form that TYPE_INFO ti announces.</summary>
    public void Value(TypeInfo ti, object v)
    {
        bool isNull = v == null || v is DBNull;
        if (ti.Plp)
        {
            if (isNull) { I64(-1); return; }
            byte[] d = Bytes(ti, v);
            I64(d.Length);
            if (d.Length > 0) { I32(d.Length); Raw(d); }
            I32(0);
            return;
        }
        switch (ti.Type)
        {
            case Tds.NVarChar: case Tds.NChar: case Tds.BigVarChar: case Tds.BigChar: case Tds.BigVarBinary: case Tds.BigBinary:
                if (isNull) { U16(0xFFFF); return; }
                byte[] d = Bytes(ti, v);
                U16(d.Length); Raw(d);
                return;
        }
        if (isNull) { B(0); return; }
        switch (ti.Type)
        {
            case Tds.IntN:
                B((byte)ti.MaxLen);
                if (ti.MaxLen == 1) B(Convert.ToByte(v));
                else if (ti.MaxLen == 2) U16(Convert.ToInt16(v));
                else if (ti.MaxLen == 4) I32(Convert.ToInt32(v));
                else I64(Convert.ToInt64(v));
                break;
            case Tds.BitN: B(1); B(Convert.ToBoolean(v) ? (byte)1 : (byte)0); break;
            case Tds.FltN:
                B((byte)ti.MaxLen);
                if (ti.MaxLen == 4) I32(BitConverter.SingleToInt32Bits(Convert.ToSingle(v)));
                else I64(BitConverter.DoubleToInt64Bits(Convert.ToDouble(v)));
                break;
            case Tds.DecimalN: case Tds.NumericN:
            {
                decimal dv = Math.Round(Convert.ToDecimal(v), Math.Min((int)ti.Scale, 28));
                var mag = BigInteger.Parse(Math.Abs(dv).ToString("F" + ti.Scale, System.Globalization.CultureInfo.InvariantCulture).Replace(".", ""));
                byte[] bytes = new byte[ti.MaxLen - 1];
                mag.TryWriteBytes(bytes, out _, isUnsigned: true);
                B((byte)ti.MaxLen); B(dv < 0 ? (byte)0 : (byte)1); Raw(bytes);
                break;
            }
            case Tds.DateTimN:
            {
                System.DateTime dt = v is TimeSpan ts ? new System.DateTime(1900, 1, 1).Add(ts) : Convert.ToDateTime(v);
                long ticks = (long)Math.Round((dt - dt.Date).TotalMilliseconds * 0.3);
                int days = (dt.Date - new System.DateTime(1900, 1, 1)).Days;
                if (ti.MaxLen == 4) { B(4); U16(days); U16((int)(dt - dt.Date).TotalMinutes); break; }
                if (ticks >= 300L * 86400) { days++; ticks -= 300L * 86400; }
                B(8); I32(days); I32((int)ticks);
                break;
            }
            case Tds.MoneyN:
            {
                long units = (long)Math.Round(Convert.ToDecimal(v) * 10000m);
                B((byte)ti.MaxLen);
                if (ti.MaxLen == 4) I32((int)units); else { I32((int)(units >> 32)); I32((int)units); }
                break;
            }
            case Tds.Guid: B(16); Raw(((System.Guid)v).ToByteArray()); break;
            default: throw new NotSupportedException($"TDS type 0x{ti.Type:X2} cannot be written by the stand-in");
        }
    }

    static byte[] Bytes(TypeInfo ti, object v)
    {
        if (ti.Type is Tds.BigVarBinary or Tds.BigBinary)
            return v as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
        string s = v is byte[] raw ? Encoding.UTF8.GetString(raw) : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        // Outgoing non-Unicode text is encoded as Latin-1 regardless of collation, and a non-byte
        // value for a binary column as UTF-8 text.
        return ti.IsUnicode ? Encoding.Unicode.GetBytes(s) : Encoding.Latin1.GetBytes(s);
    }
}
