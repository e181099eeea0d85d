// Stand-in for SQL Server used to run the project on this machine: translates the T-SQL the project uses into SQLite.
using System.Text;
using System.Text.RegularExpressions;

static class Sql
{
    // A translated statement: SQLite text, DONE command code, and per select item the column references (for result types).
    public record Stmt(string Text, int Cmd, List<List<(string? Q, string C)>> Hints, Dictionary<string, string> Aliases);

    const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    const string Ident = @"(?:\[[^\]]+\]|[A-Za-z_]\w*\b)";
    static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
        { "WHERE", "LEFT", "RIGHT", "INNER", "OUTER", "FULL", "CROSS", "JOIN", "ON", "GROUP", "ORDER", "HAVING", "SET", "VALUES", "UNION", "LIMIT", "SELECT", "WITH", "DEFAULT" };

    static string Unq(string s) => s.Trim().TrimStart('[').TrimEnd(']');

    // Splits a batch on ';' outside literals and quoted identifiers; drops comments.
    public static List<string> Split(string sql)
    {
        var res = new List<string>(); var sb = new StringBuilder();
        void Flush() { var s = sb.ToString().Trim(); if (s.Length > 0) res.Add(s); sb.Clear(); }
        for (int i = 0; i < sql.Length; i++)
        {
            char c = sql[i];
            if (c is '\'' or '"' or '[')
            {
                char e = c == '[' ? ']' : c; int j = i + 1;
                while (j < sql.Length) { if (sql[j] != e) j++; else if (j + 1 < sql.Length && sql[j + 1] == e) j += 2; else break; }
                j = Math.Min(j, sql.Length - 1); sb.Append(sql, i, j - i + 1); i = j;
            }
            else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-') { while (i + 1 < sql.Length && sql[i + 1] != '\n') i++; }
            else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*') { int j = sql.IndexOf("*/", i + 2, StringComparison.Ordinal); i = j < 0 ? sql.Length : j + 1; sb.Append(' '); }
            else if (c == ';') Flush();
            else sb.Append(c);
        }
        Flush();
        return res;
    }

