// Stand-in for Microsoft SQL Server, for development and tests only: a small TDS 7.4 server that
// speaks just enough of the protocol for Microsoft.Data.SqlClient and runs the SQL on SQLite.
// This file: the small T-SQL subset (batches, stored procedures, variables, dynamic SQL) run on one
// SqliteConnection per session, and the typing of result columns.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

internal enum Kind { Int, BigInt, Bit, Float, Decimal, DateTime2, NVarChar, VarBinary }

internal readonly record struct ColType(Kind Kind, byte Scale = 0);

internal sealed class ResultSet { public string[] Names; public ColType[] Types; public List<object[]> Rows; }

/// <summary>What one statement sends to the client: a result set, or a row count (Cmd = TDS curcmd).</summary>
internal sealed class StmtOut { public ResultSet Rs; public long Count; public byte Cmd; }

internal sealed class SqlError : Exception
{
    public int Number { get; }
    public SqlError(int p_number, string p_message) : base(p_message) { Number = p_number; }
}

internal sealed class SqlEngine : IDisposable
{
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fffffff";
    /// <summary>Value of an RPC parameter sent as "use the default".</summary>
    public static readonly object UseDefault = new();
    private const RegexOptions IS = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly ConcurrentDictionary<string, Proc> s_procs = new();
    /// <summary>
    /// Each statement's GETUTCDATE and GETDATE read a time at least one tick later than the last
    /// one handed out to any session, so times never repeat; SQL Server gives no such guarantee.
    /// </summary>
    private static long s_lastNow;
    private readonly SqliteConnection _db;
    private bool _inTran;
    private DateTime _now;

    private sealed class Scope
    {
        public Dictionary<string, object> Vars = new(StringComparer.OrdinalIgnoreCase);
        public List<string> Lits;
        public long RowCount;
    }

    private sealed record Param(string Name, string Default, bool Output);
    private sealed record Proc(string Name, List<Param> Params, List<string> Body, List<string> Lits);

