// Stand-in for SQL Server's T-SQL engine (part of the Microsoft.Data.SqlClient stand-in): splits a T-SQL batch
// into statements, runs IF/ELSE, BEGIN...END, DECLARE and SELECT @v = ... here, and translates each statement to
// PostgreSQL (TOP, OUTPUT INSERTED, APPLY, table hints, CONVERT, [names], N'', types, @params -> $n).
// CREATE PROCEDURE becomes a PL/pgSQL procedure. Setup gives PostgreSQL the missing pieces (dbo, sys views,
// OBJECT_ID, COL_LENGTH, SYSUTCDATETIME, LEN, STRING_SPLIT, bit = int, text + text, int -> bit on assignment).
using System.Data;
using System.Text.RegularExpressions;
using Npgsql;

namespace Microsoft.Data.SqlClient;

abstract class TSqlNode;
sealed class TSqlStmt(List<string> t, string? pg = null) : TSqlNode { public List<string> T = t; public string? Pg = pg; }
sealed class TSqlIf(List<string> cond, TSqlNode then, TSqlNode? otherwise) : TSqlNode { public List<string> C = cond; public TSqlNode A = then; public TSqlNode? B = otherwise; }
sealed class TSqlBlock(List<TSqlNode> body) : TSqlNode { public List<TSqlNode> N = body; }