    // Splits on a separator at parenthesis depth 0, outside literals.
    static List<string> TopSplit(string s)
    {
        var res = new List<string>(); int depth = 0, start = 0; bool q = false;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '\'') q = !q;
            else if (q) continue;
            else if (c == '(') depth++;
            else if (c == ')') depth--;
            else if (c == ',' && depth == 0) { res.Add(s[start..i].Trim()); start = i + 1; }
        }
        res.Add(s[start..].Trim());
        return res;
    }

    // T-SQL expression/function rewrites (applied outside string literals).
    static string Rewrite(string m)
    {
        m = Regex.Replace(m, @"\[dbo\]\s*\.\s*|\bdbo\s*\.\s*", "", I);
        m = Regex.Replace(m, @"\bISNULL\s*\(", "IFNULL(", I);
        m = Regex.Replace(m, @"\bLEN\s*\(", "LENGTH(", I);
        // These give whole seconds of local time; SQL Server's GETDATE and SYSDATETIME return
        // fractional seconds.
        m = Regex.Replace(m, @"\bGETDATE\s*\(\s*\)|\bSYSDATETIME\s*\(\s*\)", "strftime('%Y-%m-%dT%H:%M:%S','now','localtime')", I);
        m = Regex.Replace(m, @"\bGETUTCDATE\s*\(\s*\)", "strftime('%Y-%m-%dT%H:%M:%S','now')", I);
        m = Regex.Replace(m, @"\bSCOPE_IDENTITY\s*\(\s*\)|@@IDENTITY\b", "last_insert_rowid()", I);
        return Regex.Replace(m, @"\bWITH\s*\(\s*NOLOCK\s*\)", "", I);
    }

    // Translates one statement; null for statements that are only acknowledged (SET, USE, ...).
    public static Stmt? Translate(string s)
    {
        if (Regex.IsMatch(s, @"^CREATE\s+TABLE\b", I)) return Schema(s) is [var ct] ? new Stmt(ct, 0, [], new()) : null;
        var lits = new List<string>();
        var m = Regex.Replace(s, @"\b[Nn]'(?:[^']|'')*'|'(?:[^']|'')*'", x => { lits.Add(x.Value.TrimStart('N', 'n')); return "\u0001" + (lits.Count - 1) + "\u0002"; }).Trim();
        while (Regex.IsMatch(m, @"^SET\s", I)) { int nl = m.IndexOf('\n'); m = nl < 0 ? "" : m[(nl + 1)..].Trim(); }
        // Leading SET lines and the USE, PRINT and DECLARE statements have no effect here. SQL
        // Server applies the settings, switches database, prints and declares variables.
        if (m.Length == 0 || Regex.IsMatch(m, @"^(USE|PRINT|DECLARE)\b", I)) return null;
        m = Rewrite(m);
        var top = Regex.Match(m, @"^SELECT\s+(DISTINCT\s+)?TOP\s*\(?\s*(\d+)\s*\)?\s*", I);
        // Only a TOP right after the opening SELECT becomes LIMIT; a TOP in a subquery, UPDATE or
        // DELETE passes through unchanged, while SQL Server accepts it there.
        if (top.Success) m = "SELECT " + top.Groups[1].Value + m[top.Length..] + " LIMIT " + top.Groups[2].Value;
        var first = Regex.Match(m, @"^\w+").Value.ToUpperInvariant();
        int cmd = first switch { "SELECT" => 0xC1, "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };

        var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match a in Regex.Matches(m, $@"\b(?:FROM|JOIN|UPDATE|INTO)\s+({Ident})(?:\s+(?:AS\s+)?({Ident}))?", I))
        {
            var t = Unq(a.Groups[1].Value); aliases[t] = t;
            if (a.Groups[2].Success && !Keywords.Contains(a.Groups[2].Value)) aliases[Unq(a.Groups[2].Value)] = t;
        }
        var hints = new List<List<(string?, string)>>();
        var sel = Regex.Match(m, @"^SELECT\s+(DISTINCT\s+)?", I);
        if (sel.Success)
        {
            int depth = 0, end = m.Length;
            for (int i = sel.Length; i < m.Length; i++)
            {
                if (m[i] == '(') depth++;
                else if (m[i] == ')') depth--;
                else if (depth == 0 && Regex.IsMatch(m.AsSpan(i), @"^FROM\b", I) && !char.IsLetterOrDigit(m[i - 1]) && m[i - 1] != '_') { end = i; break; }
            }
            foreach (var item in TopSplit(m[sel.Length..end]))
            {
                var expr = Regex.Replace(item, $@"\s+AS\s+{Ident}\s*$", "", I);
                if (expr.StartsWith("strftime(", StringComparison.Ordinal)) { hints.Add([("#", "datetime")]); continue; } // GETDATE()
                hints.Add(Regex.Matches(expr, $@"(?:({Ident})\s*\.\s*)?({Ident})(?!\s*\()")
                    .Select(x => (x.Groups[1].Success ? Unq(x.Groups[1].Value) : null, Unq(x.Groups[2].Value))).ToList());
            }
        }
        var text = Regex.Replace(m, "\u0001(\\d+)\u0002", x => lits[int.Parse(x.Groups[1].Value)]);
        return new Stmt(text, cmd, hints, aliases);
    }

    // Translates a T-SQL schema script (CREATE TABLE ... GO) into SQLite CREATE TABLE IF NOT EXISTS statements. Declared types keep their T-SQL names (they give the result column types); date/time and GUID columns get TEXT affinity, character columns COLLATE NOCASE (SQL Server's default collation is case-insensitive).
    public static List<string> Schema(string script)
    {
        var res = new List<string>();
        foreach (var chunk in Regex.Split(script, @"^\s*GO\s*$", I | RegexOptions.Multiline))
            foreach (var st in Split(chunk))
            {
                var h = Regex.Match(st, $@"^CREATE\s+TABLE\s+(?:{Ident}\s*\.\s*)?({Ident})\s*\(", I);
                if (!h.Success) continue;
                int depth = 1, e = h.Length;
                for (bool q = false; e < st.Length && depth > 0; e++)
                    if (st[e] == '\'') q = !q; else if (!q && st[e] == '(') depth++; else if (!q && st[e] == ')') depth--;
                var items = TopSplit(st[h.Length..(e - 1)]);
                string? pk = null;
                foreach (var it in items)
                {
                    var k = Regex.Match(it, @"PRIMARY\s+KEY\s*(?:NON)?(?:CLUSTERED)?\s*\(([^)]*)\)", I);
                    if (k.Success) pk = Regex.Replace(k.Groups[1].Value, @"\s+(ASC|DESC)\b", "", I).Trim();
                }
                var cols = new List<string>();
                foreach (var it in items)
                {
                    // UNIQUE, FOREIGN KEY, CHECK and index items are dropped, so none of them is
                    // enforced, unlike in SQL Server.
                    if (Regex.IsMatch(it, @"^(CONSTRAINT|PRIMARY|UNIQUE|FOREIGN|CHECK|INDEX)\b", I)) continue;
                    var c = Regex.Match(it, $@"^({Ident})\s+(\w+)\s*(\([^)]*\))?(.*)$", I | RegexOptions.Singleline);
                    if (!c.Success) continue;
                    string name = c.Groups[1].Value, type = c.Groups[2].Value.ToLowerInvariant(), args = c.Groups[3].Value, rest = c.Groups[4].Value;
                    var col = new StringBuilder(name).Append(' ');
                    if (Regex.IsMatch(rest, @"\bIDENTITY\b", I) && (pk == null || Unq(pk) == Unq(name)))
                    {
                        // IDENTITY seed and increment are ignored, so keys count up from 1 by 1,
                        // whereas SQL Server uses the declared seed and step.
                        cols.Add(col.Append("INTEGER PRIMARY KEY AUTOINCREMENT").ToString()); pk = null; continue;
                    }
                    col.Append(type).Append(Regex.IsMatch(args, "max", I) ? "" : args);
                    if (type is "datetime" or "datetime2" or "smalldatetime" or "date" or "time" or "datetimeoffset" or "uniqueidentifier") col.Append(" text");
                    if (type.Contains("char") || type is "text" or "ntext") col.Append(" COLLATE NOCASE");
                    if (Regex.IsMatch(rest, @"\bNOT\s+NULL\b", I)) col.Append(" NOT NULL");
                    if (Regex.IsMatch(rest, @"\bPRIMARY\s+KEY\b", I)) col.Append(" PRIMARY KEY");
                    var d = Regex.Match(rest, @"\bDEFAULT\s*(\((?>[^()]+|\((?<n>)|\)(?<-n>))*(?(n)(?!))\)|'(?:[^']|'')*'|[-\w.]+)", I);
                    if (d.Success) { var dv = Rewrite(d.Groups[1].Value); col.Append(" DEFAULT ").Append(dv[0] == '(' ? dv : "(" + dv + ")"); }
                    cols.Add(col.ToString());
                }
                if (pk != null) cols.Add($"PRIMARY KEY ({pk})");
                res.Add($"CREATE TABLE IF NOT EXISTS [{Unq(h.Groups[1].Value)}] (\n  {string.Join(",\n  ", cols)})");
            }
        return res;
    }
}