    public SqlEngine(string p_path)
    {
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = p_path, Pooling = false, DefaultTimeout = 30 }.ToString());
        _db.Open();
        _db.CreateFunction("GETUTCDATE", () => _now.ToString(DateFormat, Inv));
        _db.CreateFunction("GETDATE", () => _now.ToLocalTime().ToString(DateFormat, Inv));
        Exec("PRAGMA busy_timeout = 30000");
        Exec("PRAGMA journal_mode = WAL");
        Exec("CREATE TABLE IF NOT EXISTS __procedures (name TEXT PRIMARY KEY COLLATE NOCASE, source TEXT NOT NULL)");
    }

    public void Dispose() { Reset(); _db.Dispose(); }

    private void Exec(string p_sql)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = p_sql;
        cmd.ExecuteNonQuery();
    }

    // ---------------------------------------------------------------- transactions

    public void Begin()
    {
        // Nested BEGIN TRANSACTION fails here, whereas SQL Server allows it and just raises
        // @@TRANCOUNT.
        if (_inTran) throw new SqlError(50000, "A transaction is already open on this connection.");
        // BEGIN IMMEDIATE takes SQLite's write lock on the whole database file at once, so a
        // second session's write waits until commit, up to the busy timeout; SQL Server would only
        // lock the rows and pages touched.
        Exec("BEGIN IMMEDIATE");
        _inTran = true;
    }

    public void Commit()
    {
        if (!_inTran) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        _inTran = false;
        Exec("COMMIT");
    }

    public void Rollback()
    {
        if (!_inTran) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        _inTran = false;
        Exec("ROLLBACK");
    }

    /// <summary>
    /// Unlike SQL Server, which gives an error for SAVE TRANSACTION outside a transaction, SQLite
    /// starts a transaction for a savepoint taken outside one, and _inTran stays false for it.
    /// </summary>
    public void Save(string p_name) => Exec($"SAVEPOINT \"{p_name.Replace("\"", "\"\"")}\"");
    public void RollbackTo(string p_name) => Exec($"ROLLBACK TO \"{p_name.Replace("\"", "\"\"")}\"");

    /// <summary>Stops the statement running now (a client's attention); safe from another thread.</summary>
    public void Interrupt()
    {
        try { SQLitePCL.raw.sqlite3_interrupt(_db.Handle); } catch (Exception) { }
    }

    /// <summary>Pooled connection reset: roll back whatever is still open.</summary>
    public void Reset()
    {
        if (!_inTran) return;
        _inTran = false;
        try { Exec("ROLLBACK"); } catch (SqliteException) { }
    }

    // ---------------------------------------------------------------- batches and procedures

    /// <summary>Runs a T-SQL script: batches separated by GO on a line of its own.</summary>
    public void RunScript(string p_script)
    {
        foreach (string batch in Regex.Split(p_script, @"^[ \t]*GO[ \t]*;?[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            if (batch.Trim().Length > 0) ExecBatch(batch, null, new List<StmtOut>());
    }

    /// <summary>Runs one batch (p_vars: parameters of sp_executesql, updated for output ones).
    /// Returns @@ROWCOUNT after its last statement.</summary>
    public long ExecBatch(string p_sql, Dictionary<string, object> p_vars, List<StmtOut> p_outs)
    {
        var (masked, lits) = Mask(p_sql);
        masked = Translate(masked);
        // Only CREATE PROCEDURE is recognised; the procedure is stored as text and parsed on first
        // call, and ALTER PROCEDURE reaches SQLite unchanged.
        if (Regex.IsMatch(masked, @"^\s*CREATE\s+PROC(EDURE)?\b", IS))
        {
            var proc = ParseProc(masked, lits);
            if (ProcSource(proc.Name) != null) throw new SqlError(2714, $"There is already an object named '{proc.Name}' in the database.");
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "INSERT INTO __procedures (name, source) VALUES (@n, @s)";
            cmd.Parameters.AddWithValue("@n", proc.Name);
            cmd.Parameters.AddWithValue("@s", p_sql);
            cmd.ExecuteNonQuery();
            return 0;
        }
        var scope = new Scope { Lits = lits };
        if (p_vars != null) scope.Vars = p_vars;
        // Statements are split at semicolons only, so two statements on separate lines without a
        // semicolon between them run as one, which SQL Server would accept as two.
        foreach (string statement in SplitTop(masked, ';'))
            if (Run(statement, scope, p_outs) != null) break;
        return scope.RowCount;
    }

    /// <summary>Runs a stored procedure. Returns its return status and, for each argument, its value
    /// afterwards (the output values for output parameters).</summary>
    public (int Status, object[] Values) ExecProc(string p_name, List<(string Name, object Value)> p_args, List<StmtOut> p_outs)
    {
        string source = ProcSource(p_name) ?? throw new SqlError(2812, $"Could not find stored procedure '{p_name}'.");
        var proc = s_procs.GetOrAdd(source, p_src => { var (m, l) = Mask(p_src); return ParseProc(Translate(m), l); });
        var scope = new Scope { Lits = proc.Lits };
        var names = new string[p_args.Count];
        for (int i = 0; i < p_args.Count; i++)
        {
            string n = p_args[i].Name;
            n = n.Length == 0 && i < proc.Params.Count ? proc.Params[i].Name : n.StartsWith('@') ? n : "@" + n;
            if (!proc.Params.Any(p => p.Name.Equals(n, StringComparison.OrdinalIgnoreCase)))
                throw new SqlError(8145, $"{n} is not a parameter for procedure {proc.Name}.");
            names[i] = n;
            if (p_args[i].Value != UseDefault) scope.Vars[n] = p_args[i].Value;
        }
        foreach (var p in proc.Params.Where(p => !scope.Vars.ContainsKey(p.Name)))
        {
            if (p.Default == null)
                throw new SqlError(201, $"Procedure or function '{proc.Name}' expects parameter '{p.Name}', which was not supplied.");
            scope.Vars[p.Name] = Eval(p.Default, scope);
        }
        int status = 0;
        foreach (string statement in proc.Body)
        {
            int? r = Run(statement, scope, p_outs);
            if (r != null) { status = r.Value; break; }
        }
        return (status, names.Select((n, i) => scope.Vars.TryGetValue(n, out var v) ? v : p_args[i].Value).ToArray());
    }

    private string ProcSource(string p_name)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT source FROM __procedures WHERE name = @n";
        cmd.Parameters.AddWithValue("@n", NormalizeName(p_name));
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>"[dbo].[name]" → "name".</summary>
    public static string NormalizeName(string p_name) => p_name.Replace("[", "").Replace("]", "").Split('.')[^1].Trim();

    private static Proc ParseProc(string p_masked, List<string> p_lits)
    {
        var m = Regex.Match(p_masked, @"^\s*CREATE\s+PROC(?:EDURE)?\s+([\w\[\].]+)(.*)$", IS);
        int asAt = m.Success ? IndexTop(m.Groups[2].Value, "AS") : -1;
        if (asAt < 0) throw new SqlError(102, "Incorrect syntax near 'CREATE PROCEDURE': expected CREATE PROCEDURE name @p type, ... AS BEGIN ... END.");
        string rest = m.Groups[2].Value, head = rest[..asAt].Trim(), body = rest[(asAt + 2)..];
        if (head.StartsWith('(') && head.EndsWith(')')) head = head[1..^1];
        var parameters = new List<Param>();
        foreach (string p in SplitTop(head, ',').Where(p => p.Trim().Length > 0))
        {
            var pm = Regex.Match(p.Trim(), @"^(@\w+)\s+(.+?)(?:\s*=\s*(.+?))?(?:\s+(OUTPUT|OUT))?$", IS);
            if (!pm.Success) throw new SqlError(102, $"Incorrect syntax near '{p.Trim()}'.");
            parameters.Add(new Param(pm.Groups[1].Value, pm.Groups[3].Success ? pm.Groups[3].Value : null, pm.Groups[4].Success));
        }
        var bm = Regex.Match(body, @"^\s*BEGIN\b(.*)\bEND\s*;?\s*$", IS);
        if (bm.Success) body = bm.Groups[1].Value;
        var statements = SplitTop(body, ';').Where(s => s.Trim().Length > 0).ToList();
        return new Proc(NormalizeName(m.Groups[1].Value), parameters, statements, p_lits);
    }

    // ---------------------------------------------------------------- statements

    /// <summary>Runs one statement (masked text). Returns the return value when it is a RETURN.</summary>
    private int? Run(string p_statement, Scope sc, List<StmtOut> p_outs)
    {
        string s = p_statement.Trim();
        if (s.Length == 0) return null;
        _now = NextNow();
        Match m;
        if ((m = Regex.Match(s, @"^DECLARE\s+(.*)$", IS)).Success)
        {
            foreach (string d in SplitTop(m.Groups[1].Value, ','))
            {
                int eq = IndexTop(d, "=");
                // The declared type is ignored: a variable keeps whatever value SQLite produced,
                // with no conversion to that type, and SET at 612 behaves the same way.
                sc.Vars[Regex.Match(d, @"@\w+").Value] = eq < 0 ? DBNull.Value : Eval(d[(eq + 1)..], sc);
            }
            return null;
        }
        if ((m = Regex.Match(s, @"^SET\s+(@\w+)\s*=(.*)$", IS)).Success)
        {
            Declared(sc, m.Groups[1].Value);
            sc.Vars[m.Groups[1].Value] = Eval(m.Groups[2].Value, sc);
            return null;
        }
        // SET NOCOUNT does not suppress row counts here, and SET IDENTITY_INSERT is not needed
        // because SQLite accepts explicit values into an autoincrement key anyway.
        if (Regex.IsMatch(s, @"^SET\s", IS)) return null; // SET NOCOUNT, IDENTITY_INSERT, ...: no-ops
        if ((m = Regex.Match(s, @"^IF\b(.*)$", IS)).Success)
        {
            string rest = m.Groups[1].Value;
            int at = IndexTop(rest, "RETURN");
            // Only the form IF condition RETURN value is supported; SQL Server's IF ... ELSE and
            // BEGIN ... END blocks are not.
            if (at < 0) throw new SqlError(156, "The SQL Server stand-in only takes IF condition RETURN value.");
            object cond = Eval($"CASE WHEN ({rest[..at]}) THEN 1 ELSE 0 END", sc);
            return System.Convert.ToInt64(cond, Inv) != 0 ? ReturnValue(rest[(at + 6)..], sc) : null;
        }
        if ((m = Regex.Match(s, @"^RETURN\b(.*)$", IS)).Success) return ReturnValue(m.Groups[1].Value, sc);
        if ((m = Regex.Match(s, @"^EXEC(?:UTE)?\s*\((.*)\)$", IS)).Success)
        {
            string sql = System.Convert.ToString(Eval(m.Groups[1].Value, sc), Inv);
            sc.RowCount = ExecBatch(sql, null, p_outs);
            return null;
        }
        if ((m = Regex.Match(s, @"^SELECT\s+(@\w+\s*=.*)$", IS)).Success)
        {
            SelectAssign(m.Groups[1].Value, sc);
            return null;
        }
        using var cmd = Command(s, sc);
        using var rd = cmd.ExecuteReader();
        if (rd.FieldCount > 0)
        {
            var rs = ReadResult(rd);
            p_outs.Add(new StmtOut { Rs = rs });
            sc.RowCount = rs.Rows.Count;
            return null;
        }
        byte curCmd = Regex.Match(s, @"^\w+").Value.ToUpperInvariant() switch { "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
        sc.RowCount = curCmd == 0 ? 0 : rd.RecordsAffected;
        if (curCmd != 0) p_outs.Add(new StmtOut { Count = sc.RowCount, Cmd = curCmd });
        return null;
    }

    private static void Declared(Scope sc, string p_name)
    {
        if (!sc.Vars.ContainsKey(p_name)) throw new SqlError(137, $"Must declare the scalar variable \"{p_name}\".");
    }

    private int ReturnValue(string p_expr, Scope sc)
    {
        if (p_expr.Trim().Length == 0) return 0;
        object v = Eval(p_expr, sc);
        return v is DBNull ? 0 : System.Convert.ToInt32(v, Inv);
    }

    /// <summary>SELECT @a = expr, @b = expr [FROM ...]: the first row's values.</summary>
    private void SelectAssign(string p_body, Scope sc)
    {
        int from = IndexTop(p_body, "FROM");
        string list = from < 0 ? p_body : p_body[..from], tail = from < 0 ? "" : p_body[from..];
        var items = SplitTop(list, ',').Select(x => Regex.Match(x, @"^\s*(@\w+)\s*=(.*)$", IS)).ToList();
        foreach (var it in items)
        {
            if (!it.Success) throw new SqlError(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
            Declared(sc, it.Groups[1].Value);
        }
        using var cmd = Command("SELECT " + string.Join(", ", items.Select(i => i.Groups[2].Value)) + " " + tail, sc);
        using var rd = cmd.ExecuteReader();
        long n = 0;
        for (; rd.Read(); n++)
            if (n == 0) for (int i = 0; i < items.Count; i++) sc.Vars[items[i].Groups[1].Value] = rd.GetValue(i);
        sc.RowCount = n;
    }

    private object Eval(string p_expr, Scope sc)
    {
        using var cmd = Command("SELECT " + p_expr, sc);
        using var rd = cmd.ExecuteReader();
        return rd.Read() ? rd.GetValue(0) : DBNull.Value;
    }

    /// <summary>A SQLite command for masked SQL, with the @variables it uses bound.</summary>
    private SqliteCommand Command(string p_masked, Scope sc)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = Unmask(p_masked, sc.Lits);
        var seen = new HashSet<string>();
        foreach (Match m in Regex.Matches(p_masked, @"(?<![\w@$#])@\w+"))
        {
            if (!seen.Add(m.Value)) continue;
            object v;
            if (m.Value.Equals("@__rowcount", StringComparison.OrdinalIgnoreCase)) v = sc.RowCount;
            else if (!sc.Vars.TryGetValue(m.Value, out v)) { cmd.Dispose(); Declared(sc, m.Value); }
            cmd.Parameters.AddWithValue(m.Value, ToDb(v));
        }
        return cmd;
    }

    private static DateTime NextNow()
    {
        while (true)
        {
            long last = Interlocked.Read(ref s_lastNow), now = Math.Max(DateTime.UtcNow.Ticks, last + 1);
            if (Interlocked.CompareExchange(ref s_lastNow, now, last) == last) return new DateTime(now);
        }
    }

    // ---------------------------------------------------------------- T-SQL text

    private static bool IsWord(char c) => char.IsLetterOrDigit(c) || c is '_' or '@' or '#' or '$';

    /// <summary>Takes out comments and replaces 'literals' (N'...' too) with \u0001index\u0001.</summary>
    private static (string, List<string>) Mask(string p_sql)
    {
        var sb = new StringBuilder();
        var lits = new List<string>();
        for (int i = 0; i < p_sql.Length;)
        {
            char c = p_sql[i], next = i + 1 < p_sql.Length ? p_sql[i + 1] : '\0';
            if (c == '\'')
            {
                int j = i + 1;
                while (j < p_sql.Length && !(p_sql[j] == '\'' && (j + 1 >= p_sql.Length || p_sql[j + 1] != '\''))) j += p_sql[j] == '\'' ? 2 : 1;
                if (j >= p_sql.Length) throw new SqlError(105, $"Unclosed quotation mark after the character string '{p_sql[(i + 1)..]}'.");
                if (sb.Length > 0 && sb[^1] is 'N' or 'n' && (sb.Length == 1 || !IsWord(sb[^2]))) sb.Length--;
                sb.Append('\u0001').Append(lits.Count).Append('\u0001');
                lits.Add(p_sql[i..(j + 1)]);
                i = j + 1;
            }
            else if (c == '-' && next == '-')
            {
                while (i < p_sql.Length && p_sql[i] != '\n') i++;
            }
            else if (c == '/' && next == '*')
            {
                int end = p_sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? p_sql.Length : end + 2;
                sb.Append(' ');
            }
            else if (c == '[')
            {
                // A bracketed name ends at the first ], so the escaped ]] that SQL Server allows
                // inside brackets is not supported.
                int end = p_sql.IndexOf(']', i);
                end = end < 0 ? p_sql.Length - 1 : end;
                sb.Append(p_sql, i, end - i + 1);
                i = end + 1;
            }
            else { sb.Append(c); i++; }
        }
        return (sb.ToString(), lits);
    }

    private static string Unmask(string p_masked, List<string> p_lits) =>
        Regex.Replace(p_masked, "\u0001(\\d+)\u0001", m => p_lits[int.Parse(m.Groups[1].Value, Inv)]);

    private static readonly (Regex, string)[] s_rewrites =
    {
        (new Regex(@"(\[dbo\]|\bdbo)\s*\.\s*", RegexOptions.IgnoreCase), ""),
        (new Regex(@"\bWITH\s*\(\s*NOLOCK\s*\)", RegexOptions.IgnoreCase), ""),
        (new Regex(@"\bSCOPE_IDENTITY\s*\(\s*\)", RegexOptions.IgnoreCase), "last_insert_rowid()"),
        (new Regex(@"@@ROWCOUNT\b", RegexOptions.IgnoreCase), "@__rowcount"),
        (new Regex(@"\bISNULL\s*\(", RegexOptions.IgnoreCase), "IFNULL("),
        (new Regex(@"\bINT\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)\s*(NOT\s+NULL\s+)?PRIMARY\s+KEY\b", RegexOptions.IgnoreCase), "INTEGER PRIMARY KEY AUTOINCREMENT"),
        (new Regex(@"\(\s*MAX\s*\)", RegexOptions.IgnoreCase), ""),
    };

    private static string Translate(string p_masked)
    {
        foreach (var (re, to) in s_rewrites) p_masked = re.Replace(p_masked, to);
        return p_masked;
    }

    /// <summary>Splits at p_sep outside parentheses and [brackets] (literals are masked already).</summary>
    private static List<string> SplitTop(string s, char p_sep)
    {
        var parts = new List<string>();
        int depth = 0, start = 0;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '[') { int e = s.IndexOf(']', i); i = e < 0 ? s.Length : e; }
            else if (c == '(') depth++;
            else if (c == ')') depth--;
            else if (c == p_sep && depth == 0) { parts.Add(s[start..i]); start = i + 1; }
        }
        parts.Add(s[start..]);
        return parts;
    }

    /// <summary>Index of a token (a keyword matches whole words only) outside parentheses and brackets.</summary>
    private static int IndexTop(string s, string p_token)
    {
        bool word = char.IsLetter(p_token[0]);
        int depth = 0;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '[') { int e = s.IndexOf(']', i); i = e < 0 ? s.Length : e; continue; }
            if (c == '(') depth++;
            else if (c == ')') depth--;
            if (depth != 0 || string.Compare(s, i, p_token, 0, p_token.Length, StringComparison.OrdinalIgnoreCase) != 0) continue;
            if (!word || ((i == 0 || !IsWord(s[i - 1])) && (i + p_token.Length >= s.Length || !IsWord(s[i + p_token.Length])))) return i;
        }
        return -1;
    }

    // ---------------------------------------------------------------- values and column types

    private static object ToDb(object v) => v switch
    {
        null or DBNull => DBNull.Value,
        _ when v == UseDefault => DBNull.Value,
        bool b => b ? 1L : 0L,
        byte or sbyte or short or ushort or int or uint or long => System.Convert.ToInt64(v, Inv),
        float or double => System.Convert.ToDouble(v, Inv),
        decimal d => (double)d,
        DateTime dt => dt.ToString(DateFormat, Inv),
        DateTimeOffset o => o.ToString(DateFormat + " zzz", Inv),
        TimeSpan t => t.ToString("c", Inv),
        Guid g => g.ToString().ToUpperInvariant(),
        _ => v,
    };

    private ResultSet ReadResult(SqliteDataReader rd)
    {
        int n = rd.FieldCount;
        var rs = new ResultSet { Names = new string[n], Types = new ColType[n], Rows = new List<object[]>() };
        var declared = new ColType?[n];
        System.Data.DataTable schema = null;
        try { schema = rd.GetSchemaTable(); } catch (Exception) { }
        for (int i = 0; i < n; i++)
        {
            rs.Names[i] = rd.GetName(i);
            if (schema?.Rows[i]["IsExpression"] is false) declared[i] = FromDeclared(rd.GetDataTypeName(i), schema.Rows[i]);
        }
        while (rd.Read())
        {
            var row = new object[n];
            rd.GetValues(row);
            rs.Rows.Add(row);
        }
        for (int i = 0; i < n; i++)
        {
            var t = declared[i] ?? Infer(rs.Rows, i);
            var values = new object[rs.Rows.Count];
            while (true)
            {
                try
                {
                    for (int r = 0; r < values.Length; r++) values[r] = To(rs.Rows[r][i], t.Kind);
                    break;
                }
                catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
                {
                    t = new ColType(t.Kind == Kind.Int ? Kind.BigInt : Kind.NVarChar);
                }
            }
            rs.Types[i] = t;
            for (int r = 0; r < values.Length; r++) rs.Rows[r][i] = values[r];
        }
        return rs;
    }

    private ColType? FromDeclared(string p_type, System.Data.DataRow p_schema)
    {
        string t = (p_type ?? "").ToUpperInvariant();
        if (t.Contains("BIGINT")) return new ColType(Kind.BigInt);
        if (t.Contains("INT")) return new ColType(Kind.Int);
        if (t.Contains("BIT") || t.Contains("BOOL")) return new ColType(Kind.Bit);
        if (t.Contains("FLOA") || t.Contains("REAL") || t.Contains("DOUB")) return new ColType(Kind.Float);
        if (t.Contains("DATE") || t.Contains("TIME")) return new ColType(Kind.DateTime2);
        if (t.Contains("CHAR") || t.Contains("TEXT") || t.Contains("CLOB")) return new ColType(Kind.NVarChar);
        if (t.Contains("BLOB") || t.Contains("BINARY") || t.Contains("IMAGE")) return new ColType(Kind.VarBinary);
        if (t.Contains("DEC") || t.Contains("NUMERIC") || t.Contains("MONEY"))
        {
            byte scale = t.Contains("MONEY") ? (byte)4 : (byte)0;
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT type FROM pragma_table_info(@t) WHERE name = @c";
            cmd.Parameters.AddWithValue("@t", p_schema["BaseTableName"]?.ToString() ?? "");
            cmd.Parameters.AddWithValue("@c", p_schema["BaseColumnName"]?.ToString() ?? "");
            var m = Regex.Match(cmd.ExecuteScalar() as string ?? "", @",\s*(\d+)\s*\)");
            if (m.Success) scale = byte.Parse(m.Groups[1].Value, Inv);
            return new ColType(Kind.Decimal, scale);
        }
        return null;
    }

    private static ColType Infer(List<object[]> p_rows, int p_col)
    {
        bool text = false, real = false, integer = false, blob = false, fitsInt = true;
        foreach (var row in p_rows)
        {
            switch (row[p_col])
            {
                case long l: integer = true; fitsInt &= l is >= int.MinValue and <= int.MaxValue; break;
                case double: real = true; break;
                case string: text = true; break;
                case byte[]: blob = true; break;
            }
        }
        if (text || (blob && (real || integer))) return new ColType(Kind.NVarChar);
        if (blob) return new ColType(Kind.VarBinary);
        if (real) return new ColType(Kind.Float);
        if (integer) return new ColType(fitsInt ? Kind.Int : Kind.BigInt);
        return new ColType(Kind.NVarChar);
    }

    /// <summary>Converts a value to a type; when it doesn't fit, changes the type (int → bigint → nvarchar).</summary>
    public static object ConvertOrString(object v, ref ColType t)
    {
        while (true)
        {
            try { return To(v, t.Kind); }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
            {
                t = new ColType(t.Kind == Kind.Int ? Kind.BigInt : Kind.NVarChar);
            }
        }
    }

    private static object To(object v, Kind k)
    {
        if (v is null or DBNull || v == UseDefault) return null;
        switch (k)
        {
            case Kind.Int: return v is string s1 ? int.Parse(s1.Trim(), Inv) : System.Convert.ToInt32(v, Inv);
            case Kind.BigInt: return v is string s2 ? long.Parse(s2.Trim(), Inv) : System.Convert.ToInt64(v, Inv);
            case Kind.Bit:
                if (v is string s3) return s3.Trim() is "1" || s3.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) ? true
                    : s3.Trim() is "0" || s3.Trim().Equals("false", StringComparison.OrdinalIgnoreCase) ? false : throw new FormatException();
                return System.Convert.ToInt64(v, Inv) != 0;
            case Kind.Float: return System.Convert.ToDouble(v, Inv);
            case Kind.Decimal:
                // Decimals travel as double both ways (ToDb turns them into double), so digits
                // beyond about fifteen significant ones are lost, unlike SQL Server's exact
                // decimal.
                return v switch { double d => (decimal)d, string s4 => decimal.Parse(s4, NumberStyles.Float, Inv), _ => System.Convert.ToDecimal(v, Inv) };
            case Kind.DateTime2:
                if (v is DateTime dt) return dt;
                if (v is DateTimeOffset dto) return dto.UtcDateTime;
                if (v is not string s5) throw new InvalidCastException();
                if (DateTime.TryParseExact(s5, DateFormat, Inv, DateTimeStyles.None, out dt)) return dt;
                // A date string not in DateFormat is parsed loosely and taken as UTC.
                return DateTime.Parse(s5, Inv, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            case Kind.VarBinary: return v as byte[] ?? (v is string s6 ? Encoding.UTF8.GetBytes(s6) : throw new InvalidCastException());
            default:
                return v switch
                {
                    string s => s,
                    DateTime d => d.ToString(DateFormat, Inv),
                    double d => d.ToString("R", Inv),
                    bool b => b ? "1" : "0",
                    byte[] b => "0x" + System.Convert.ToHexString(b),
                    IFormattable f => f.ToString(null, Inv),
                    _ => v.ToString(),
                };
        }
    }

    /// <summary>SQLite errors as SQL Server would word the common ones.</summary>
    public static SqlError ToError(Exception ex)
    {
        if (ex is SqlError e) return e;
        string msg = ex is SqliteException se ? se.Message : ex.Message;
        var m = Regex.Match(msg, @"no such table: ([\w.]+)");
        if (m.Success) return new SqlError(208, $"Invalid object name '{m.Groups[1].Value}'.");
        m = Regex.Match(msg, @"no such column: ([\w.\[\]]+)");
        if (m.Success) return new SqlError(207, $"Invalid column name '{m.Groups[1].Value}'.");
        // Every UNIQUE failure maps to 2627 here, whereas SQL Server reports 2601 for a duplicate
        // in a unique index that is not a constraint.
        if (msg.Contains("UNIQUE constraint failed")) return new SqlError(2627, "Violation of PRIMARY KEY or UNIQUE KEY constraint. " + msg);
        return new SqlError(50000, msg);
    }
}