static class TSql
{
    static readonly Regex Lex = new(@"\s+|--[^\n]*|/\*[\s\S]*?\*/|(N?'(?:[^']|'')*'|\[[^\]]*\]|""[^""]*""|@@?\w+|\d+(?:\.\d+)?(?:[eE][-+]?\d+)?|[\p{L}_#][\w$#]*|<>|<=|>=|!=|=>|\|\||::|.)");
    static readonly string[] StmtStart = ["BEGIN", "SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "ALTER", "CREATE", "DROP", "DECLARE", "SET", "EXEC", "EXECUTE", "PRINT", "RETURN", "WITH", "IF", "CALL"];
    static readonly string[] Hints = ["NOLOCK", "UPDLOCK", "ROWLOCK", "HOLDLOCK", "READPAST", "XLOCK", "TABLOCK", "PAGLOCK", "READCOMMITTED", "SERIALIZABLE"];

    public static bool Is(this string t, params string[] k) => k.Any(x => string.Equals(t, x, StringComparison.OrdinalIgnoreCase));
    public static List<string> Tokens(string s) => [.. Lex.Matches(s).Cast<Match>().Where(m => m.Groups[1].Success).Select(m => m.Groups[1].Value)];

    static int Close(List<string> t, int open)
    {
        for (int i = open, d = 0; i < t.Count; i++)
            if (t[i] == "(") d++;
            else if (t[i] == ")" && --d == 0) return i;
        return t.Count - 1;
    }

    public static List<List<string>> Split(List<string> t, int from, int to)
    {
        var r = new List<List<string>> { new() };
        for (int i = from, d = 0; i < to; i++)
        {
            if (t[i] == "(") d++; else if (t[i] == ")") d--;
            if (d == 0 && t[i] == ",") r.Add([]); else r[r.Count - 1].Add(t[i]);
        }
        return r;
    }

    // ---- batch parsing -------------------------------------------------------------------------------------------
    public static List<TSqlNode> Parse(string sql)
    {
        var t = Tokens(sql);
        int k = t.FindIndex(x => !x.Is("CREATE", "OR", "ALTER"));
        if (k > 0 && t[k].Is("PROC", "PROCEDURE")) return [CreateProcedure(t, k + 1)];
        var list = new List<TSqlNode>();
        for (int i = 0; i < t.Count;)
            if (t[i] == ";") i++; else list.Add(Node(t, ref i));
        return list;
    }

    static TSqlNode Node(List<string> t, ref int i)
    {
        if (t[i].Is("IF"))
        {
            int s = ++i;
            for (int d = 0; i < t.Count && !(d == 0 && t[i].Is(StmtStart)); i++) d += t[i] == "(" ? 1 : t[i] == ")" ? -1 : 0;
            var cond = t.GetRange(s, i - s);
            var then = Node(t, ref i);
            if (i < t.Count && t[i].Is("ELSE")) { i++; return new TSqlIf(cond, then, Node(t, ref i)); }
            return new TSqlIf(cond, then, null);
        }
        if (t[i].Is("BEGIN"))
        {
            var body = new List<TSqlNode>();
            for (i++; i < t.Count && !t[i].Is("END");)
                if (t[i] == ";") i++; else body.Add(Node(t, ref i));
            i++;
            return new TSqlBlock(body);
        }
        int st = i;
        for (int d = 0, cases = 0; i < t.Count; i++)
        {
            var x = t[i];
            if (x == "(") d++;
            else if (x == ")") d--;
            else if (d == 0 && x == ";") break;
            else if (x.Is("CASE")) cases++;
            else if (x.Is("END")) { if (cases > 0) cases--; else if (d == 0) break; }
            else if (d == 0 && cases == 0 && i > st && x.Is("ELSE")) break;
        }
        var stmt = new TSqlStmt(t.GetRange(st, i - st));
        if (i < t.Count && t[i] == ";") i++;
        return stmt;
    }

    // CREATE [OR ALTER] PROCEDURE dbo.P @a TYPE [= default], ... AS body  ->  PL/pgSQL procedure, @a -> p_a
    static TSqlStmt CreateProcedure(List<string> t, int i)
    {
        int a = i;
        while (!t[a].StartsWith("@") && t[a] != "(" && !t[a].Is("AS")) a++;
        var name = Translate(t.GetRange(i, a - i), v => v);
        int e = t[a] == "(" ? Close(t, a) : a;
        while (!t[e].Is("AS")) e++;
        var ps = t[a] == "(" ? Split(t, a + 1, Close(t, a)) : Split(t, a, e);
        Func<string, string> var = v => "p_" + v.Substring(1);
        var args = ps.Where(p => p.Count > 0).Select(p =>
        {
            int eq = p.IndexOf("=");
            var type = p.GetRange(1, (eq < 0 ? p.Count : eq) - 1).Where(x => !x.Is("OUTPUT", "OUT", "READONLY")).ToList();
            return var(p[0]) + " " + Translate(type, var) + (eq < 0 ? "" : " DEFAULT " + Translate(p.GetRange(eq + 1, p.Count - eq - 1), var));
        });
        string Pl(TSqlNode n) => n switch
        {
            TSqlBlock b => string.Concat(b.N.Select(Pl)),
            TSqlIf f => $"IF {Translate(f.C, var)} THEN {Pl(f.A)}{(f.B is null ? "" : " ELSE " + Pl(f.B))} END IF;\n",
            TSqlStmt s when s.T[0].Is("SET") && !s.T[1].StartsWith("@") => "", // SET NOCOUNT ON ...
            TSqlStmt s => Translate(s.T, var) + ";\n",
            _ => ""
        };
        var body = t.GetRange(e + 1, t.Count - e - 1);
        var nodes = new List<TSqlNode>();
        for (int j = 0; j < body.Count;) if (body[j] == ";") j++; else nodes.Add(Node(body, ref j));
        return new([], $"DROP PROCEDURE IF EXISTS {name};\nCREATE PROCEDURE {name}({string.Join(", ", args)}) LANGUAGE plpgsql AS $proc$\nBEGIN\n{string.Concat(nodes.Select(Pl))}END\n$proc$;");
    }

    // ---- statement translation -----------------------------------------------------------------------------------
    public static string Translate(List<string> src, Func<string, string> var)
    {
        var t = new List<string>(src);
        if (t.Count > 1 && t[0].Is("MERGE") && !t[1].Is("INTO")) t.Insert(1, "INTO");
        for (int i = t.Count - 2; i >= 0; i--) // CONVERT(type, expr[, style]) -> CAST(expr AS type)
            if (t[i].Is("CONVERT") && t[i + 1] == "(")
            {
                int c = Close(t, i + 1);
                var args = Split(t, i + 2, c);
                t.RemoveRange(i, c - i + 1);
                // The optional style argument is dropped, so CAST uses PostgreSQL's default
                // formatting, whereas SQL Server's CONVERT formats dates and numbers by that
                // style.
                t.InsertRange(i, ["CAST", "(", .. args[1], "AS", .. args[0], ")"]);
            }
        for (int i = 0; i + 2 < t.Count; i++) // OUTER APPLY x alias -> LEFT JOIN LATERAL x alias ON TRUE
            if (t[i + 1].Is("APPLY") && t[i].Is("OUTER", "CROSS"))
            {
                bool outer = t[i].Is("OUTER");
                t[i] = outer ? "LEFT" : "CROSS";
                t[i + 1] = "JOIN LATERAL";
                if (!outer) continue;
                int j = Close(t, t[i + 2] == "(" ? i + 2 : i + 3) + 1;
                if (j < t.Count && t[j].Is("AS")) j++;
                t.Insert(j + 1, "ON TRUE");
            }
        int o = t.FindIndex(x => x.Is("OUTPUT")); // OUTPUT INSERTED.x -> RETURNING x
        if (o >= 0)
        {
            int e = o + 1;
            while (e < t.Count && !t[e].Is("VALUES", "SELECT", "FROM", "WHERE", "DEFAULT")) e++;
            var ret = t.GetRange(o + 1, e - o - 1);
            // Dropping DELETED. means an UPDATE's OUTPUT DELETED.x comes back with the new value,
            // since RETURNING reports the row after the change; SQL Server gives the old value.
            for (int k = ret.Count - 2; k >= 0; k--) if (ret[k].Is("INSERTED", "DELETED") && ret[k + 1] == ".") ret.RemoveRange(k, 2);
            t.RemoveRange(o, e - o);
            t.AddRange(["RETURNING", .. ret]);
        }

        var r = new List<string>();
        var scopes = new Stack<string>(); // per parenthesis level: the LIMIT / FOR UPDATE that TOP / UPDLOCK left
        scopes.Push("");
        for (int i = 0; i < t.Count; i++)
        {
            var x = t[i];
            if (x == "(") { scopes.Push(""); r.Add(x); }
            else if (x == ")") { r.Add(scopes.Pop()); r.Add(x); }
            else if (x.Is("TOP"))
            {
                int c = t[i + 1] == "(" ? Close(t, i + 1) : i + 1;
                scopes.Push(scopes.Pop() + " LIMIT " + Translate(c > i + 1 ? t.GetRange(i + 2, c - i - 2) : [t[i + 1]], var));
                i = c;
            }
            else if (x.Is("WITH") && i + 2 < t.Count && t[i + 1] == "(" && t[i + 2].Is(Hints))
            {
                int c = Close(t, i + 1);
                // Every other hint in the list is dropped. HOLDLOCK, SERIALIZABLE or TABLOCK take
                // none of the locks SQL Server would hold, and NOLOCK still reads only committed
                // rows, as PostgreSQL never reads uncommitted ones.
                if (t.GetRange(i, c - i).Any(h => h.Is("UPDLOCK", "XLOCK"))) scopes.Push(scopes.Pop() + " FOR UPDATE");
                i = c;
            }
            else if (x.Is("IDENTITY"))
            {
                if (i + 1 < t.Count && t[i + 1] == "(") i = Close(t, i + 1);
                r.Add("GENERATED BY DEFAULT AS IDENTITY");
            }
            else if (x.Is("VARCHAR", "NVARCHAR", "VARBINARY") && i + 3 < t.Count && t[i + 1] == "(" && t[i + 2].Is("MAX"))
            {
                r.Add(x.Is("VARBINARY") ? "bytea" : "text");
                i += 3;
            }
            else if (x.Is("BY") && i + 1 < t.Count && t[i + 1].Is("TARGET")) i++; // WHEN NOT MATCHED BY TARGET
            else r.Add(Map(x, var));
        }
        r.Add(scopes.Pop());
        return string.Join(" ", r.Where(s => s.Length > 0));
    }

    static string Map(string x, Func<string, string> var)
    {
        if (x.StartsWith("N'")) return x.Substring(1);
        if (x[0] == '\'') return x;
        if (x[0] == '[' || x[0] == '"') return "\"" + x.Substring(1, x.Length - 2).ToLowerInvariant() + "\"";
        if (x[0] == '@') return var(x);
        // SCOPE_IDENTITY becomes lastval, which returns the latest sequence value of the whole
        // session, from any table or trigger, and fails if no sequence has been used yet. SQL
        // Server limits SCOPE_IDENTITY to the current scope and gives NULL in that case.
        return x.ToUpperInvariant() switch
        {
            "ISNULL" => "COALESCE",
            "BIT" => "boolean",
            "DATETIME2" or "DATETIME" or "SMALLDATETIME" => "timestamp",
            "FLOAT" => "double precision",
            "NVARCHAR" => "varchar",
            "NCHAR" => "char",
            "NTEXT" => "text",
            "TINYINT" => "smallint",
            "UNIQUEIDENTIFIER" => "uuid",
            "SCOPE_IDENTITY" => "lastval",
            "LIKE" => "ILIKE", // SQL Server's collation ignores case
            "DESC" => "DESC NULLS LAST", // SQL Server sorts NULL lowest
            "ASC" => "ASC NULLS FIRST",
            "CLUSTERED" or "NONCLUSTERED" => "",
            _ => x
        };
    }

    // ---- what PostgreSQL lacks, created once per database --------------------------------------------------------
    public const string Setup = """
DO $setup$ BEGIN
IF to_regproc('public.tsql_standin_v1') IS NULL THEN
  CREATE SCHEMA IF NOT EXISTS dbo;
  CREATE SCHEMA IF NOT EXISTS sys;
  CREATE EXTENSION IF NOT EXISTS citext SCHEMA public;
  CREATE OR REPLACE FUNCTION public.sysutcdatetime() RETURNS timestamp LANGUAGE sql VOLATILE AS $f$SELECT (clock_timestamp() AT TIME ZONE 'UTC')::timestamp$f$;
  CREATE OR REPLACE FUNCTION public.getutcdate() RETURNS timestamp LANGUAGE sql VOLATILE AS $f$SELECT (clock_timestamp() AT TIME ZONE 'UTC')::timestamp$f$;
  CREATE OR REPLACE FUNCTION public.sysdatetime() RETURNS timestamp LANGUAGE sql VOLATILE AS $f$SELECT clock_timestamp()::timestamp$f$;
  CREATE OR REPLACE FUNCTION public.getdate() RETURNS timestamp LANGUAGE sql VOLATILE AS $f$SELECT clock_timestamp()::timestamp$f$;
  CREATE OR REPLACE FUNCTION public.len(text) RETURNS int LANGUAGE sql IMMUTABLE AS $f$SELECT length(rtrim($1))$f$;
  CREATE OR REPLACE FUNCTION public.object_id(text, text DEFAULT NULL) RETURNS int LANGUAGE sql STABLE AS $f$SELECT to_regclass(lower($1))::oid::int$f$;
  CREATE OR REPLACE FUNCTION public.col_length(text, text) RETURNS int LANGUAGE sql STABLE AS $f$
    SELECT CASE WHEN a.attlen > 0 THEN a.attlen WHEN a.atttypmod > 4 THEN (a.atttypmod - 4) * 2 ELSE -1 END::int
    FROM pg_attribute a WHERE a.attrelid = to_regclass(lower($1)) AND a.attname = lower($2) AND a.attnum > 0 AND NOT a.attisdropped$f$;
  CREATE OR REPLACE FUNCTION public.string_split(text, text) RETURNS TABLE(value text) LANGUAGE sql IMMUTABLE AS $f$SELECT unnest(string_to_array($1, $2))$f$;
  CREATE OR REPLACE VIEW sys.columns AS SELECT attrelid::int AS object_id, attname::text::citext AS name, attnum::int AS column_id
    FROM pg_attribute WHERE attnum > 0 AND NOT attisdropped;
  CREATE OR REPLACE VIEW sys.indexes AS SELECT i.indrelid::int AS object_id, c.relname::text::citext AS name
    FROM pg_index i JOIN pg_class c ON c.oid = i.indexrelid;
  CREATE OR REPLACE FUNCTION public.tsql_bool_eq(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS $f$SELECT $1 = ($2 <> 0)$f$;
  CREATE OR REPLACE FUNCTION public.tsql_bool_ne(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS $f$SELECT $1 <> ($2 <> 0)$f$;
  CREATE OR REPLACE FUNCTION public.tsql_concat(text, text) RETURNS text LANGUAGE sql IMMUTABLE AS $f$SELECT $1 || $2$f$;
  CREATE OPERATOR public.= (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = public.tsql_bool_eq);
  CREATE OPERATOR public.<> (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = public.tsql_bool_ne);
  CREATE OPERATOR public.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = public.tsql_concat);
  UPDATE pg_cast SET castcontext = 'a' WHERE castsource = 'integer'::regtype AND casttarget = 'boolean'::regtype; -- Actif = 1
  CREATE FUNCTION public.tsql_standin_v1() RETURNS int LANGUAGE sql AS $f$SELECT 1$f$;
END IF;
END $setup$;
""";
}

/// <summary>Runs parsed batches on one PostgreSQL connection; the command's parameters and DECLAREd variables share one set.</summary>
sealed class TSqlRunner(NpgsqlConnection cn, Dictionary<string, SqlParameter> vars)
{
    NpgsqlCommand Cmd(TSqlStmt s)
    {
        if (s.Pg != null) return new NpgsqlCommand(s.Pg, cn);
        var ps = new List<NpgsqlParameter>();
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var sql = TSql.Translate(s.T, v =>
        {
            if (index.TryGetValue(v, out var n)) return n;
            // An undeclared variable throws InvalidOperationException here, whereas SqlClient
            // raises a SqlException for it.
            if (!vars.TryGetValue(v, out var p)) throw new InvalidOperationException($"Must declare the scalar variable \"{v}\".");
            ps.Add(p.ToPg());
            return index[v] = "$" + ps.Count;
        });
        var c = new NpgsqlCommand(sql, cn);
        c.Parameters.AddRange(ps.ToArray());
        return c;
    }

