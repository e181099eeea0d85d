// Stand-in for SQL Server used to run the project on this machine: serves TDS 7.4 on 127.0.0.1 and keeps each
// database in a SQLite file (DIR/NAME.db) created from a T-SQL schema file.
// Usage: SqlServer [--port 1433] [--data DIR] [--schema NAME=FILE]...
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

// Serves each TCP client on the loopback port on its own background thread through Session, whose
// Loop reads TDS messages and answers each with a token stream. A database named at login is
// opened once per process by Db.Open, which keeps it in a SQLite file and applies the schema given
// for that name. Arguments are read in pairs, and an unknown one ends the program with code 2.
int port = 1433;
for (int i = 0; i + 1 < args.Length; i += 2)
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--data") Db.Dir = args[i + 1];
    else if (args[i] == "--schema" && args[i + 1].Split('=', 2) is [var name, var file]) Db.Schemas[name] = File.ReadAllText(file);
    else { Console.Error.WriteLine("usage: SqlServer [--port N] [--data DIR] [--schema NAME=FILE]..."); return 2; }
Directory.CreateDirectory(Db.Dir);
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SqlServer stand-in listening on 127.0.0.1:{port} (data in {Path.GetFullPath(Db.Dir)})");
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Session.Serve(client)) { IsBackground = true }.Start();
}

// One database: its SQLite file and the declared type of every table column.
sealed class Db
{
    public static string Dir = "data";
    public static readonly Dictionary<string, string> Schemas = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, Db> all = new(StringComparer.OrdinalIgnoreCase);
    public string ConnectionString = "";
    public Dictionary<string, Dictionary<string, string>> Types = [];

    // Opens a database by name; on first use in this process creates the file and the schema's missing tables.
    public static Db Open(string name)
    {
        lock (all)
        {
            if (all.TryGetValue(name, out var db)) return db;
            var file = Path.Combine(Dir, Regex.Replace(name, @"[^\w.-]", "_") + ".db");
            db = new Db { ConnectionString = new SqliteConnectionStringBuilder { DataSource = file, DefaultTimeout = 30 }.ToString() };
            using var c = new SqliteConnection(db.ConnectionString);
            c.Open();
            foreach (var s in (string[])["PRAGMA journal_mode=WAL", .. Sql.Schema(Schemas.GetValueOrDefault(name, ""))])
                using (var cmd = c.CreateCommand()) { cmd.CommandText = s; cmd.ExecuteNonQuery(); }
            db.Refresh(c);
            return all[name] = db;
        }
    }

    public void Refresh(SqliteConnection c)
    {
        var t = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT m.name, p.name, p.type FROM sqlite_master m, pragma_table_info(m.name) p WHERE m.type='table'";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            (t.TryGetValue(r.GetString(0), out var cols) ? cols : t[r.GetString(0)] = new(StringComparer.OrdinalIgnoreCase))[r.GetString(1)] = r.GetString(2);
        Types = t;
    }

    // Declared type of the first table column named by select item i ("#" marks a fixed type).
    public string? Hint(Sql.Stmt st, int i)
    {
        foreach (var (q, c) in i < st.Hints.Count ? st.Hints[i] : [])
        {
            if (q == "#") return c;
            foreach (var (alias, table) in st.Aliases)
                if ((q == null || q.Equals(alias, StringComparison.OrdinalIgnoreCase)) && Types.TryGetValue(table, out var cols) && cols.TryGetValue(c, out var ty)) return ty;
        }
        return null;
    }
}

// One client connection.
sealed class Session
{
    enum K { I1, I2, I4, I8, Bit, Flt, Dt, Guid, Str, Bin }
    // TYPE_INFO per kind: INTN 1/2/4/8, BITN, FLTN 8, DATETIMN 8, GUID, NVARCHAR(max), VARBINARY(max).
    static readonly byte[][] TypeInfo = [[0x26, 1], [0x26, 2], [0x26, 4], [0x26, 8], [0x68, 1], [0x6D, 8], [0x6F, 8], [0x24, 16],
        [0xE7, 0xFF, 0xFF, .. W.Collation], [0xA5, 0xFF, 0xFF]];
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    Tds tds = null!;
    Db? db;
    SqliteConnection? conn;

    public static void Serve(TcpClient client)
    {
        var s = new Session { tds = new Tds(client.GetStream()) };
        try { s.Loop(); }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
        finally { s.conn?.Dispose(); client.Dispose(); }
    }

