// This program stands in for Microsoft SQL Server: it speaks the part of TDS 7.x that
// System.Data.SqlClient uses and hands the work to PostgreSQL.
// This file: TDS packets, tokens and the per-connection session loop.
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

enum ColKind { Int, BigInt, SmallInt, TinyInt, Bit, Decimal, Money, Float, Real, DateTime, Date, Time, NVarChar, VarBinary, Guid }

class ColInfo
{
    public string Name = "";
    public ColKind Kind;
    public int Scale;
    public bool Max;
}

class ResultSet
{
    public List<ColInfo> Cols = new();
    public List<object[]> Rows = new();
}

/// <summary>Builds a TDS token stream and sends it as packets.</summary>
class TdsWriter
{
    readonly MemoryStream ms = new();
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    public void B(byte b) => ms.WriteByte(b);
    public void Bytes(byte[] b) => ms.Write(b, 0, b.Length);
    public void U16(int v) { B((byte)v); B((byte)(v >> 8)); }
    public void I32(int v) => Bytes(BitConverter.GetBytes(v));
    public void U32(uint v) => Bytes(BitConverter.GetBytes(v));
    public void I64(long v) => Bytes(BitConverter.GetBytes(v));
    public void BVarChar(string s) { B((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public long Length => ms.Length;

    // token with a ushort length prefix
    void WithLen(byte token, Action<TdsWriter> body)
    {
        var inner = new TdsWriter();
        body(inner);
        var data = inner.ms.ToArray();
        B(token); U16(data.Length); Bytes(data);
    }

    public void LoginAck(string tdsVersionHex)
    {
        WithLen(0xAD, w =>
        {
            // The tdsVersionHex argument is ignored. The acknowledgement always claims TDS 7.4 and
            // server version 16.0.1000, whereas SQL Server answers with a version negotiated from
            // what the client asked for.
            w.B(1);
            w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.BVarChar("Microsoft SQL Server");
            w.Bytes(new byte[] { 16, 0, 0x03, 0xE8 });
        });
    }

    public void EnvString(byte type, string nv, string ov)
        => WithLen(0xE3, w => { w.B(type); w.BVarChar(nv); w.BVarChar(ov); });

    public void EnvBytes(byte type, byte[] nv, byte[] ov)
        => WithLen(0xE3, w => { w.B(type); w.B((byte)nv.Length); w.Bytes(nv); w.B((byte)ov.Length); w.Bytes(ov); });

    public void Message(bool error, int number, byte cls, string msg, int line = 1)
    {
        if (msg.Length > 4000) msg = msg.Substring(0, 4000);
        WithLen(error ? (byte)0xAA : (byte)0xAB, w =>
        {
            w.I32(number); w.B(1); w.B(cls);
            w.UsVarChar(msg);
            // The server name is always SQLEXPRESS and the procedure name is empty, while SQL
            // Server fills in its actual server name and, for an error raised inside a procedure,
            // that procedure's name.
            w.BVarChar("SQLEXPRESS");
            w.BVarChar("");
            w.I32(line);
        });
    }

    public const int DONE_MORE = 1, DONE_ERROR = 2, DONE_INXACT = 4, DONE_COUNT = 0x10, DONE_ATTN = 0x20;
    public void Done(byte token, int status, int curcmd, long count)
    {
        B(token); U16(status); U16(curcmd); I64(count);
    }

    public void ReturnStatus(int v) { B(0x79); I32(v); }

    public void ColMetadata(ResultSet rs)
    {
        B(0x81); U16(rs.Cols.Count);
        foreach (var c in rs.Cols)
        {
            // Every column goes out with user type 0 and the nullable flag set; SQL Server reports
            // each column's real nullability.
            U32(0); U16(0x0009);
            switch (c.Kind)
            {
                case ColKind.Int: B(0x26); B(4); break;
                case ColKind.BigInt: B(0x26); B(8); break;
                case ColKind.SmallInt: B(0x26); B(2); break;
                case ColKind.TinyInt: B(0x26); B(1); break;
                case ColKind.Bit: B(0x68); B(1); break;
                // Decimals always go out with precision 38 and a 17-byte maximum, whatever
                // precision the source value had, unlike SQL Server, which sends the declared
                // precision.
                case ColKind.Decimal: B(0x6A); B(17); B(38); B((byte)c.Scale); break;
                case ColKind.Money: B(0x6E); B(8); break;
                case ColKind.Float: B(0x6D); B(8); break;
                case ColKind.Real: B(0x6D); B(4); break;
                case ColKind.DateTime: B(0x6F); B(8); break;
                case ColKind.Date: B(0x28); break;
                case ColKind.Time: B(0x29); B(7); break;
                case ColKind.Guid: B(0x24); B(16); break;
                // Non-max text and binary columns always claim the 8000-byte maximum rather than
                // their declared length.
                case ColKind.NVarChar: B(0xE7); U16(c.Max ? 0xFFFF : 8000); Bytes(Collation); break;
                case ColKind.VarBinary: B(0xA5); U16(c.Max ? 0xFFFF : 8000); break;
            }
            BVarChar(c.Name.Length > 128 ? c.Name.Substring(0, 128) : c.Name);
        }
    }

    public void Row(ResultSet rs, object[] row)
    {
        B(0xD1);
        for (int i = 0; i < rs.Cols.Count; i++)
        {
            var c = rs.Cols[i];
            var v = row[i];
            bool isNull = v == null || v is DBNull;
            switch (c.Kind)
            {
                case ColKind.Int: if (isNull) B(0); else { B(4); I32(Convert.ToInt32(v)); } break;
                case ColKind.BigInt: if (isNull) B(0); else { B(8); I64(Convert.ToInt64(v)); } break;
                case ColKind.SmallInt: if (isNull) B(0); else { B(2); U16(Convert.ToInt16(v)); } break;
                case ColKind.TinyInt: if (isNull) B(0); else { B(1); B(Convert.ToByte(v)); } break;
                case ColKind.Bit: if (isNull) B(0); else { B(1); B(ToBit(v) ? (byte)1 : (byte)0); } break;
                case ColKind.Float: if (isNull) B(0); else { B(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(v))); } break;
                case ColKind.Real: if (isNull) B(0); else { B(4); Bytes(BitConverter.GetBytes(Convert.ToSingle(v))); } break;
                case ColKind.Money:
                    if (isNull) B(0);
                    else
                    {
                        long m = (long)Math.Round(Convert.ToDecimal(v) * 10000m);
                        B(8); I32((int)(m >> 32)); U32((uint)(m & 0xFFFFFFFF));
                    }
                    break;
                case ColKind.Decimal:
                    if (isNull) B(0);
                    else
                    {
                        decimal d = Convert.ToDecimal(v);
                        var bi = new BigInteger(Math.Abs(d));
                        // exact scaling: value * 10^scale
                        decimal scaled = Math.Round(Math.Abs(d), Math.Min(c.Scale, 28));
                        bi = DecimalToScaledInt(scaled, c.Scale);
                        B(17); B(d < 0 ? (byte)0 : (byte)1);
                        var bytes = bi.ToByteArray(isUnsigned: true, isBigEndian: false);
                        var buf = new byte[16];
                        Array.Copy(bytes, buf, Math.Min(16, bytes.Length));
                        Bytes(buf);
                    }
                    break;
                case ColKind.DateTime:
                    if (isNull) B(0);
                    else
                    {
                        var dt = ToDateTime(v);
                        var baseDate = new DateTime(1900, 1, 1);
                        int days = (int)(dt.Date - baseDate).TotalDays;
                        long ticks = (long)Math.Round((dt - dt.Date).Ticks * 300.0 / TimeSpan.TicksPerSecond);
                        if (ticks >= 300L * 86400) { days++; ticks = 0; }
                        B(8); I32(days); U32((uint)ticks);
                    }
                    break;
                case ColKind.Date:
                    if (isNull) B(0);
                    else
                    {
                        var dt = ToDateTime(v);
                        int days = (int)(dt.Date - DateTime.MinValue).TotalDays;
                        B(3); B((byte)days); B((byte)(days >> 8)); B((byte)(days >> 16));
                    }
                    break;
                case ColKind.Time:
                    if (isNull) B(0);
                    else
                    {
                        var ts = v is TimeSpan t ? t : v is TimeOnly to ? to.ToTimeSpan() : TimeSpan.Parse(v.ToString());
                        long units = ts.Ticks; // scale 7 = 100ns
                        B(5); for (int k = 0; k < 5; k++) B((byte)(units >> (8 * k)));
                    }
                    break;
                case ColKind.Guid:
                    if (isNull) B(0); else { B(16); Bytes(((Guid)v).ToByteArray()); }
                    break;
                case ColKind.NVarChar:
                    {
                        string s = isNull ? null : ToText(v);
                        if (c.Max) Plp(s == null ? null : Encoding.Unicode.GetBytes(s));
                        else if (s == null) U16(0xFFFF);
                        else { var b = Encoding.Unicode.GetBytes(s); U16(b.Length); Bytes(b); }
                    }
                    break;
                case ColKind.VarBinary:
                    {
                        byte[] b = isNull ? null : (byte[])v;
                        if (c.Max) Plp(b);
                        else if (b == null) U16(0xFFFF);
                        else { U16(b.Length); Bytes(b); }
                    }
                    break;
            }
        }
    }

    static BigInteger DecimalToScaledInt(decimal abs, int scale)
    {
        // abs has at most 28 fractional digits; multiply exactly using BigInteger
        int[] bits = decimal.GetBits(abs);
        var mant = new BigInteger((uint)bits[0]) | (new BigInteger((uint)bits[1]) << 32) | (new BigInteger((uint)bits[2]) << 64);
        int s = (bits[3] >> 16) & 0xFF;
        if (scale >= s) return mant * BigInteger.Pow(10, scale - s);
        var div = BigInteger.Pow(10, s - scale);
        var q = BigInteger.DivRem(mant, div, out var rem);
        if (rem * 2 >= div) q += 1;
        return q;
    }

    public static bool ToBit(object v) => v switch
    {
        bool b => b,
        string s => s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase),
        _ => Convert.ToDecimal(v) != 0
    };

    public static DateTime ToDateTime(object v) => v switch
    {
        DateTime d => d,
        DateOnly d => d.ToDateTime(TimeOnly.MinValue),
        DateTimeOffset o => o.DateTime,
        _ => DateTime.Parse(v.ToString(), System.Globalization.CultureInfo.InvariantCulture)
    };

    public static string ToText(object v) => v switch
    {
        string s => s,
        bool b => b ? "1" : "0",
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => v.ToString()
    };

    void Plp(byte[] b)
    {
        if (b == null) { I64(-1); return; }
        I64(b.Length);
        if (b.Length > 0) { U32((uint)b.Length); Bytes(b); }
        U32(0);
    }

    public void Send(Stream s, int packetSize, byte type = 0x04)
    {
        var data = ms.ToArray();
        ms.SetLength(0);
        int max = packetSize - 8;
        int off = 0; byte id = 1;
        do
        {
            int n = Math.Min(max, data.Length - off);
            bool last = off + n >= data.Length;
            var hdr = new byte[8];
            hdr[0] = type; hdr[1] = (byte)(last ? 1 : 0);
            int len = n + 8; hdr[2] = (byte)(len >> 8); hdr[3] = (byte)len;
            // Bytes 4 and 5, the SPID field, stay zero, whereas SQL Server puts the session's
            // process ID there.
            hdr[6] = id++; hdr[7] = 0;
            s.Write(hdr, 0, 8); s.Write(data, off, n);
            off += n;
        } while (off < data.Length);
        s.Flush();
    }
}

/// <summary>One client connection.</summary>
class Session
{
    readonly TcpClient client;
    readonly NetworkStream stream;
    readonly string pgBase;
    int packetSize = 4096;
    Engine engine;
    static int spidSeq = 51;
    readonly int spid = Interlocked.Increment(ref spidSeq);

