// Stand-in for SQL Server used to run the project on this machine: TDS 7.4 packets, tokens and RPC parameters.
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;

// Token stream writer (little-endian helpers).
sealed class W : MemoryStream
{
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34]; // SQL_Latin1_General_CP1_CI_AS
    public W U8(int v) { WriteByte((byte)v); return this; }
    public W U16(int v) { WriteByte((byte)v); WriteByte((byte)(v >> 8)); return this; }
    public W U32(long v) { U16((int)(v & 0xFFFF)); return U16((int)((v >> 16) & 0xFFFF)); }
    public W U64(long v) { U32(v & 0xFFFFFFFF); return U32((v >> 32) & 0xFFFFFFFF); }
    public W Raw(ReadOnlySpan<byte> b) { Write(b); return this; }
    public W BVar(string s) => U8(s.Length).Raw(Encoding.Unicode.GetBytes(s));
    // Token with a 2-byte length prefix.
    public W Tok(int tok, W body) { U8(tok).U16((int)body.Length); return Raw(body.ToArray()); }
    public W Env(int type, string nv, string ov) => Tok(0xE3, new W().U8(type).BVar(nv).BVar(ov));
    public W EnvBin(int type, byte[] nv, byte[] ov) => Tok(0xE3, new W().U8(type).U8(nv.Length).Raw(nv).U8(ov.Length).Raw(ov));
    // DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF); returns the offset of the status field.
    public int Done(int tok, int status, int cmd, long count) { U8(tok); int at = (int)Position; U16(status).U16(cmd).U64(count); return at; }
    public W Error(int number, string msg, int cls = 16) =>
        Tok(0xAA, new W().U32(number).U8(1).U8(cls).U16(Math.Min(msg.Length, 4000)).Raw(Encoding.Unicode.GetBytes(msg[..Math.Min(msg.Length, 4000)])).BVar("SqlServerStub").BVar("").U32(1));
}

// TDS packet framing over one client stream.
sealed class Tds(Stream s)
{
    public int PacketSize = 4096;
    readonly byte[] hdr = new byte[8];

    bool Fill(byte[] b, int n)
    {
        for (int o = 0; o < n;) { int r = s.Read(b, o, n - o); if (r <= 0) return false; o += r; }
        return true;
    }

    // Reads one message (all packets up to EOM): type, status of the first packet, payload.
    public (byte Type, byte Status, byte[] Data)? Read()
    {
        var ms = new MemoryStream(); byte type = 0, status = 0; bool first = true;
        while (true)
        {
            if (!Fill(hdr, 8)) return null;
            var body = new byte[(hdr[2] << 8 | hdr[3]) - 8];
            if (!Fill(body, body.Length)) return null;
            if (first) { type = hdr[0]; status = hdr[1]; first = false; }
            ms.Write(body);
            if ((hdr[1] & 1) != 0) return (type, status, ms.ToArray());
        }
    }