    void Loop()
    {
        while (tds.Read() is var (type, status, d))
        {
            bool reset = (status & 0x08) != 0;
            if (reset && conn != null && SQLitePCL.raw.sqlite3_get_autocommit(conn.Handle) == 0) Run("ROLLBACK");
            switch (type)
            {
                case 0x12: tds.Send(Tds.Prelogin()); break;
                case 0x10: if (!Login(d)) return; break;
                case 0x01: tds.Send(Exec(Tds.Batch(d), null, false, reset)); break;
                case 0x03:
                    var (proc, a) = Tds.Rpc(d);
                    // Only sp_executesql is run, unlike SQL Server, which runs any stored
                    // procedure; its first two parameters, the statement and its declarations, are
                    // skipped and the rest are bound by name.
                    if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || a.Count == 0 || a[0].Value is not string sql)
                        tds.Send(Fail(new W(), $"Procedure {proc} is not supported by the SQL Server stand-in", true));
                    else
                        tds.Send(Exec(sql, a.Skip(2).ToList(), true, reset));
                    break;
                case 0x06: var at = new W(); at.Done(0xFD, 0x20, 0, 0); tds.Send(at.ToArray()); break;
                case 0x0E: tds.Send(Tran(Tds.TranRequest(d))); break;
                default: tds.Send(Fail(new W(), $"TDS message type {type} is not supported", false)); break;
            }
        }
    }

    static byte[] Fail(W w, string msg, bool rpc) { w.Error(50000, msg); w.Done(rpc ? 0xFE : 0xFD, 2, 0, 0); return w.ToArray(); }

    bool Login(byte[] d)
    {
        var (user, name, ps) = Tds.Login(d);
        if (name.Length == 0) name = "master";
        var w = new W();
        try { db = Db.Open(name); conn = new SqliteConnection(db.ConnectionString); conn.Open(); }
        catch (Exception e)
        {
            w.Error(4060, $"Cannot open database \"{name}\" requested by the login. {e.Message}", 11);
            w.Done(0xFD, 2, 0, 0); tds.Send(w.ToArray()); return false;
        }
        ps = ps is >= 512 and <= 32767 ? ps : 4096;
        w.Env(1, name, "master").EnvBin(7, W.Collation, []);
        w.Tok(0xAD, new W().U8(1).Raw([0x74, 0, 0, 4]).BVar("Microsoft SQL Server").Raw([16, 0, 0x03, 0xE8]));
        w.Env(4, ps.ToString(Inv), "4096").Done(0xFD, 0, 0, 0);
        tds.Send(w.ToArray());
        tds.PacketSize = ps;
        Console.WriteLine($"login {user} -> {name}");
        return true;
    }

    void Run(string sql)
    {
        try { using var cmd = conn!.CreateCommand(); cmd.CommandText = sql; cmd.ExecuteNonQuery(); }
        catch (SqliteException) { }
    }

    // Transaction manager request: begin/commit/rollback mapped on SQLite.
    byte[] Tran(int req)
    {
        var w = new W(); byte[] id = BitConverter.GetBytes(1L);
        if (req is 5 or 7 or 8) Run(req == 5 ? "BEGIN" : req == 7 ? "COMMIT" : "ROLLBACK");
        if (req == 5) w.EnvBin(8, id, []);
        else if (req is 7 or 8) w.EnvBin(req + 2, [], id);
        w.Done(0xFD, 0, 0, 0);
        return w.ToArray();
    }

    // Runs a batch (or the statement of sp_executesql) statement by statement and builds the token stream.
    byte[] Exec(string sql, List<(string Name, object Value)>? prms, bool rpc, bool reset)
    {
        var w = new W(); int last = -1, tok = rpc ? 0xFF : 0xFD; bool err = false;
        if (reset) w.EnvBin(18, [], []);
        foreach (var text in Sql.Split(sql))
        {
            Sql.Stmt? st = null;
            try
            {
                st = Sql.Translate(text);
                if (st == null) { last = w.Done(tok, 1, 0, 0); continue; }
                using var cmd = conn!.CreateCommand();
                cmd.CommandText = st.Text;
                foreach (var (n, v) in prms ?? []) cmd.Parameters.AddWithValue(n, Tds.ToSqlite(v));
                using var r = cmd.ExecuteReader();
                long count = r.FieldCount > 0 ? ResultSet(w, r, st) : r.RecordsAffected;
                if (st.Cmd == 0 && Regex.IsMatch(st.Text, @"^(CREATE|ALTER|DROP)\b", RegexOptions.IgnoreCase)) db!.Refresh(conn);
                last = w.Done(tok, r.FieldCount > 0 || st.Cmd > 0xC1 ? 0x11 : 0x01, st.Cmd, Math.Max(count, 0));
            }
            catch (Exception e)
            {
                // Every failure is reported as error 50000, where SQL Server gives the number of
                // the actual error.
                w.Error(50000, e is SqliteException se ? se.Message + " [" + st?.Text + "]" : e.Message);
                last = w.Done(tok, 0x03, st?.Cmd ?? 0, 0); err = true; break;
            }
        }
        if (rpc) { w.U8(0x79).U32(0); w.Done(0xFE, err ? 2 : 0, 0, 0); }
        else if (last < 0) w.Done(0xFD, 0, 0, 0);
        else w.GetBuffer()[last] &= 0xFE;
        return w.ToArray();
    }

    static K? FromDecl(string? t)
    {
        t = t?.Split(' ', '(')[0].ToLowerInvariant();
        // Unlike SQL Server, which sends decimal and money as exact types and date and datetime2
        // as types of their own, these columns go out as float and datetime, so their values can
        // lose precision or range.
        return t switch
        {
            null or "" or "integer" or "real" or "text" or "blob" => null,
            "tinyint" => K.I1, "smallint" => K.I2, "int" => K.I4, "bigint" => K.I8, "bit" => K.Bit,
            "float" or "decimal" or "numeric" or "money" or "smallmoney" => K.Flt,
            "datetime" or "datetime2" or "smalldatetime" or "date" => K.Dt,
            "uniqueidentifier" => K.Guid,
            "binary" or "varbinary" or "image" or "timestamp" or "rowversion" => K.Bin,
            _ => K.Str
        };
    }

    // COLMETADATA + ROWs for a SQLite result; column types from declared types, else from the values.
    long ResultSet(W w, SqliteDataReader r, Sql.Stmt st)
    {
        int n = r.FieldCount;
        var decl = new string?[n];
        for (int i = 0; i < n; i++) { try { decl[i] = r.GetDataTypeName(i); } catch (Exception) { } }
        var rows = new List<object[]>();
        while (r.Read()) { var a = new object[n]; r.GetValues(a); rows.Add(a); }
        var o = new W().U8(0x81).U16(n);
        var kinds = new K[n];
        for (int i = 0; i < n; i++)
        {
            var v = rows.Select(x => x[i]).Where(x => x is not DBNull).ToList();
            kinds[i] = FromDecl(decl[i]) ?? FromDecl(db!.Hint(st, i)) ?? (v.FirstOrDefault() switch
            {
                long => v.All(x => x is long l && l is >= int.MinValue and <= int.MaxValue) ? K.I4 : K.I8,
                double => K.Flt, byte[] => K.Bin, _ => K.Str
            });
            var name = r.GetName(i);
            o.U32(0).U16(1).Raw(TypeInfo[(int)kinds[i]]);
            o.BVar(name.Contains('(') || name.Length > 128 ? "" : name);
        }
        foreach (var row in rows) { o.U8(0xD1); for (int i = 0; i < n; i++) Value(o, kinds[i], row[i]); }
        w.Raw(o.ToArray());
        return rows.Count;
    }

    static void Value(W o, K k, object v)
    {
        if (v is DBNull) { if (k is K.Str or K.Bin) o.U64(-1); else o.U8(0); return; }
        switch (k)
        {
            case <= K.I8:
                long x = Convert.ToInt64(v, Inv); o.U8(1 << (int)k);
                for (int j = 0; j < 1 << (int)k; j++) o.U8((int)(x >> 8 * j));
                break;
            case K.Bit: o.U8(1).U8(v is string s ? (s.Trim() == "1" || s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) ? 1 : 0) : Convert.ToInt64(v, Inv) != 0 ? 1 : 0); break;
            case K.Flt: o.U8(8).U64(BitConverter.DoubleToInt64Bits(Convert.ToDouble(v, Inv))); break;
            case K.Guid: o.U8(16).Raw(v is byte[] g ? g : Guid.Parse(Convert.ToString(v, Inv)!).ToByteArray()); break;
            case K.Dt:
                var t = Convert.ToString(v, Inv)!.Trim();
                var dt = Regex.IsMatch(t, @"^\d{8}$") ? DateTime.ParseExact(t, "yyyyMMdd", Inv) : DateTime.Parse(t, Inv, DateTimeStyles.AllowWhiteSpaces);
                long ticks = (long)Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                int days = (dt.Date - new DateTime(1900, 1, 1)).Days;
                if (ticks >= 300L * 86400) { days++; ticks = 0; }
                o.U8(8).U32(days).U32(ticks); break;
            default:
                var b = v as byte[] ?? Encoding.Unicode.GetBytes(v is double dv ? dv.ToString("R", Inv) : Convert.ToString(v, Inv)!);
                o.U64(b.Length);
                if (b.Length > 0) o.U32(b.Length).Raw(b);
                o.U32(0); break;
        }
    }
}