    public Session(TcpClient c, string pgBase) { client = c; stream = c.GetStream(); this.pgBase = pgBase; }

    bool ReadExact(byte[] buf, int n)
    {
        int off = 0;
        while (off < n) { int r = stream.Read(buf, off, n - off); if (r <= 0) return false; off += r; }
        return true;
    }

    // reads one message (all packets until EOM); returns type, status of the first packet
    (byte type, byte status, byte[] data)? ReadMessage()
    {
        var hdr = new byte[8];
        var body = new MemoryStream();
        byte type = 0, status0 = 0; bool first = true;
        while (true)
        {
            if (!ReadExact(hdr, 8)) return null;
            int len = (hdr[2] << 8) | hdr[3];
            var buf = new byte[len - 8];
            if (!ReadExact(buf, buf.Length)) return null;
            if (first) { type = hdr[0]; status0 = hdr[1]; first = false; }
            body.Write(buf, 0, buf.Length);
            if ((hdr[1] & 1) != 0) break;
        }
        return (type, status0, body.ToArray());
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                var m = ReadMessage();
                if (m == null) break;
                var (type, status, data) = m.Value;
                switch (type)
                {
                    case 0x12: PreLogin(); break;
                    case 0x10: Login(data); break;
                    case 0x01: Batch(data, status); break;
                    case 0x03: Rpc(data, status); break;
                    case 0x0E: TransactionManager(data, status); break;
                    case 0x06:
                        {
                            var w = new TdsWriter();
                            // Messages are handled one at a time, so by the time an attention is
                            // read, the request before it has already been answered. Here it is
                            // only acknowledged; unlike SQL Server, nothing running is cancelled.
                            w.Done(0xFD, TdsWriter.DONE_ATTN, 0, 0);
                            w.Send(stream, packetSize);
                            break;
                        }
                    default:
                        // Any other message type ends the session, and the connection is closed.
                        Console.Error.WriteLine($"unsupported TDS packet type {type}");
                        return;
                }
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
        catch (Exception e) { Console.Error.WriteLine("session error: " + e); }
        finally
        {
            try { engine?.Dispose(); } catch { }
            try { client.Close(); } catch { }
        }
    }

