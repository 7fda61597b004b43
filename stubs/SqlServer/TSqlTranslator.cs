// Stands in for SQL Server: runs the T-SQL that the Quantum Fast Sell programs send on PostgreSQL.
// Plain rules: every table and column name is lower-cased and quoted for PostgreSQL (names stay case-insensitive as in
// SQL Server) and a result column takes the spelling the query wrote; BIT is stored as smallint (so 0/1 compare and mix
// with int as in SQL Server) and every smallint result goes back as bit, so SMALLINT/TINYINT are stored as integer.
// Control flow (IF/ELSE, BEGIN/END, DECLARE, SET @v, SELECT @v = ..., USE, BEGIN TRAN/COMMIT/ROLLBACK) is run here; every other statement is
// translated on its own and sent to PostgreSQL with the variables it uses as $1, $2, ...
using System.Globalization;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace SqlServer;

enum TokKind { Word, Ident, Str, Num, Var, Op }

sealed record Tok(TokKind Kind, string Text)
{
    public string Up => Kind == TokKind.Word ? Text.ToUpperInvariant() : "";
}

// A variable or parameter; type Unknown lets PostgreSQL infer it from where it is used (strings).
sealed class SqlVar
{
    public NpgsqlDbType Type;
    public object Value;
}

sealed class ResultSet
{
    public string[] Names;     // null: the statement gave no result set
    public string[] PgTypes;
    public List<object[]> Rows;
    public long Count = -1;     // -1: no row count
    public byte CurCmd;
}

sealed class TSqlException(string message, int number = 50000) : Exception(message)
{
    public int Number { get; } = number;
}