    object? Scalar(List<string> t) { using var c = Cmd(new(t)); return c.ExecuteScalar(); }

    public int Exec(TSqlNode n)
    {
        switch (n)
        {
            case TSqlBlock b: return b.N.Sum(Exec);
            case TSqlIf f: return Scalar(["SELECT", .. f.C]) is true ? Exec(f.A) : f.B is null ? 0 : Exec(f.B);
            case TSqlStmt { Pg: null } s when s.T[0].Is("DECLARE"):
                foreach (var d in TSql.Split(s.T, 1, s.T.Count))
                {
                    int eq = d.IndexOf("=");
                    var p = vars[d[0]] = new SqlParameter(d[0], Enum.TryParse<SqlDbType>(d[1], true, out var ty) ? ty : null);
                    if (eq > 0) p.Value = Scalar(["SELECT", .. d.Skip(eq + 1)]);
                }
                return 0;
            case TSqlStmt { Pg: null } s when s.T[0].Is("SET"):
                if (s.T[1].StartsWith("@")) vars[s.T[1]].Value = Scalar(["SELECT", .. s.T.Skip(3)]);
                // Session options such as NOCOUNT change nothing here, so row counts are still
                // reported where SqlClient would give -1.
                return 0; // SET NOCOUNT ON and other session options
            case TSqlStmt { Pg: null } s when Assigns(s.T, out var targets, out var q):
                using (var r = Cmd(new(q)).ExecuteReader())
                    while (r.Read()) // last row wins, no row leaves the variables as they were
                        for (int k = 0; k < targets.Count; k++) vars[targets[k]].Value = r.GetValue(k);
                return 0;
            case TSqlStmt s:
                using (var c = Cmd(s)) return Math.Max(0, c.ExecuteNonQuery());
        }
        return 0;
    }