    void PreLogin()
    {
        // options: VERSION(0) 6 bytes, ENCRYPTION(1) 1 byte, INSTOPT(2) 1 byte, THREADID(3) 4 bytes, MARS(4) 1 byte
        var opts = new (byte tok, byte[] data)[]
        {
            (0, new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }),
            (1, new byte[] { 2 }),
            (2, new byte[] { 0 }),
            (3, new byte[] { 0, 0, 0, 0 }),
            (4, new byte[] { 0 }),
        };
        var w = new TdsWriter();
        int off = opts.Length * 5 + 1;
        foreach (var (tok, d) in opts)
        {
            w.B(tok); w.B((byte)(off >> 8)); w.B((byte)off); w.B((byte)(d.Length >> 8)); w.B((byte)d.Length);
            off += d.Length;
        }
        w.B(0xFF);
        foreach (var (_, d) in opts) w.Bytes(d);
        w.Send(stream, packetSize);
    }

    static string Str(byte[] d, int offPos)
    {
        int ib = BitConverter.ToUInt16(d, offPos), cch = BitConverter.ToUInt16(d, offPos + 2);
        return cch == 0 ? "" : Encoding.Unicode.GetString(d, ib, cch * 2);
    }

    void Login(byte[] d)
    {
        uint tdsVersion = BitConverter.ToUInt32(d, 4);
        int requested = BitConverter.ToInt32(d, 8);
        // Only the user name and database are read. The password and the other login fields are
        // never checked, whereas SQL Server authenticates every login.
        string user = Str(d, 40);
        string db = Str(d, 68);
        if (string.IsNullOrEmpty(db)) db = "master";
        if (Program.Verbose) Console.WriteLine($"login: tds 0x{tdsVersion:X8} user {user} db {db} packet {requested}");
        var w = new TdsWriter();
        try
        {
            engine = new Engine(pgBase, db.ToLowerInvariant());
        }
        catch (Exception e)
        {
            w.Message(true, 4060, 11, $"Cannot open database \"{db}\" requested by the login. The login failed. ({e.Message})");
            w.Done(0xFD, TdsWriter.DONE_ERROR, 0, 0);
            w.Send(stream, packetSize);
            return;
        }
        if (requested >= 512 && requested <= 32767) packetSize = requested;
        w.EnvString(1, db, "master");
        w.Message(false, 5701, 0, $"Changed database context to '{db}'.");
        w.EnvBytes(7, TdsWriter.Collation, Array.Empty<byte>());
        w.EnvString(2, "us_english", "");
        w.LoginAck("74000004");
        w.EnvString(4, packetSize.ToString(), "4096");
        w.Done(0xFD, 0, 0, 0);
        w.Send(stream, packetSize);
    }