    // Sends a tabular-result message split into packets of the negotiated size.
    public void Send(byte[] data)
    {
        int max = PacketSize - 8, off = 0; byte id = 1;
        do
        {
            int n = Math.Min(max, data.Length - off);
            var p = new byte[n + 8];
            // Each packet carries a fixed SPID of 51, whereas SQL Server puts the session's own
            // SPID there.
            p[0] = 4; p[1] = (byte)(off + n >= data.Length ? 1 : 0); p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8); p[5] = 51; p[6] = id++;
            Buffer.BlockCopy(data, off, p, 8, n);
            s.Write(p); off += n;
        } while (off < data.Length);
        s.Flush();
    }

    // PRELOGIN answer: version 16.0.1000, ENCRYPT_NOT_SUP, no instance, no MARS.
    public static byte[] Prelogin() =>
        [0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
         16, 0, 0x03, 0xE8, 0, 0, 2, 0, 0];

    static int U16(ReadOnlySpan<byte> d) => d[0] | d[1] << 8;
    static int I32(ReadOnlySpan<byte> d) => BinaryPrimitives.ReadInt32LittleEndian(d);
    static int Headers(byte[] d) { int h = d.Length >= 4 ? I32(d) : 0; return h >= 4 && h <= d.Length ? h : 0; }

    public static string Batch(byte[] d) { int h = Headers(d); return Encoding.Unicode.GetString(d, h, d.Length - h); }

    // Transaction manager request type (5 begin, 7 commit, 8 rollback, ...).
    public static int TranRequest(byte[] d) { int h = Headers(d); return h + 2 <= d.Length ? U16(d.AsSpan(h)) : -1; }

    // LOGIN7: user, database, requested packet size.
    public static (string User, string Db, int PacketSize) Login(byte[] d)
    {
        string Str(int o) => Encoding.Unicode.GetString(d, U16(d.AsSpan(o)), U16(d.AsSpan(o + 2)) * 2);
        return (Str(40), Str(68), I32(d.AsSpan(8)));
    }

    // First RPC of the message: procedure name (or #id) and its parameters.
    public static (string Proc, List<(string Name, object Value)> Args) Rpc(byte[] d)
    {
        int p = Headers(d), nl = U16(d.AsSpan(p)); p += 2;
        string proc;
        // Only procedure ID 10 is named. Other well-known IDs come back as "#" plus the number,
        // while SQL Server runs the system procedures those IDs stand for.
        if (nl == 0xFFFF) { int id = U16(d.AsSpan(p)); p += 2; proc = id == 10 ? "sp_executesql" : "#" + id; }
        else { proc = Encoding.Unicode.GetString(d, p, nl * 2); p += nl * 2; }
        p += 2; // option flags
        var args = new List<(string, object)>();
        // Parsing stops at the 0xFF batch separator, so only the first RPC is read, while SQL
        // Server runs every RPC the message carries.
        while (p < d.Length && d[p] != 0xFF)
        {
            int len = d[p++]; string name = Encoding.Unicode.GetString(d, p, len * 2); p += len * 2 + 1; // + status flags
            args.Add((name, Value(d, ref p)));
        }
        return (proc, args);
    }

    static byte[]? Plp(byte[] d, ref int p)
    {
        if (BinaryPrimitives.ReadUInt64LittleEndian(d.AsSpan(p)) == ulong.MaxValue) { p += 8; return null; }
        p += 8; var ms = new MemoryStream();
        for (int n; (n = I32(d.AsSpan(p))) != 0; p += n) { p += 4; ms.Write(d, p, n); }
        p += 4; return ms.ToArray();
    }

    static int Len(byte[] d, ref int p, bool lng) { int l = lng ? I32(d.AsSpan(p)) : U16(d.AsSpan(p)); p += lng ? 4 : 2; return lng || l != 0xFFFF ? l : -1; }

    // Reads TYPE_INFO + value of an RPC parameter as a .NET value (DBNull for NULL).
    static object Value(byte[] d, ref int p)
    {
        byte t = d[p++]; int scale = 0, len;
        switch (t)
        {
            case 0xE7 or 0xA7 or 0xEF or 0xAF or 0xA5 or 0xAD or 0x63 or 0x23 or 0x22:
                {   // (n)(var)char, (var)binary: 2-byte lengths or PLP; (n)text, image: 4-byte lengths
                    bool txt = t is not (0xA5 or 0xAD or 0x22), lng = t is 0x63 or 0x23 or 0x22;
                    int max = Len(d, ref p, lng); if (txt) p += 5;
                    byte[]? b = max == -1 ? Plp(d, ref p) : (len = Len(d, ref p, lng)) < 0 ? null : d[p..(p += len)];
                    return b == null ? DBNull.Value : !txt ? b : t is 0xE7 or 0xEF or 0x63 ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
                }
            case 0x29 or 0x2A or 0x2B: scale = d[p++]; len = d[p++]; break;
            case 0x28: len = d[p++]; break;
            case 0x6A or 0x6C: p += 2; scale = d[p++]; len = d[p++]; break;
            case 0x26 or 0x68 or 0x6D or 0x6E or 0x6F or 0x24: p++; len = d[p++]; break;
            default:
                // Parameter types missing from this switch, such as xml or sql_variant, throw
                // here; SQL Server accepts them.
                len = t switch { 0x30 or 0x32 => 1, 0x34 => 2, 0x38 or 0x3B or 0x3A or 0x7A => 4, 0x7F or 0x3E or 0x3D or 0x3C => 8,
                    _ => throw new NotSupportedException($"TDS parameter type 0x{t:X2} is not supported by the stand-in") };
                break;
        }
        if (len == 0) return DBNull.Value;
        var v = d.AsSpan(p, len); p += len;
        var day0 = new DateTime(1900, 1, 1);
        long Le(ReadOnlySpan<byte> b) { long r = 0; for (int i = b.Length - 1; i >= 0; i--) r = r << 8 | b[i]; return r; }
        switch (t)
        {
            case 0x32 or 0x68: return v[0] != 0;
            case 0x30 or 0x34 or 0x38 or 0x7F or 0x26: return len switch { 1 => (long)v[0], 2 => (long)(short)Le(v), 4 => (long)(int)Le(v), _ => Le(v) };
            case 0x3B or 0x3E or 0x6D: return len == 4 ? (double)BitConverter.ToSingle(v) : BitConverter.ToDouble(v);
            case 0x3C or 0x7A or 0x6E: return (len == 4 ? I32(v) : (long)I32(v) << 32 | (uint)I32(v[4..])) / 10000m;
            case 0x3A: return day0.AddDays(U16(v)).AddMinutes(U16(v[2..]));
            case 0x3D or 0x6F: return len == 4 ? day0.AddDays(U16(v)).AddMinutes(U16(v[2..])) : day0.AddDays(I32(v)).AddMilliseconds(Math.Round((uint)I32(v[4..]) * 10 / 3.0));
            case 0x24: return new Guid(v);
            case 0x6A or 0x6C: var m = (decimal)new BigInteger(v[1..], true) / (decimal)Math.Pow(10, scale); return v[0] == 0 ? -m : m;
            case 0x28: return DateTime.MinValue.AddDays(Le(v));
            default: // time, datetime2, datetimeoffset
                int tl = len - (t == 0x29 ? 0 : 3) - (t == 0x2B ? 2 : 0);
                long ticks = Le(v[..tl]); for (int i = scale; i < 7; i++) ticks *= 10;
                if (t == 0x29) return new TimeSpan(ticks);
                var dt = DateTime.MinValue.AddDays(Le(v.Slice(tl, 3))).AddTicks(ticks);
                return t == 0x2B ? dt.AddMinutes((short)U16(v[(tl + 3)..])) : dt;
        }
    }

    // Value as stored in SQLite: dates as ISO text, GUIDs upper-case text, bools 1/0.
    public static object ToSqlite(object o) => o switch
    {
        bool b => b ? 1L : 0L,
        DateTime dt => dt.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
        Guid g => g.ToString().ToUpperInvariant(),
        decimal m => (double)m,
        TimeSpan ts => ts.ToString("c"),
        _ => o
    };
}