    /// <summary>All statements but the last run first; the last one gives the rows.</summary>
    public NpgsqlDataReader Reader(List<TSqlNode> batch)
    {
        // Rows of every SELECT before the last are thrown away, so the reader has a single result
        // set, whereas SQL Server returns one result set per SELECT in the batch.
        foreach (var n in batch.Take(batch.Count - 1)) Exec(n);
        return Cmd((TSqlStmt)batch.Last()).ExecuteReader();
    }

    // SELECT [TOP (n)] @a = x, @b = y FROM ...  ->  SELECT x, y FROM ... into @a, @b
    static bool Assigns(List<string> t, out List<string> targets, out List<string> q)
    {
        targets = [];
        q = [.. t];
        int j = !t[0].Is("SELECT") ? -1 : !t[1].Is("TOP") ? 1 : t[2] == "(" ? t.IndexOf(")", 2) + 1 : 3;
        if (j < 0 || j + 1 >= t.Count || !t[j].StartsWith("@") || t[j + 1] != "=") return false;
        for (int k = j, d = 0; k < q.Count && !(d == 0 && q[k].Is("FROM")); k++)
            if (q[k] == "(") d++;
            else if (q[k] == ")") d--;
            else if (d == 0 && q[k].StartsWith("@") && q[k + 1] == "=" && (k == j || q[k - 1] == ",")) { targets.Add(q[k]); q.RemoveRange(k--, 2); }
        return true;
    }
}