    static int SkipAllHeaders(byte[] d)
    {
        if (d.Length >= 4)
        {
            int total = BitConverter.ToInt32(d, 0);
            if (total >= 4 && total <= d.Length && total < 1024) return total;
        }
        return 0;
    }

    void Reset(byte status)
    {
        if ((status & 0x18) != 0) engine?.ResetConnection();
    }

    void Batch(byte[] d, byte status)
    {
        Reset(status);
        int off = SkipAllHeaders(d);
        string sql = Encoding.Unicode.GetString(d, off, d.Length - off);
        var w = new TdsWriter();
        engine.RunBatch(sql, null, new Sink(w, false));
        w.Send(stream, packetSize);
    }

    void Rpc(byte[] d, byte status)
    {
        Reset(status);
        var r = new TdsReader(d, SkipAllHeaders(d));
        var w = new TdsWriter();
        var sink = new Sink(w, true);
        int nameLen = r.U16();
        string proc; int procId = 0;
        // Only procedure ID 10 (sp_executesql) is recognised. Other well-known IDs, such as those
        // of sp_prepare or sp_execute, end in the "Could not find stored procedure" error, whereas
        // SQL Server runs them.
        if (nameLen == 0xFFFF) { procId = r.U16(); proc = procId == 10 ? "sp_executesql" : "proc#" + procId; }
        else proc = r.Str(nameLen);
        r.U16(); // option flags
        var pars = new List<(string name, TVal val)>();
        while (r.Pos < d.Length)
        {
            byte b = r.Peek();
            // Only the first RPC of a message is run; SQL Server executes each RPC of a batched
            // request.
            if (b == 0xFF || b == 0x80) break; // next RPC in batch: not used by this client
            string pname = r.Str(r.B());
            // The status byte is discarded, so output parameters never come back as RETURNVALUE
            // tokens, as they would from SQL Server.
            r.B(); // status
            pars.Add((pname, r.TypedValue()));
        }
        if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || proc.EndsWith(".sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            string sql = pars.Count > 0 ? pars[0].val.Value?.ToString() ?? "" : "";
            var vars = new Dictionary<string, TVal>(StringComparer.OrdinalIgnoreCase);
            for (int i = 2; i < pars.Count; i++)
            {
                string n = pars[i].name;
                if (!n.StartsWith("@")) n = "@" + n;
                vars[n] = pars[i].val;
            }
            engine.RunBatch(sql, vars, sink);
        }
        else
        {
            w.Message(true, 2812, 16, $"Could not find stored procedure '{proc}'.");
        }
        // The return status is always 0, not a value set by the executed code.
        w.ReturnStatus(0);
        w.Done(0xFE, sink.Errored ? TdsWriter.DONE_ERROR : 0, 0xE0, 0);
        w.Send(stream, packetSize);
    }