sealed class TSqlSession : IDisposable
{
    static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "NULL", "IS", "IN", "EXISTS", "LIKE", "BETWEEN", "CASE", "WHEN",
        "THEN", "ELSE", "END", "AS", "ON", "JOIN", "INNER", "LEFT", "RIGHT", "OUTER", "FULL", "CROSS", "ORDER", "BY",
        "GROUP", "HAVING", "ASC", "DESC", "DISTINCT", "UNION", "ALL", "INSERT", "INTO", "VALUES", "UPDATE", "SET",
        "DELETE", "CREATE", "TABLE", "ALTER", "ADD", "COLUMN", "DROP", "PRIMARY", "KEY", "FOREIGN", "REFERENCES",
        "DEFAULT", "CONSTRAINT", "UNIQUE", "CHECK", "ESCAPE", "TRUNCATE", "IF", "EXCEPT", "INTERSECT"
    };

    /// <summary>
    /// WHILE, EXEC, EXECUTE and RETURN only mark where the previous statement ends. Statement has
    /// no case for them, so Plain rejects them with error 102, where SQL Server runs them.
    /// </summary>
    static readonly HashSet<string> Starters = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "IF", "ELSE", "BEGIN", "END", "DECLARE", "SET", "CREATE", "ALTER", "DROP",
        "USE", "PRINT", "EXEC", "EXECUTE", "COMMIT", "ROLLBACK", "TRUNCATE", "RETURN", "WHILE", "GO"
    };

    static readonly HashSet<string> Prepared = new(StringComparer.OrdinalIgnoreCase);   // databases this process made ready
    static readonly object DbLock = new();

    readonly string pgBase;
    readonly bool recreate;
    readonly HashSet<string> loaded = new();
    string pgDatabase;
    NpgsqlConnection pg;
    long rowCount;
    Dictionary<string, SqlVar> vars = new(StringComparer.OrdinalIgnoreCase);
    List<Tok> t = new();
    int pos;
    readonly List<string> used = new();
    readonly List<(string Name, string Column)> setVars = new();

    public string Database { get; private set; }
    public string LoginDatabase { get; }
    public bool InTransaction { get; private set; }
    public List<ResultSet> Results { get; private set; } = new();
    public string LastSql { get; private set; }

    // recreate: drop and make anew each database the first time this session uses it (--load).
    public TSqlSession(string pgBase, string database, bool recreate)
    {
        this.pgBase = pgBase;
        this.recreate = recreate;
        LoginDatabase = database;
        Use(database);
    }

    public void Dispose() => pg?.Dispose();

    public void Execute(string sql, Dictionary<string, SqlVar> parameters)
    {
        Results = new List<ResultSet>();
        if (pg.State != System.Data.ConnectionState.Open)
            Reopen();
        try
        {
            Run(sql, parameters);
        }
        catch (Exception e) when (!InTransaction && Results.Count == 0 && IsBroken(e))
        {
            // The PostgreSQL session went away (e.g. a schema load dropped the database): open it again once.
            Reopen();
            Run(sql, parameters);
        }
    }

    // While a schema load makes the database anew it is missing for a moment: wait for it (5 s at most).
    void Reopen()
    {
        pg.Dispose();
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                pg = Open(pgDatabase);
                return;
            }
            catch (PostgresException e) when (e.SqlState == "3D000" && attempt < 25)
            {
                Thread.Sleep(200);
            }
        }
    }

    static bool IsBroken(Exception e) =>
        e is NpgsqlException && (e is not PostgresException p || p.SqlState.StartsWith("57P") || p.SqlState.StartsWith("08"));

    void Run(string sql, Dictionary<string, SqlVar> parameters)
    {
        Results = new List<ResultSet>();
        vars = new Dictionary<string, SqlVar>(parameters, StringComparer.OrdinalIgnoreCase);
        t = Tokenize(sql);
        pos = 0;
        while (pos < t.Count)
            Statement(true);
    }

    public void Begin()
    {
        Command("BEGIN");
        InTransaction = true;
    }

    public void Commit()
    {
        InTransaction = false;
        Command("COMMIT");
    }

    public void Rollback()
    {
        InTransaction = false;
        Command("ROLLBACK");
    }

    // sp_reset_connection: a pooled client connection starts again clean.
    public void Reset()
    {
        if (InTransaction)
            Rollback();
        if (!string.Equals(Database, LoginDatabase, StringComparison.OrdinalIgnoreCase))
            Use(LoginDatabase);
    }

    void Command(string sql)
    {
        using var cmd = new NpgsqlCommand(sql, pg);
        cmd.ExecuteNonQuery();
    }

    // ---- databases ----

    public void Use(string name)
    {
        if (InTransaction)
            throw new TSqlException("USE is not allowed inside a transaction.", 226);
        string pgName = EnsureDatabase(name);
        var conn = Open(pgName);
        pg?.Dispose();
        pg = conn;
        pgDatabase = pgName;
        Database = name;
    }

    NpgsqlConnection Open(string pgName)
    {
        var csb = new NpgsqlConnectionStringBuilder(pgBase) { Database = pgName, Pooling = false, Timezone = TimeZoneInfo.Local.Id, IncludeErrorDetail = true };
        var conn = new NpgsqlConnection(csb.ConnectionString);
        conn.Open();
        return conn;
    }

    // SQL Server's master is PostgreSQL's postgres database; any other name is made when missing.
    string EnsureDatabase(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Equals("master", StringComparison.OrdinalIgnoreCase))
            name = "postgres";
        lock (DbLock)
        {
            string existing = Lookup(name);
            bool fresh = recreate && name != "postgres" && loaded.Add(name.ToLowerInvariant());
            if (existing != null && fresh)
            {
                Admin("DROP DATABASE \"" + existing.Replace("\"", "\"\"") + "\" WITH (FORCE)");
                existing = null;
            }
            bool created = existing == null;
            existing ??= Create(name);
            if (created || !Prepared.Contains(existing))
            {
                using var conn = Open(existing);
                // The helpers follow SQL Server only in part. object_id ignores its type argument
                // and any database or schema written before the last dot. col_length reports n*2
                // bytes for varchar(n), as for nvarchar(n). serverproperty knows three properties,
                // each with a fixed answer. scope_identity returns the session's lastval, the last
                // value any sequence gave in it, not the last identity made in the current scope.
                using var cmd = new NpgsqlCommand(HelperSql, conn);
                cmd.ExecuteNonQuery();
                Prepared.Add(existing);
            }
            return existing;
        }
    }

    string Lookup(string name)
    {
        using var conn = Open("postgres");
        using var cmd = new NpgsqlCommand("SELECT datname FROM pg_database WHERE lower(datname) = lower($1)", conn);
        cmd.Parameters.Add(new NpgsqlParameter { Value = name });
        return cmd.ExecuteScalar() as string;
    }

    string Create(string name)
    {
        try
        {
            Admin("CREATE DATABASE \"" + name.Replace("\"", "\"\"") + "\"");
        }
        catch (PostgresException e) when (e.SqlState == "42P04")   // made meanwhile by the other process (listener or load)
        {
        }
        return name;
    }

    void Admin(string sql)
    {
        using var conn = Open("postgres");
        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.ExecuteNonQuery();
    }

    // What SQL Server has and PostgreSQL lacks: sys views, OBJECT_ID, COL_LENGTH, SERVERPROPERTY (EF6 asks it),
    // SCOPE_IDENTITY and + on strings. Names in the sys views compare case-insensitively (citext).
    const string HelperSql = """
        BEGIN;
        SELECT pg_advisory_xact_lock(14330);
        CREATE EXTENSION IF NOT EXISTS citext;
        CREATE SCHEMA IF NOT EXISTS sys;
        CREATE OR REPLACE VIEW sys.tables AS SELECT c.oid::int AS object_id, c.relname::citext AS name
          FROM pg_class c WHERE c.relkind IN ('r', 'p') AND c.relnamespace = 'public'::regnamespace;
        CREATE OR REPLACE VIEW sys.columns AS SELECT a.attrelid::int AS object_id, a.attname::citext AS name, a.attnum::int AS column_id
          FROM pg_attribute a JOIN pg_class c ON c.oid = a.attrelid
          WHERE a.attnum > 0 AND NOT a.attisdropped AND c.relnamespace = 'public'::regnamespace;
        CREATE OR REPLACE FUNCTION object_id(n text, t text DEFAULT NULL) RETURNS int LANGUAGE sql STABLE AS
          $$SELECT c.oid::int FROM pg_class c WHERE c.relnamespace = 'public'::regnamespace AND c.relkind IN ('r', 'p', 'v')
            AND c.relname = lower(regexp_replace(translate(n, '[]"', ''), '^.*\.', ''))$$;
        CREATE OR REPLACE FUNCTION col_length(t text, c text) RETURNS int LANGUAGE sql STABLE AS
          $$SELECT CASE WHEN a.atttypid = 'text'::regtype THEN -1 WHEN a.atttypmod > 4 THEN (a.atttypmod - 4) * 2 ELSE a.attlen END
            FROM pg_attribute a WHERE a.attrelid = object_id(t) AND a.attname = lower(c) AND NOT a.attisdropped$$;
        CREATE OR REPLACE FUNCTION serverproperty(p text) RETURNS text LANGUAGE sql IMMUTABLE AS
          $$SELECT CASE lower(p) WHEN 'engineedition' THEN '3' WHEN 'productversion' THEN '11.0.3128.0' WHEN 'edition' THEN 'Standard Edition' END$$;
        CREATE OR REPLACE FUNCTION scope_identity() RETURNS numeric LANGUAGE plpgsql AS
          $$BEGIN RETURN lastval(); EXCEPTION WHEN others THEN RETURN NULL; END$$;
        DO $$BEGIN CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat); EXCEPTION WHEN others THEN NULL; END$$;
        COMMIT;
        """;

    // ---- tokens ----

    static List<Tok> Tokenize(string s)
    {
        var list = new List<Tok>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            char next = i + 1 < s.Length ? s[i + 1] : '\0';
            if (char.IsWhiteSpace(c))
            {
                i++;
            }
            else if (c == '-' && next == '-')
            {
                while (i < s.Length && s[i] != '\n')
                    i++;
            }
            else if (c == '/' && next == '*')
            {
                int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = e < 0 ? s.Length : e + 2;
            }
            else if (c == '\'' || ((c == 'N' || c == 'n') && next == '\''))
            {
                i += c == '\'' ? 1 : 2;
                var sb = new StringBuilder();
                while (true)
                {
                    if (i >= s.Length)
                        throw new TSqlException("Unclosed quotation mark after the character string '" + sb + "'.", 105);
                    if (s[i] == '\'' && i + 1 < s.Length && s[i + 1] == '\'')
                    {
                        sb.Append('\'');
                        i += 2;
                    }
                    else if (s[i] == '\'')
                    {
                        i++;
                        break;
                    }
                    else
                    {
                        sb.Append(s[i++]);
                    }
                }
                list.Add(new Tok(TokKind.Str, sb.ToString()));
            }
            else if (c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : '"';
                var sb = new StringBuilder();
                i++;
                while (i < s.Length && !(s[i] == close && (i + 1 >= s.Length || s[i + 1] != close)))
                {
                    if (s[i] == close)
                        i++;
                    sb.Append(s[i++]);
                }
                i++;
                list.Add(new Tok(TokKind.Ident, sb.ToString()));
            }
            else if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
            {
                // A word that starts with # is taken as a plain table name. So #t becomes an
                // ordinary table "#t" in the PostgreSQL database that outlives the session, unlike
                // a SQL Server temporary table.
                int start = i;
                i++;
                if (c == '@' && next == '@')
                    i++;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '#' || s[i] == '$' || s[i] == '@'))
                    i++;
                list.Add(new Tok(c == '@' ? TokKind.Var : TokKind.Word, s.Substring(start, i - start)));
            }
            else if (char.IsDigit(c) || (c == '.' && char.IsDigit(next)))
            {
                int start = i;
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.'))
                    i++;
                if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
                {
                    i++;
                    if (i < s.Length && (s[i] == '+' || s[i] == '-'))
                        i++;
                    while (i < s.Length && char.IsDigit(s[i]))
                        i++;
                }
                list.Add(new Tok(TokKind.Num, s.Substring(start, i - start)));
            }
            else
            {
                string two = s.Substring(i, Math.Min(2, s.Length - i));
                string op = two is "<>" or "<=" or ">=" or "!=" or "!<" or "!>" ? two : c.ToString();
                list.Add(new Tok(TokKind.Op, op));
                i += op.Length;
            }
        }
        return list;
    }

    string Up(int i) => i >= 0 && i < t.Count ? t[i].Up : "";

    bool IsOp(int i, string op) => i >= 0 && i < t.Count && t[i].Kind == TokKind.Op && t[i].Text == op;

    int Match(int open)
    {
        int depth = 0;
        for (int i = open; i < t.Count; i++)
        {
            if (IsOp(i, "("))
                depth++;
            else if (IsOp(i, ")") && --depth == 0)
                return i;
        }
        throw new TSqlException("Incorrect syntax: '(' is not closed.", 102);
    }

    // Ranges between the commas at depth 0.
    List<(int From, int To)> SplitCommas(int from, int to)
    {
        var list = new List<(int, int)>();
        int start = from;
        for (int i = from; i < to; i++)
        {
            if (IsOp(i, "("))
                i = Match(i);
            else if (IsOp(i, ","))
            {
                list.Add((start, i));
                start = i + 1;
            }
        }
        if (to > start)
            list.Add((start, to));
        return list;
    }

    int Find(string word, int from, int to)
    {
        for (int i = from; i < to; i++)
        {
            if (IsOp(i, "("))
                i = Match(i);
            else if (Up(i) == word)
                return i;
        }
        return -1;
    }

    // Where the statement that begins at start (or the IF condition that begins there) ends: at a ';' or at the next
    // statement's first word at depth 0 (batches need no semicolons).
    int FindEnd(int start, bool condition)
    {
        string first = condition ? "" : Up(start);
        bool seenSet = false, seenRows = false;
        int caseDepth = 0;
        for (int i = condition ? start : start + 1; i < t.Count; i++)
        {
            if (IsOp(i, "("))
            {
                i = Match(i);
                continue;
            }
            if (IsOp(i, ";"))
                return i;
            string u = Up(i);
            if (u == "CASE")
            {
                caseDepth++;
                continue;
            }
            if (u == "END" && caseDepth > 0)
            {
                caseDepth--;
                continue;
            }
            if (u == "VALUES")
                seenRows = true;
            if (caseDepth > 0 || !Starters.Contains(u))
                continue;
            string prev = Up(i - 1);
            if (u == "SELECT" && (prev is "UNION" or "ALL" or "EXCEPT" or "INTERSECT" or "AS" || (first == "INSERT" && !seenRows)))
            {
                seenRows = true;
                continue;
            }
            if (u == "SET" && ((first == "UPDATE" && !seenSet) || prev is "DELETE" or "UPDATE"))
            {
                seenSet = true;
                continue;
            }
            if (u is "DELETE" or "UPDATE" && prev == "ON")
                continue;
            if (u is "ALTER" or "DROP" && Up(i + 1) is "COLUMN" or "CONSTRAINT")
                continue;
            if (u == "IF" && prev is "TABLE" or "VIEW" or "INDEX" or "DROP")
                continue;
            return i;
        }
        return t.Count;
    }

    // ---- statements ----

    void Statement(bool run)
    {
        while (IsOp(pos, ";"))
            pos++;
        if (pos >= t.Count)
            return;
        switch (Up(pos))
        {
            case "IF":
            {
                int end = FindEnd(pos + 1, true);
                bool cond = run && Condition(pos + 1, end);
                pos = end;
                Statement(run && cond);
                while (IsOp(pos, ";"))
                    pos++;
                if (Up(pos) == "ELSE")
                {
                    pos++;
                    Statement(run && !cond);
                }
                return;
            }
            // Only one level of transaction is kept. A nested BEGIN TRAN sends BEGIN again and
            // @@TRANCOUNT stays 1, and the first COMMIT ends the whole transaction. SQL Server
            // instead counts the nesting and commits only when the count returns to 0.
            case "BEGIN" when Up(pos + 1) is "TRAN" or "TRANSACTION":
                pos += 2;
                if (run)
                    Begin();
                return;
            case "COMMIT":
            case "ROLLBACK":
            {
                bool commit = Up(pos) == "COMMIT";
                pos += Up(pos + 1) is "TRAN" or "TRANSACTION" or "WORK" ? 2 : 1;
                if (!run)
                    return;
                if (!InTransaction)
                    throw new TSqlException("The " + (commit ? "COMMIT" : "ROLLBACK") + " TRANSACTION request has no corresponding BEGIN TRANSACTION.", commit ? 3902 : 3903);
                if (commit)
                    Commit();
                else
                    Rollback();
                return;
            }
            case "BEGIN":
                pos++;
                while (true)
                {
                    while (IsOp(pos, ";"))
                        pos++;
                    if (pos >= t.Count || Up(pos) == "END")
                        break;
                    Statement(run);
                }
                if (pos >= t.Count)
                    throw new TSqlException("Incorrect syntax: BEGIN without END.", 102);
                pos++;
                return;
            case "DECLARE":
                Declare(run);
                return;
            case "SET":
            {
                int end = FindEnd(pos, false);
                if (run && pos + 2 < end && t[pos + 1].Kind == TokKind.Var && IsOp(pos + 2, "="))
                {
                    var v = Var(t[pos + 1].Text);
                    v.Value = Coerce(Eval(pos + 3, end), v.Type);
                }
                // other SET options (NOCOUNT, ANSI_NULLS, XACT_ABORT, ...) change nothing here
                pos = end;
                return;
            }
            case "USE":
            {
                string name = t[pos + 1].Text;
                pos += 2;
                if (run)
                    Use(name);
                return;
            }
            case "PRINT":
                // PRINT sends no message to the client, unlike SQL Server.
                pos = FindEnd(pos, false);
                return;
            case "ELSE":
            case "END":
                throw new TSqlException("Incorrect syntax near the keyword '" + t[pos].Text + "'.", 156);
            default:
            {
                int end = FindEnd(pos, false);
                if (run)
                    Plain(pos, end);
                pos = end;
                return;
            }
        }
    }

    void Declare(bool run)
    {
        int end = FindEnd(pos, false);
        pos++;
        while (pos < end)
        {
            string name = t[pos++].Text;
            if (Up(pos) == "AS")
                pos++;
            // DECLARE @t TABLE (...) and DECLARE c CURSOR are not read: ReadType throws error 2715
            // for TABLE and CURSOR.
            var (_, type, next) = ReadType(pos);
            pos = next;
            object value = null;
            if (IsOp(pos, "="))
            {
                int e = SplitCommas(pos + 1, end)[0].To;
                if (run)
                    value = Eval(pos + 1, e);
                pos = e;
            }
            // A string variable keeps its whole value on DECLARE or SET. A declared length such as
            // varchar(3) is neither enforced nor padded, where SQL Server cuts 'abcdef' to 'abc'.
            if (run)
                vars[name] = new SqlVar { Type = type, Value = Coerce(value, type) };
            if (IsOp(pos, ","))
                pos++;
        }
        pos = end;
    }

    SqlVar Var(string name) =>
        vars.TryGetValue(name, out var v) ? v : throw new TSqlException("Must declare the scalar variable \"" + name + "\".", 137);

    bool Condition(int from, int to) => Convert.ToInt32(Scalar("SELECT CASE WHEN " + Translate(from, to) + " THEN 1 ELSE 0 END")) == 1;

    object Eval(int from, int to) => Scalar("SELECT " + Translate(from, to));

    object Scalar(string sql)
    {
        var rs = Query(sql);
        return rs.Rows is { Count: > 0 } ? rs.Rows[0][0] : null;
    }

    void Plain(int from, int to)
    {
        used.Clear();
        string first = Up(from);
        if (first == "SELECT" && IsAssignment(from))
        {
            AssignSelect(from, to);
            return;
        }
        string sql;
        if (first == "CREATE" && Up(from + 1) == "TABLE")
            sql = CreateTable(from, to);
        else if (first == "ALTER" && Up(from + 1) == "TABLE")
            sql = AlterTable(from, to);
        else if (first == "UPDATE")
        {
            setVars.Clear();
            sql = Update(from, to);
            if (setVars.Count > 0)
                sql += " RETURNING " + string.Join(", ", setVars.Select(v => Quote(v.Column)));
        }
        else if (first == "INSERT")
            sql = "INSERT " + (Up(from + 1) == "INTO" ? "" : "INTO ") + Translate(from + 1, to);
        else if (first == "DELETE")
            sql = "DELETE " + (Up(from + 1) == "FROM" ? "" : "FROM ") + Translate(from + 1, to);
        else if (first is "SELECT" or "DROP" or "TRUNCATE" || IsOp(from, "("))
            sql = Translate(from, to);
        else
            throw new TSqlException("The statement '" + t[from].Text + " ...' is not supported by this SQL Server stand-in.", 102);

        var rs = Query(sql);
        if (first == "UPDATE" && setVars.Count > 0)
        {
            // SET @v = column = expr: @v takes the column's new value (of the last row updated); no result set is sent.
            AssignLastRow(setVars.Select(v => v.Name).ToList(), rs);
            rs.Names = null;
        }
        rs.CurCmd = first switch { "SELECT" => 0xC1, "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
        if (rs.Names != null)
            rs.Names = ColumnNames(from, to, rs.Names);
        else if (rs.CurCmd == 0)
            rs.Count = -1;
        Results.Add(rs);
    }

    // SQL Server names a result column as the query wrote it (alias or column); PostgreSQL gives it lower-cased.
    string[] ColumnNames(int from, int to, string[] pgNames)
    {
        var spelling = new Dictionary<string, string>();
        for (int i = from; i < to; i++)
        {
            if (t[i].Kind is not (TokKind.Word or TokKind.Ident) || IsOp(i + 1, "(") || (t[i].Kind == TokKind.Word && Keywords.Contains(t[i].Text)))
                continue;
            string key = t[i].Text.ToLowerInvariant();
            if (Up(i - 1) == "AS" || !spelling.ContainsKey(key))
                spelling[key] = t[i].Text;
        }
        // A column whose name the query never spells, such as one coming from SELECT *, gets the
        // name "" here, where SQL Server reports the table's column name.
        return pgNames.Select(n => spelling.TryGetValue(n, out var s) ? s : "").ToArray();
    }

    bool IsAssignment(int from)
    {
        int i = from + 1;
        if (Up(i) == "TOP")
            i = IsOp(i + 1, "(") ? Match(i + 1) + 1 : i + 2;
        return i < t.Count && t[i].Kind == TokKind.Var && IsOp(i + 1, "=");
    }

    // SELECT @a = expr, @b = expr FROM ...: the variables take the last row's values (unchanged when there is none).
    void AssignSelect(int from, int to)
    {
        var names = new List<string>();
        var tokens = new List<Tok> { t[from] };
        int i = from + 1;
        if (Up(i) == "TOP")
        {
            int e = IsOp(i + 1, "(") ? Match(i + 1) + 1 : i + 2;
            tokens.AddRange(t.GetRange(i, e - i));
            i = e;
        }
        int listEnd = Find("FROM", i, to);
        if (listEnd < 0)
            listEnd = to;
        foreach (var (a, b) in SplitCommas(i, listEnd))
        {
            int s = a;
            if (t[a].Kind == TokKind.Var && IsOp(a + 1, "="))
            {
                names.Add(t[a].Text);
                s = a + 2;
            }
            if (s != a && names.Count > 1)
                tokens.Add(new Tok(TokKind.Op, ","));
            tokens.AddRange(t.GetRange(s, b - s));
        }
        tokens.AddRange(t.GetRange(listEnd, to - listEnd));
        var saved = t;
        t = tokens;
        string sql;
        try
        {
            sql = Translate(0, t.Count);
        }
        finally
        {
            t = saved;
        }
        AssignLastRow(names, Query(sql));
    }

    // The variables take the last row's values, in order (unchanged when there is none).
    void AssignLastRow(List<string> names, ResultSet rs)
    {
        if (rs.Rows.Count > 0)
        {
            var last = rs.Rows[^1];
            for (int k = 0; k < names.Count; k++)
            {
                var v = Var(names[k]);
                v.Value = Coerce(last[k], v.Type);
            }
        }
    }

    // In a transaction a failed statement undoes only itself, as in SQL Server (PostgreSQL would abort the transaction).
    ResultSet Query(string sql)
    {
        if (!InTransaction)
            return QueryOnce(sql);
        Command("SAVEPOINT statement");
        try
        {
            return QueryOnce(sql);
        }
        catch (PostgresException)
        {
            Command("ROLLBACK TO SAVEPOINT statement");
            throw;
        }
    }

    ResultSet QueryOnce(string sql)
    {
        LastSql = sql;
        using var cmd = new NpgsqlCommand(sql, pg);
        foreach (string name in used)
        {
            var v = vars[name];
            cmd.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = v.Type, Value = v.Value ?? DBNull.Value });
        }
        used.Clear();
        using var r = cmd.ExecuteReader();
        var rs = new ResultSet();
        if (r.FieldCount > 0)
        {
            rs.Names = new string[r.FieldCount];
            rs.PgTypes = new string[r.FieldCount];
            for (int i = 0; i < r.FieldCount; i++)
            {
                rs.Names[i] = r.GetName(i);
                rs.PgTypes[i] = r.GetDataTypeName(i);
            }
            rs.Rows = new List<object[]>();
            while (r.Read())
            {
                var row = new object[r.FieldCount];
                for (int i = 0; i < row.Length; i++)
                    row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                rs.Rows.Add(row);
            }
            rs.Count = rs.Rows.Count;
        }
        else
        {
            rs.Count = r.RecordsAffected;
        }
        rowCount = Math.Max(rs.Count, 0);
        return rs;
    }

    static object Coerce(object v, NpgsqlDbType type)
    {
        if (v == null || v is DBNull)
            return null;
        var c = CultureInfo.InvariantCulture;
        // Conversion to int or bigint rounds through Convert, so 2.7 gives 3 and 2.5 gives 2. SQL
        // Server truncates decimals instead, so 2.7 gives 2 there.
        return type switch
        {
            NpgsqlDbType.Integer => Convert.ToInt32(v, c),
            NpgsqlDbType.Bigint => Convert.ToInt64(v, c),
            NpgsqlDbType.Smallint => (short)(Convert.ToDecimal(v, c) != 0 ? 1 : 0),
            NpgsqlDbType.Numeric => Convert.ToDecimal(v, c),
            NpgsqlDbType.Double => Convert.ToDouble(v, c),
            NpgsqlDbType.Timestamp => DateTime.SpecifyKind(Convert.ToDateTime(v, c), DateTimeKind.Unspecified),
            NpgsqlDbType.Unknown => v as string ?? Convert.ToString(v, c),
            _ => v
        };
    }

    // ---- types ----

    (string Pg, NpgsqlDbType Type, int Next) ReadType(int i)
    {
        string name = t[i].Text.ToLowerInvariant();
        i++;
        string arg = null;
        if (IsOp(i, "("))
        {
            int close = Match(i);
            arg = string.Concat(t.GetRange(i + 1, close - i - 1).Select(x => x.Text)).ToLowerInvariant();
            i = close + 1;
        }
        var (pg, type) = MapType(name, arg);
        return (pg, type, i);
    }

    /// <summary>
    /// Widths differ from SQL Server. tinyint and smallint become integer with no range check,
    /// float(n) is always double precision whatever n is, and datetime keeps exact milliseconds
    /// instead of SQL Server's steps of about 3.33 ms.
    /// </summary>
    static (string, NpgsqlDbType) MapType(string name, string arg) => name switch
    {
        "int" or "integer" or "smallint" or "tinyint" => ("integer", NpgsqlDbType.Integer),
        "bigint" => ("bigint", NpgsqlDbType.Bigint),
        "bit" => ("smallint", NpgsqlDbType.Smallint),
        "decimal" or "numeric" => ("numeric(" + (arg ?? "18,0") + ")", NpgsqlDbType.Numeric),
        "money" => ("numeric(19,4)", NpgsqlDbType.Numeric),
        "float" => ("double precision", NpgsqlDbType.Double),
        "datetime" => ("timestamp(3)", NpgsqlDbType.Timestamp),
        "datetime2" => ("timestamp", NpgsqlDbType.Timestamp),
        "nvarchar" or "varchar" => (arg == null || arg == "max" ? "text" : "varchar(" + arg + ")", NpgsqlDbType.Unknown),
        "nchar" or "char" => ("char(" + (arg ?? "1") + ")", NpgsqlDbType.Unknown),
        "ntext" or "text" => ("text", NpgsqlDbType.Unknown),
        _ => throw new TSqlException("Type '" + name + "' is not supported by this SQL Server stand-in.", 2715)
    };

    // ---- translation of one statement or expression ----

    string Translate(int from, int to)
    {
        used.Clear();
        return Tr(from, to);
    }

    string Tr(int from, int to)
    {
        var sb = new StringBuilder();
        string limit = null;
        for (int i = from; i < to; i++)
        {
            var k = t[i];
            switch (k.Kind)
            {
                case TokKind.Str:
                    Emit(sb, "'" + k.Text.Replace("'", "''") + "'");
                    break;
                case TokKind.Num:
                    Emit(sb, k.Text);
                    break;
                case TokKind.Var:
                    Emit(sb, VarRef(k.Text));
                    break;
                case TokKind.Op:
                    if (k.Text == "(")
                    {
                        int close = Match(i);
                        Emit(sb, "(" + Tr(i + 1, close) + ")");
                        i = close;
                    }
                    else
                    {
                        Emit(sb, k.Text switch { "!=" => "<>", "!<" => ">=", "!>" => "<=", _ => k.Text });
                    }
                    break;
                case TokKind.Ident:
                    i = Name(sb, i);
                    break;
                default:
                {
                    string u = k.Up;
                    if (IsOp(i + 1, "(") && !(Up(i - 1) is "INTO" or "TABLE" or "REFERENCES" or "JOIN" or "FROM" or "UPDATE" or "ON"
                                              || (Up(i - 1) == "INSERT" && !Keywords.Contains(u))))
                    {
                        i = Function(sb, i);
                    }
                    else if (u == "SELECT")
                    {
                        Emit(sb, "SELECT");
                        if (Up(i + 1) == "DISTINCT")
                        {
                            Emit(sb, "DISTINCT");
                            i++;
                        }
                        if (Up(i + 1) == "TOP")
                        {
                            if (IsOp(i + 2, "("))
                            {
                                int close = Match(i + 2);
                                limit = Tr(i + 3, close);
                                i = close;
                            }
                            else
                            {
                                limit = Tr(i + 2, i + 3);
                                i += 2;
                            }
                        }
                    }
                    else if (u is "OUTER" or "CROSS" && Up(i + 1) == "APPLY" && IsOp(i + 2, "("))
                    {
                        int close = Match(i + 2);
                        Emit(sb, (u == "OUTER" ? "LEFT" : "CROSS") + " JOIN LATERAL (" + Tr(i + 3, close) + ")");
                        i = close;
                        if (Up(i + 1) == "AS")
                            i++;
                        Emit(sb, Quote(t[++i].Text));
                        if (u == "OUTER")
                            Emit(sb, "ON TRUE");
                    }
                    else if (Keywords.Contains(u))
                    {
                        Emit(sb, u);
                    }
                    else
                    {
                        i = Name(sb, i);
                    }
                    break;
                }
            }
        }
        if (limit != null)
            sb.Append(" LIMIT ").Append(limit);
        return sb.ToString();
    }

    static void Emit(StringBuilder sb, string s)
    {
        if (sb.Length > 0 && sb[^1] != '.' && s != "." && s != "," && s != ")")
            sb.Append(' ');
        sb.Append(s);
    }

    static string Quote(string name) => "\"" + name.ToLowerInvariant().Replace("\"", "\"\"") + "\"";

    // a, [a].[b], dbo.T, Db.dbo.T, sys.tables, t.*: dbo and what stands before it are dropped (one schema in PostgreSQL).
    int Name(StringBuilder sb, int i)
    {
        var parts = new List<string> { t[i].Text };
        while (IsOp(i + 1, ".") && i + 2 < t.Count && (t[i + 2].Kind is TokKind.Word or TokKind.Ident || IsOp(i + 2, "*")))
        {
            parts.Add(t[i + 2].Text);
            i += 2;
        }
        int dbo = parts.FindLastIndex(p => p.Equals("dbo", StringComparison.OrdinalIgnoreCase));
        if (dbo >= 0 && dbo < parts.Count - 1)
            parts.RemoveRange(0, dbo + 1);
        Emit(sb, string.Join(".", parts.Select((p, n) =>
            p == "*" ? "*" : n == 0 && parts.Count > 1 && p.Equals("sys", StringComparison.OrdinalIgnoreCase) ? "sys" : Quote(p))));
        return i;
    }

    string VarRef(string name)
    {
        if (name.StartsWith("@@"))
        {
            return name.ToUpperInvariant() switch
            {
                "@@ROWCOUNT" => rowCount.ToString(CultureInfo.InvariantCulture),
                "@@TRANCOUNT" => InTransaction ? "1" : "0",
                _ => throw new TSqlException(name + " is not supported by this SQL Server stand-in.", 137)
            };
        }
        Var(name);
        string key = name.ToLowerInvariant();
        int index = used.IndexOf(key);
        if (index < 0)
        {
            used.Add(key);
            index = used.Count - 1;
        }
        return "$" + (index + 1);
    }

    int Function(StringBuilder sb, int i)
    {
        string name = t[i].Up;
        int close = Match(i + 1);
        var args = SplitCommas(i + 2, close);
        string A(int n) => n < args.Count ? Tr(args[n].From, args[n].To) : throw new TSqlException(name + " needs more arguments.", 174);
        string s;
        switch (name)
        {
            case "ISNULL":
                // COALESCE takes its type from both arguments, so the result is not cut to the
                // first argument's type as with SQL Server's ISNULL. There, ISNULL(@c, 'abcdef')
                // with @c char(2) and null gives 'ab'.
                s = "COALESCE(" + A(0) + ", " + A(1) + ")";
                break;
            case "GETDATE":
                s = "CAST(clock_timestamp() AS timestamp(3))";
                break;
            case "DATEADD":
            {
                // Only the listed units are known. quarter, dayofyear, weekday and millisecond,
                // which SQL Server accepts, raise error 155 here.
                string unit = t[args[0].From].Text.ToLowerInvariant() switch
                {
                    "year" or "yy" or "yyyy" => "year",
                    "month" or "mm" or "m" => "month",
                    "week" or "wk" or "ww" => "week",
                    "day" or "dd" or "d" => "day",
                    "hour" or "hh" => "hour",
                    "minute" or "mi" or "n" => "minute",
                    "second" or "ss" or "s" => "second",
                    var other => throw new TSqlException("DATEADD unit " + other + " is not supported.", 155)
                };
                s = "(" + A(2) + " + (" + A(1) + ") * INTERVAL '1 " + unit + "')";
                break;
            }
            case "CAST":
            {
                int asWord = -1;
                for (int j = args[0].From; j < args[0].To; j++)
                {
                    if (IsOp(j, "("))
                        j = Match(j);
                    else if (Up(j) == "AS")
                        asWord = j;
                }
                if (asWord < 0)
                    throw new TSqlException("Incorrect syntax near 'CAST'.", 102);
                s = "CAST(" + Tr(args[0].From, asWord) + " AS " + ReadType(asWord + 1).Pg + ")";
                break;
            }
            case "CONVERT":
            {
                // Only styles 112 and 114 change the output. Any other style is dropped and the
                // value is plainly cast, so style 104 does not give dd.mm.yyyy as it does in SQL
                // Server.
                string style = args.Count > 2 ? t[args[2].From].Text : null;
                string type = ReadType(args[0].From).Pg;
                s = style switch
                {
                    "112" => "to_char(" + A(1) + ", 'YYYYMMDD')",
                    "114" => "to_char(" + A(1) + ", 'HH24:MI:SS:MS')",
                    _ => "CAST(" + A(1) + " AS " + type + ")"
                };
                break;
            }
            case "LEN":
                s = "length(rtrim(CAST(" + A(0) + " AS text)))";
                break;
            case "LTRIM":
            case "RTRIM":
                s = name.ToLowerInvariant() + "(CAST(" + A(0) + " AS text))";
                break;
            case "LEFT":
            case "RIGHT":
                s = name.ToLowerInvariant() + "(CAST(" + A(0) + " AS text), " + A(1) + ")";
                break;
            case "COUNT":
                s = "CAST(count(" + Tr(i + 2, close) + ") AS int)";
                break;
            default:
                s = name.ToLowerInvariant() + "(" + Tr(i + 2, close) + ")";
                break;
        }
        Emit(sb, s);
        return close;
    }

    // ---- statements PostgreSQL writes differently ----

    string CreateTable(int from, int to)
    {
        int open = from + 2;
        while (open < to && !IsOp(open, "("))
            open++;
        int close = Match(open);
        var items = SplitCommas(open + 1, close).Select(r => TableItem(r.From, r.To));
        return "CREATE TABLE " + Tr(from + 2, open) + " (" + string.Join(", ", items) + ")";
    }

    bool IsConstraint(int i) => Up(i) is "CONSTRAINT" or "PRIMARY" or "FOREIGN" or "UNIQUE" or "CHECK";

    string TableItem(int from, int to) => IsConstraint(from) ? Options(from, to) : ColumnDef(from, to);

    string ColumnDef(int from, int to)
    {
        var (pg, _, next) = ReadType(from + 1);
        return Quote(t[from].Text) + " " + pg + " " + Options(next, to);
    }

    // Column and constraint options: IDENTITY(s, i) makes an identity column.
    string Options(int from, int to)
    {
        int identity = Find("IDENTITY", from, to);
        if (identity < 0)
            return Tr(from, to);
        string seed = "1", step = "1";
        int after = identity + 1;
        if (IsOp(after, "("))
        {
            var a = SplitCommas(after + 1, Match(after));
            seed = Tr(a[0].From, a[0].To);
            step = a.Count > 1 ? Tr(a[1].From, a[1].To) : "1";
            after = Match(after) + 1;
        }
        return Tr(from, identity) + " GENERATED BY DEFAULT AS IDENTITY (START WITH " + seed + " INCREMENT BY " + step + ") " + Tr(after, to);
    }

    string AlterTable(int from, int to)
    {
        int i = from + 2;
        while (IsOp(i + 1, "."))
            i += 2;
        string table = Tr(from + 2, i + 1);
        i++;
        string u = Up(i);
        if (u == "ADD")
        {
            var items = SplitCommas(i + 1, to).Select(r => IsConstraint(r.From) ? "ADD " + Options(r.From, r.To) : "ADD COLUMN " + ColumnDef(r.From, r.To));
            return "ALTER TABLE " + table + " " + string.Join(", ", items);
        }
        if (u == "ALTER" && Up(i + 1) == "COLUMN")
        {
            string column = Quote(t[i + 2].Text);
            var (pg, _, next) = ReadType(i + 3);
            string sql = "ALTER TABLE " + table + " ALTER COLUMN " + column + " TYPE " + pg;
            if (Up(next) == "NOT")
                sql += ", ALTER COLUMN " + column + " SET NOT NULL";
            else if (Up(next) == "NULL")
                sql += ", ALTER COLUMN " + column + " DROP NOT NULL";
            return sql;
        }
        return "ALTER TABLE " + table + " " + Tr(i, to);
    }

    // UPDATE t SET ... [WHERE ...], and UPDATE alias SET ... FROM T alias JOIN X x ON cond ... WHERE ...: PostgreSQL
    // names the target table once, so it leaves the FROM list and the first join's condition goes to WHERE.
    string Update(int from, int to)
    {
        used.Clear();
        int set = Find("SET", from, to);
        int fromWord = Find("FROM", set, to);
        int where = Find("WHERE", set, to);
        if (where < 0)
            where = to;
        string whereSql = where < to ? Tr(where + 1, to) : null;
        if (fromWord < 0)
            return "UPDATE " + Tr(from + 1, set) + " SET " + SetList(set + 1, where) + (whereSql != null ? " WHERE " + whereSql : "");

        string target = t[from + 1].Text;
        int i = fromWord + 1;
        int nameStart = i;
        while (IsOp(i + 1, "."))
            i += 2;
        int nameEnd = i + 1;
        i++;
        if (Up(i) == "AS")
            i++;
        string alias = i < where && t[i].Kind is TokKind.Word or TokKind.Ident && !Keywords.Contains(t[i].Text) ? t[i].Text : t[nameEnd - 1].Text;
        if (!alias.Equals(target, StringComparison.OrdinalIgnoreCase))
            throw new TSqlException("UPDATE ... FROM is supported only when the updated table comes first in FROM.", 102);
        int join = Find("JOIN", nameEnd, where);
        string head = "UPDATE " + Tr(nameStart, nameEnd) + " AS " + Quote(alias) + " SET " + SetList(set + 1, fromWord);
        if (join < 0)
            return head + (whereSql != null ? " WHERE " + whereSql : "");
        int on = Find("ON", join, where);
        int condEnd = where;
        foreach (string w in new[] { "JOIN", "INNER", "LEFT", "RIGHT", "CROSS", "OUTER" })
        {
            int k = Find(w, on + 1, where);
            if (k > 0 && k < condEnd)
                condEnd = k;
        }
        return head + " FROM " + Tr(join + 1, on) + " " + Tr(condEnd, where) + " WHERE (" + Tr(on + 1, condEnd) + ")"
               + (whereSql != null ? " AND (" + whereSql + ")" : "");
    }

    // a = 1, x.b = 2: PostgreSQL takes the column names without their table. SET @v = a = expr is noted in setVars.
    string SetList(int from, int to) =>
        string.Join(", ", SplitCommas(from, to).Select(r =>
        {
            int i = r.From;
            if (t[i].Kind == TokKind.Var && IsOp(i + 1, "="))
            {
                setVars.Add((t[i].Text, t[i + 2].Text));
                i += 2;
            }
            return Tr(IsOp(i + 1, ".") ? i + 2 : i, r.To);
        }));
}