    void TransactionManager(byte[] d, byte status)
    {
        Reset(status);
        var r = new TdsReader(d, SkipAllHeaders(d));
        int req = r.U16();
        var w = new TdsWriter();
        try
        {
            switch (req)
            {
                case 5: // begin
                    {
                        byte iso = r.B();
                        long id = engine.Begin(iso);
                        w.EnvBytes(8, BitConverter.GetBytes(id), Array.Empty<byte>());
                        break;
                    }
                case 7: // commit
                case 8: // rollback
                    {
                        string name = r.Pos < d.Length ? r.Str(r.B()) : "";
                        byte flags = r.Pos < d.Length ? r.B() : (byte)0;
                        long id = engine.TxId;
                        if (req == 7) engine.Commit(); else engine.Rollback();
                        w.EnvBytes(req == 7 ? (byte)9 : (byte)10, Array.Empty<byte>(), BitConverter.GetBytes(id));
                        if ((flags & 1) != 0)
                        {
                            long nid = engine.Begin(0);
                            w.EnvBytes(8, BitConverter.GetBytes(nid), Array.Empty<byte>());
                        }
                        break;
                    }
                case 9: // savepoint
                    {
                        string name = r.Str(r.B());
                        engine.Savepoint(name);
                        break;
                    }
                default:
                    // Requests other than begin, commit, rollback and savepoint, such as the
                    // distributed-transaction ones, get error 50000 instead of being carried out.
                    w.Message(true, 50000, 16, "unsupported transaction manager request " + req);
                    break;
            }
            w.Done(0xFD, 0, 0, 0);
        }
        catch (Exception e)
        {
            w.Message(true, 50000, 16, e.Message);
            w.Done(0xFD, TdsWriter.DONE_ERROR, 0, 0);
        }
        w.Send(stream, packetSize);
    }
}

/// <summary>A typed T-SQL value (parameter or variable).</summary>
class TVal
{
    public string Type; // T-SQL type name, lower case: int, bigint, decimal, money, bit, float, datetime, date, nvarchar, varchar, varbinary, ...
    public object Value; // null for NULL
    public int Scale;
    public string PgType; // declared PostgreSQL type of a DECLAREd variable, e.g. char(34)
    public TVal(string type, object value, int scale = 0) { Type = type; Value = value is DBNull ? null : value; Scale = scale; }
}

class TdsReader
{
    readonly byte[] d; public int Pos;
    public TdsReader(byte[] d, int pos) { this.d = d; Pos = pos; }
    public byte B() => d[Pos++];
    public byte Peek() => d[Pos];
    public int U16() { int v = BitConverter.ToUInt16(d, Pos); Pos += 2; return v; }
    public int I32() { int v = BitConverter.ToInt32(d, Pos); Pos += 4; return v; }
    public long I64() { long v = BitConverter.ToInt64(d, Pos); Pos += 8; return v; }
    public byte[] Take(int n) { var b = new byte[n]; Array.Copy(d, Pos, b, 0, n); Pos += n; return b; }
    public string Str(int chars) { var s = Encoding.Unicode.GetString(d, Pos, chars * 2); Pos += chars * 2; return s; }

    static readonly Encoding Ansi;
    static TdsReader()
    {
        try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); Ansi = Encoding.GetEncoding(1252); }
        catch { Ansi = Encoding.Latin1; }
    }

    byte[] Plp()
    {
        ulong total = (ulong)I64();
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        while (true)
        {
            int n = I32();
            if (n == 0) break;
            ms.Write(Take(n));
        }
        return ms.ToArray();
    }

    static decimal ReadDecimal(byte[] b, int scale)
    {
        bool pos = b[0] == 1;
        var mag = new BigInteger(b.AsSpan(1), isUnsigned: true, isBigEndian: false);
        if (mag.GetBitLength() <= 96 && scale <= 28)
        {
            var bytes = new byte[12];
            mag.TryWriteBytes(bytes, out _, isUnsigned: true);
            return new decimal(BitConverter.ToInt32(bytes, 0), BitConverter.ToInt32(bytes, 4), BitConverter.ToInt32(bytes, 8), !pos, (byte)scale);
        }
        decimal v = (decimal)mag;
        for (int i = 0; i < scale; i++) v /= 10m;
        return pos ? v : -v;
    }

    /// <summary>TYPE_INFO followed by the value, as in RPC parameters.</summary>
    public TVal TypedValue()
    {
        byte t = B();
        switch (t)
        {
            case 0x1F: return new TVal("int", null);
            case 0x30: return new TVal("tinyint", (int)B());
            case 0x34: return new TVal("smallint", (int)(short)U16());
            case 0x38: return new TVal("int", I32());
            case 0x7F: return new TVal("bigint", I64());
            case 0x32: return new TVal("bit", B() != 0 ? 1 : 0);
            case 0x3B: return new TVal("real", (double)BitConverter.ToSingle(Take(4)));
            case 0x3E: return new TVal("float", BitConverter.ToDouble(Take(8)));
            case 0x3C: { int hi = I32(); uint lo = (uint)I32(); return new TVal("money", (((long)hi << 32) | lo) / 10000m, 4); }
            case 0x7A: return new TVal("money", I32() / 10000m, 4);
            case 0x3D: { int days = I32(); uint ticks = (uint)I32(); return new TVal("datetime", DateTimeFrom(days, ticks)); }
            case 0x3A: { int days = U16(); int mins = U16(); return new TVal("datetime", new DateTime(1900, 1, 1).AddDays(days).AddMinutes(mins)); }
            case 0x26: // INTN
                {
                    int max = B(); int len = B();
                    string tn = max switch { 1 => "tinyint", 2 => "smallint", 8 => "bigint", _ => "int" };
                    if (len == 0) return new TVal(tn, null);
                    long v = len switch { 1 => B(), 2 => (short)U16(), 4 => I32(), _ => I64() };
                    return len == 8 ? new TVal(tn, v) : new TVal(tn, (int)v);
                }
            case 0x68: { B(); int len = B(); return new TVal("bit", len == 0 ? null : (object)(B() != 0 ? 1 : 0)); }
            case 0x6D: { B(); int len = B(); if (len == 0) return new TVal("float", null); return new TVal("float", len == 4 ? BitConverter.ToSingle(Take(4)) : BitConverter.ToDouble(Take(8))); }
            case 0x6E:
                {
                    B(); int len = B();
                    if (len == 0) return new TVal("money", null, 4);
                    if (len == 4) return new TVal("money", I32() / 10000m, 4);
                    int hi = I32(); uint lo = (uint)I32();
                    return new TVal("money", (((long)hi << 32) | lo) / 10000m, 4);
                }
            case 0x6F:
                {
                    B(); int len = B();
                    if (len == 0) return new TVal("datetime", null);
                    if (len == 4) { int days = U16(); int mins = U16(); return new TVal("datetime", new DateTime(1900, 1, 1).AddDays(days).AddMinutes(mins)); }
                    int dd = I32(); uint tk = (uint)I32();
                    return new TVal("datetime", DateTimeFrom(dd, tk));
                }
            case 0x6A: case 0x6C: case 0x37: case 0x3F:
                {
                    B(); int prec = B(); int scale = B(); int len = B();
                    if (len == 0) return new TVal("decimal", null, scale);
                    return new TVal("decimal", ReadDecimal(Take(len), scale), scale);
                }
            case 0x28: // DATEN
                {
                    int len = B();
                    if (len == 0) return new TVal("date", null);
                    int days = B() | (B() << 8) | (B() << 16);
                    return new TVal("date", DateTime.MinValue.AddDays(days));
                }
            case 0x29: case 0x2A: case 0x2B: // time, datetime2, datetimeoffset
                {
                    int scale = B(); int len = B();
                    string tn = t == 0x29 ? "time" : t == 0x2A ? "datetime2" : "datetimeoffset";
                    if (len == 0) return new TVal(tn, null);
                    int tlen = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                    long units = 0; for (int k = 0; k < tlen; k++) units |= (long)B() << (8 * k);
                    var time = TimeSpan.FromTicks(units * (long)Math.Pow(10, 7 - scale));
                    if (t == 0x29) return new TVal(tn, time);
                    int days = B() | (B() << 8) | (B() << 16);
                    var dt = DateTime.MinValue.AddDays(days).Add(time);
                    // The offset is added to the stored time and then dropped, and datetime2 and
                    // datetimeoffset are both typed datetime, whereas SQL Server keeps the offset
                    // and the distinct type.
                    if (t == 0x2B) { short offMin = (short)U16(); dt = dt.AddMinutes(offMin); }
                    return new TVal("datetime", dt);
                }
            case 0x24: { B(); int len = B(); return new TVal("uniqueidentifier", len == 0 ? null : (object)new Guid(Take(16))); }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: // nvarchar, nchar, varchar, char
                {
                    int max = U16(); Take(5);
                    bool uni = t == 0xE7 || t == 0xEF;
                    string tn = uni ? "nvarchar" : "varchar";
                    byte[] data;
                    if (max == 0xFFFF) data = Plp();
                    else { int len = U16(); data = len == 0xFFFF ? null : Take(len); }
                    if (data == null) return new TVal(tn, null);
                    return new TVal(tn, uni ? Encoding.Unicode.GetString(data) : Ansi.GetString(data));
                }
            case 0xA5: case 0xAD: // varbinary, binary
                {
                    int max = U16();
                    byte[] data;
                    if (max == 0xFFFF) data = Plp();
                    else { int len = U16(); data = len == 0xFFFF ? null : Take(len); }
                    return new TVal("varbinary", data);
                }
            case 0x22: case 0x23: case 0x63: // image, text, ntext
                {
                    I32();
                    if (t != 0x22) Take(5);
                    int len = I32();
                    byte[] data = len == -1 ? null : Take(len);
                    if (t == 0x22) return new TVal("varbinary", data);
                    if (data == null) return new TVal("nvarchar", null);
                    return new TVal("nvarchar", t == 0x63 ? Encoding.Unicode.GetString(data) : Ansi.GetString(data));
                }
            default:
                throw new NotSupportedException($"parameter type 0x{t:X2} not supported");
        }
    }

    static DateTime DateTimeFrom(int days, uint ticks)
        => new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(ticks * (double)TimeSpan.TicksPerSecond / 300.0 / 10000.0) * 10000);
}

/// <summary>Receives the results of a batch and writes them as tokens.</summary>
class Sink
{
    readonly TdsWriter w;
    readonly bool inProc;
    public bool Errored;
    public bool NoCount;
    public Sink(TdsWriter w, bool inProc) { this.w = w; this.inProc = inProc; }

    public void Result(ResultSet rs)
    {
        w.ColMetadata(rs);
        foreach (var row in rs.Rows) w.Row(rs, row);
        w.Done(inProc ? (byte)0xFF : (byte)0xFD, TdsWriter.DONE_MORE | (NoCount ? 0 : TdsWriter.DONE_COUNT), 0xC1, rs.Rows.Count);
    }

    public void Count(long n, int curcmd)
    {
        w.Done(inProc ? (byte)0xFF : (byte)0xFD, TdsWriter.DONE_MORE | (NoCount ? 0 : TdsWriter.DONE_COUNT), curcmd, n);
    }

    public string LastError;
    public void Error(string msg, int number = 50000)
    {
        Errored = true; LastError = msg;
        w.Message(true, number, 16, msg);
        w.Done(inProc ? (byte)0xFF : (byte)0xFD, TdsWriter.DONE_ERROR | TdsWriter.DONE_MORE, 0, 0);
    }

    public void Info(string msg) => w.Message(false, 0, 0, msg);

    public void Env(byte type, byte[] nv, byte[] ov) => w.EnvBytes(type, nv, ov);

    /// <summary>Final DONE of a SQL batch (not for RPC: the RPC ends with DONEPROC).</summary>
    public void End()
    {
        if (!inProc) w.Done(0xFD, Errored ? TdsWriter.DONE_ERROR : 0, 0, 0);
    }
}
