// Runs T-SQL batches on SQLite: one Engine per client session, each with its own SQLite connection
// to the one database file. Statements are rewritten by Sql.cs; IF/BEGIN..END/TRY..CATCH,
// DECLARE/SET @v, transactions, @@ROWCOUNT, SCOPE_IDENTITY() and CONNECTIONPROPERTY('client_net_address')
// (the client's address) are carried out here.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using SQLitePCL;

namespace SqlServerStub;

sealed class Var
{
    public SqlType Type;
    public object? Value;   // long, double, string, byte[] or null: what SQLite stores
    public Var(SqlType type, object? value) { Type = type; Value = value; }
}

sealed record Column(string Name, SqlType Type);

/// <summary>Where results go: the TDS layer turns these into tokens.</summary>
interface IOut
{
    void Result(Column[] cols, List<object?[]> rows);
    void Done(ushort curCmd, long? count, bool error = false);
    void Error(SqlError e);
}

sealed class Engine : IDisposable
{
    public const ushort CmdSelect = 0xC1, CmdInsert = 0xC3, CmdDelete = 0xC4, CmdUpdate = 0xC5, CmdMerge = 0x117;

    static readonly object CatalogGate = new();
    static Catalog _catalog = new();
    public static Catalog Cat => _catalog;

    readonly sqlite3 db;
    public string Database = "master";
    public string ClientAddress = "";
    Dictionary<string, Var> vars = new(StringComparer.OrdinalIgnoreCase);
    int tranCount;
    bool xactAbort, nocount;
    long rowcount;
    long? identity;
    IOut output = null!;

    public bool InTransaction => tranCount > 0;

    public Engine(string path)
    {
        int rc = raw.sqlite3_open_v2(path, out db, raw.SQLITE_OPEN_READWRITE | raw.SQLITE_OPEN_CREATE | raw.SQLITE_OPEN_FULLMUTEX, null);
        if (rc != raw.SQLITE_OK) throw new Exception("cannot open " + path + ": " + raw.sqlite3_errstr(rc).utf8_to_string());
        raw.sqlite3_busy_timeout(db, 15000);
        Exec("PRAGMA journal_mode=WAL");
        Exec("PRAGMA synchronous=NORMAL");
        Functions.Register(db);
    }

    public void Dispose()
    {
        if (tranCount > 0) { try { Exec("ROLLBACK"); } catch { } }
        raw.sqlite3_close_v2(db);
    }

    void Exec(string sql)
    {
        if (raw.sqlite3_exec(db, sql) != raw.SQLITE_OK) throw MapError(sql);
    }

    // ── catalog ──

    public void LoadCatalog()
    {
        Exec("CREATE TABLE IF NOT EXISTS __stub_columns (tbl TEXT NOT NULL, col TEXT NOT NULL, type TEXT NOT NULL, ord INTEGER NOT NULL, ident INTEGER NOT NULL, PRIMARY KEY (tbl, col))");
        var cat = new Catalog();
        foreach (var row in Query("SELECT tbl, col, type, ident FROM __stub_columns ORDER BY tbl, ord"))
        {
            string tbl = (string)row[0]!;
            if (!cat.Tables.TryGetValue(tbl, out var t)) cat.Tables[tbl] = t = new Catalog.Table { Name = tbl };
            int i = 0;
            var toks = Lexer.Lex((string)row[2]!);
            t.Cols.Add(((string)row[1]!, SqlType.Read(toks, ref i) ?? SqlType.NVarChar));
            if ((long)row[3]! != 0) t.HasIdentity = true;
        }
        // tables that exist but were not made through the stand-in: guess from SQLite's affinity
        foreach (var row in Query("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' AND name <> '__stub_columns'"))
        {
            string tbl = (string)row[0]!;
            if (cat.Tables.ContainsKey(tbl)) continue;
            var t = cat.Tables[tbl] = new Catalog.Table { Name = tbl };
            foreach (var c in Query($"SELECT name, type FROM pragma_table_info('{tbl.Replace("'", "''")}')"))
            {
                string ty = ((string?)c[1] ?? "").ToUpperInvariant();
                t.Cols.Add(((string)c[0]!, ty.Contains("INT") ? SqlType.BigInt : ty.Contains("REAL") ? SqlType.Float : ty.Contains("BLOB") ? SqlType.VarBinMax : SqlType.NVarMax));
            }
        }
        lock (CatalogGate) _catalog = cat;
    }

    List<object?[]> Query(string sql)
    {
        var rows = new List<object?[]>();
        if (raw.sqlite3_prepare_v2(db, sql, out sqlite3_stmt st) != raw.SQLITE_OK) throw MapError(sql);
        using (st)
        {
            int n = raw.sqlite3_column_count(st), rc;
            while ((rc = raw.sqlite3_step(st)) == raw.SQLITE_ROW) rows.Add(ReadRow(st, n));
            if (rc != raw.SQLITE_DONE) throw MapError(sql);
        }
        return rows;
    }

    /// <summary>Applies a schema file: CREATE TABLE for tables not there yet, ADD COLUMN for new columns, CREATE INDEX IF NOT EXISTS.</summary>
    public void ApplySchema(string sqlText)
    {
        output = new NullOut();
        foreach (var st in Parser.Parse(sqlText))
        {
            if (st is DmlStmt d && d.T.Count > 1 && d.T[0].W("CREATE")) Create(Sql.Normalize(d.T), schemaMode: true);
            else if (st is not OptionStmt) Console.Error.WriteLine("schema: skipped a statement that is not CREATE TABLE/INDEX");
        }
        LoadCatalog();
    }

    sealed class NullOut : IOut
    {
        public void Result(Column[] cols, List<object?[]> rows) { }
        public void Done(ushort curCmd, long? count, bool error = false) { }
        public void Error(SqlError e) { }
    }

    // ── transactions (also used by the TDS transaction manager requests) ──

    public void Begin() { if (tranCount++ == 0) Exec("BEGIN IMMEDIATE"); }
    public void Commit()
    {
        if (tranCount == 0) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        if (--tranCount == 0) Exec("COMMIT");
    }
    public void Rollback()
    {
        if (tranCount == 0) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        tranCount = 0;
        Exec("ROLLBACK");
    }

    /// <summary>Connection reset from the pool: end an open transaction (unless kept), forget session options.</summary>
    public void Reset(bool keepTransaction = false)
    {
        if (tranCount > 0 && !keepTransaction) { tranCount = 0; try { Exec("ROLLBACK"); } catch { } }
        xactAbort = false; nocount = false;
    }

    // ── batches ──

    public void Run(string sql, Dictionary<string, Var> parameters, IOut o)
    {
        output = o;
        vars = new Dictionary<string, Var>(parameters, StringComparer.OrdinalIgnoreCase);
        identity = null;
        rowcount = 0;
        List<Stmt> stmts;
        try { stmts = Parser.Parse(sql); }
        catch (SqlError e) { o.Error(e); o.Done(0, null, true); return; }
        foreach (var st in stmts)
        {
            try { Execute(st); }
            catch (SqlError e)
            {
                o.Error(e);
                o.Done(0, null, true);
                if (xactAbort) { AbortTransaction(); return; }
                // as in SQL Server: key, NULL and conversion errors end the statement, others the batch
                if (e.Number is not (2627 or 2601 or 515 or 245 or 241)) return;
            }
        }
    }

    void AbortTransaction()
    {
        if (tranCount == 0) return;
        tranCount = 0;
        try { Exec("ROLLBACK"); } catch (SqlError) { }
    }

    void Execute(Stmt st)
    {
        switch (st)
        {
            case BlockStmt b: foreach (var s in b.Body) Execute(s); break;
            case IfStmt i:
                if (EvalBool(i.Cond)) Execute(i.Then);
                else if (i.Else != null) Execute(i.Else);
                break;
            case TryStmt tr:
                try { Execute(tr.Body); }
                catch (SqlError)
                {
                    if (xactAbort) AbortTransaction();
                    Execute(tr.Catch);
                }
                break;
            case TranStmt t:
                if (t.Op == "BEGIN") Begin(); else if (t.Op == "COMMIT") Commit(); else Rollback();
                break;
            case DeclareStmt d:
                foreach (var (name, type, init) in d.Vars)
                    vars[name] = new Var(type, init == null ? null : Coerce(Eval(init), type));
                break;
            case SetVarStmt sv:
                if (!vars.TryGetValue(sv.Name, out var v)) throw new SqlError(137, $"Must declare the scalar variable \"{sv.Name}\".");
                v.Value = Coerce(Eval(sv.Expr), v.Type);
                break;
            case OptionStmt op:
                if (op.T.Count >= 2)
                {
                    bool on = op.T[^1].W("ON");
                    if (op.T[0].W("XACT_ABORT")) xactAbort = on;
                    else if (op.T[0].W("NOCOUNT")) nocount = on;
                }
                break;
            case DmlStmt dml: Dml(Sql.Normalize(dml.T)); break;
        }
    }

    SqlType? VarType(string name) => vars.TryGetValue(name, out var v) ? v.Type : null;

    object? Eval(List<Tok> expr)
    {
        var t = new List<Tok> { Tok.Word("SELECT") };
        t.AddRange(Sql.Normalize(expr));
        t = Sql.RemoveApply(t);
        Sql.MarkConcat(t, Sql.ScopeOf(t, Cat, VarType));
        var rows = Run(Sql.Render(Sql.ToSqlite(t)), out _, out _);
        return rows.Count > 0 ? rows[0][0] : null;
    }

    bool EvalBool(List<Tok> cond)
    {
        var t = new List<Tok> { Tok.Word("CASE"), Tok.Word("WHEN") };
        t.AddRange(cond);
        t.AddRange(new[] { Tok.Word("THEN"), new Tok(TK.Num, "1"), Tok.Word("ELSE"), new Tok(TK.Num, "0"), Tok.Word("END") });
        return Eval(t) is long l && l == 1;
    }

    // ── DML ──

    void Dml(List<Tok> t)
    {
        string kind = t[0].V.ToUpperInvariant();
        switch (kind)
        {
            case "SELECT": case "WITH": Select(t); break;
            case "INSERT": Insert(t); break;
            case "UPDATE": Update(t); break;
            case "DELETE": Delete(t); break;
            case "MERGE": Merge(t); break;
            case "CREATE": Create(t, schemaMode: false); break;
            case "TRUNCATE":
                if (t.Count >= 3 && t[1].W("TABLE")) { Delete(new List<Tok> { Tok.Word("DELETE"), Tok.Word("FROM") }.Concat(t.Skip(2)).ToList()); break; }
                throw Sql.SyntaxAt(t);
            default: throw new SqlError(102, $"Incorrect syntax near '{t[0].V}' (not supported by the stand-in).");
        }
    }

    void Select(List<Tok> t)
    {
        t = Sql.RemoveApply(t);
        var scope = Sql.ScopeOf(t, Cat, VarType);
        int main = 0;
        if (t[0].W("WITH"))
        {
            main = Sql.FindTop(t, 1, "SELECT");
            if (main < 0) throw new SqlError(102, "Only WITH ... SELECT is supported by the stand-in.");
        }
        var items = Sql.SelectItems(t, main);
        Sql.MarkConcat(t, scope);
        string sql = Sql.Render(Sql.ToSqlite(t));
        var rows = Run(sql, out var meta, out _);
        Emit(meta, items, scope, rows, CmdSelect, rows.Count);
        rowcount = rows.Count;
    }

    void Insert(List<Tok> t)
    {
        if (!t[1].W("INTO")) t.Insert(1, Tok.Word("INTO"));
        string target = t[2].V;
        var output = CutOutput(ref t, "VALUES", "SELECT", "DEFAULT");
        var scope = Sql.ScopeOf(t, Cat, VarType, target);
        Sql.MarkConcat(t, scope);
        var body = new List<Tok>(t);
        if (output != null) { body.Add(Tok.Word("RETURNING")); body.AddRange(Returning(output)); }
        string sql = Sql.Render(Sql.ToSqlite(body));
        var rows = Run(sql, out var meta, out long changes);
        if (changes > 0 && Cat.Get(target)?.HasIdentity == true) identity = raw.sqlite3_last_insert_rowid(db);
        if (output != null) Emit(meta, output, scope, rows, CmdInsert, changes);
        else Done(CmdInsert, changes);
        rowcount = changes;
    }

    void Delete(List<Tok> t)
    {
        int i = 1;
        if (i < t.Count && t[i].W("FROM")) i++;
        else t.Insert(1, Tok.Word("FROM"));
        if (t.Count > 2 && t[2].W("TOP")) throw new SqlError(102, "DELETE TOP is not supported by the stand-in.");
        string target = t[2].V;
        var output = CutOutput(ref t, "WHERE", "FROM");
        var scope = Sql.ScopeOf(t, Cat, VarType, target);
        Sql.MarkConcat(t, scope);
        var body = new List<Tok>(t);
        if (output != null) { body.Add(Tok.Word("RETURNING")); body.AddRange(Returning(output)); }
        var rows = Run(Sql.Render(Sql.ToSqlite(body)), out var meta, out long changes);
        if (output != null) Emit(meta, output, scope, rows, CmdDelete, changes);
        else Done(CmdDelete, changes);
        rowcount = changes;
    }

    void Update(List<Tok> t)
    {
        int i = 1;
        List<Tok>? top = null;
        if (t[i].W("TOP"))
        {
            if (t[i + 1].S("(")) { int c = Sql.Match(t, i + 1); top = t.GetRange(i + 1, c - i); i = c + 1; }
            else { top = new List<Tok> { t[i + 1] }; i += 2; }
        }
        int setAt = Sql.FindTop(t, i, "SET");
        if (setAt < 0) throw Sql.SyntaxAt(t);
        var targetToks = t.GetRange(i, setAt - i);
        string target = targetToks[0].V;
        int outAt = Sql.FindTop(t, setAt + 1, "OUTPUT");
        int fromAt = Sql.FindTop(t, setAt + 1, "FROM");
        int whereAt = Sql.FindTop(t, setAt + 1, "WHERE");
        int setEnd = new[] { outAt, fromAt, whereAt, t.Count }.Where(x => x >= 0).Min();
        var sets = Sql.SplitCommas(t.GetRange(setAt + 1, setEnd - setAt - 1));
        List<Item>? output = null;
        if (outAt >= 0)
        {
            int outEnd = new[] { fromAt, whereAt, t.Count }.Where(x => x > outAt).Min();
            output = Sql.ItemsOf(t.GetRange(outAt + 1, outEnd - outAt - 1));
        }
        var from = fromAt >= 0 ? t.GetRange(fromAt, (whereAt > fromAt ? whereAt : t.Count) - fromAt) : new List<Tok>();
        var where = whereAt >= 0 ? t.GetRange(whereAt + 1, t.Count - whereAt - 1) : new List<Tok>();

        // SET ..., @v = expr: the variable is assigned when at least one row is updated
        var assigns = new List<(string Name, List<Tok> Expr)>();
        var colSets = new List<List<Tok>>();
        foreach (var s in sets)
        {
            if (s.Count >= 3 && s[0].K == TK.Param && s[1].S("=")) assigns.Add((s[0].V, s.GetRange(2, s.Count - 2)));
            else colSets.Add(s);
        }
        var scope = Sql.ScopeOf(t, Cat, VarType, target);

        if (top != null)
        {
            var sub = new List<Tok> { Tok.Word("rowid"), Tok.Word("IN"), Tok.Sym("("), Tok.Word("SELECT"), Tok.Word("TOP") };
            sub.AddRange(top);
            sub.AddRange(new[] { Tok.Word("rowid"), Tok.Word("FROM") });
            sub.AddRange(targetToks);
            if (where.Count > 0) { sub.Add(Tok.Word("WHERE")); sub.AddRange(where); }
            sub.Add(Tok.Sym(")"));
            where = sub;
        }

        bool oldValues = output != null && output.Any(o => o.Expr.Count > 2 && o.Expr[0].W("deleted"));
        if (oldValues && output!.Any(o => o.Expr.Count > 2 && o.Expr[0].W("inserted")))
            throw new SqlError(102, "OUTPUT with both inserted and deleted is not supported by the stand-in.");

        List<Tok> UpdateToks(List<Tok> whereToks)
        {
            var u = new List<Tok> { Tok.Word("UPDATE") };
            u.AddRange(targetToks);
            u.Add(Tok.Word("SET"));
            for (int k = 0; k < colSets.Count; k++) { if (k > 0) u.Add(Tok.Sym(",")); u.AddRange(colSets[k]); }
            u.AddRange(from);
            if (whereToks.Count > 0) { u.Add(Tok.Word("WHERE")); u.AddRange(whereToks); }
            return u;
        }

        long changes;
        if (oldValues)
        {
            // deleted.* = the rows as they were: read them first, then update exactly those rows
            var sel = new List<Tok> { Tok.Word("SELECT"), Tok.Word("rowid") };
            foreach (var o in output!) { sel.Add(Tok.Sym(",")); sel.AddRange(Strip(o.Expr)); }
            sel.Add(Tok.Word("FROM"));
            sel.AddRange(targetToks);
            if (where.Count > 0) { sel.Add(Tok.Word("WHERE")); sel.AddRange(where); }
            Sql.MarkConcat(sel, scope);
            var old = Run(Sql.Render(Sql.ToSqlite(sel)), out var meta, out _);
            var ids = old.Select(r => (long)r[0]!).ToList();
            var u = UpdateToks(Lexer.Lex("rowid IN (" + (ids.Count == 0 ? "NULL" : string.Join(",", ids)) + ")"));
            Sql.MarkConcat(u, scope);
            Run(Sql.Render(Sql.ToSqlite(u)), out _, out changes);
            var rows = old.Select(r => r.Skip(1).ToArray()).ToList();
            Emit(meta.Skip(1).ToArray(), output, scope, rows, CmdUpdate, changes);
        }
        else
        {
            var u = UpdateToks(where);
            if (output != null) { u.Add(Tok.Word("RETURNING")); u.AddRange(Returning(output)); }
            Sql.MarkConcat(u, scope);
            var rows = Run(Sql.Render(Sql.ToSqlite(u)), out var meta, out changes);
            if (output != null) Emit(meta, output, scope, rows, CmdUpdate, changes);
            else Done(CmdUpdate, changes);
        }
        if (changes > 0)
            foreach (var (name, expr) in assigns)
            {
                if (!vars.TryGetValue(name, out var v)) throw new SqlError(137, $"Must declare the scalar variable \"{name}\".");
                v.Value = Coerce(Eval(expr), v.Type);
            }
        rowcount = changes;
    }

    /// <summary>MERGE t USING (SELECT x AS k ...) s ON ... WHEN MATCHED THEN UPDATE ... WHEN NOT MATCHED THEN INSERT ...</summary>
    void Merge(List<Tok> t)
    {
        int i = 1;
        if (t[i].W("INTO")) i++;
        var target = t[i].V;
        i++;
        if (t[i].W("AS")) i++;
        string talias = t[i].W("USING") ? target : t[i++].V;
        if (!t[i].W("USING") || !t[i + 1].S("(") || !t[i + 2].W("SELECT")) throw new SqlError(102, "Only MERGE ... USING (SELECT ...) is supported by the stand-in.");
        int close = Sql.Match(t, i + 1);
        var source = Sql.SelectItems(t, i + 2);
        int j = close + 1;
        if (t[j].W("AS")) j++;
        string salias = t[j++].V;
        if (!t[j].W("ON")) throw Sql.SyntaxAt(t);
        int firstWhen = Sql.FindTop(t, j + 1, "WHEN");
        var on = t.GetRange(j + 1, firstWhen - j - 1);
        List<Tok>? upd = null, insCols = null, insVals = null;
        int w = firstWhen;
        while (w >= 0 && w < t.Count)
        {
            int next = Sql.FindTop(t, w + 1, "WHEN");
            var clause = t.GetRange(w, (next < 0 ? t.Count : next) - w);
            int thenAt = clause.FindIndex(x => x.W("THEN"));
            bool notMatched = clause[1].W("NOT");
            var action = clause.GetRange(thenAt + 1, clause.Count - thenAt - 1);
            if (!notMatched && action[0].W("UPDATE") && action[1].W("SET")) upd = action.GetRange(2, action.Count - 2);
            else if (notMatched && action[0].W("INSERT"))
            {
                int c1 = Sql.Match(action, 1);
                insCols = action.GetRange(2, c1 - 2);
                int vAt = c1 + 1;
                if (!action[vAt].W("VALUES")) throw Sql.SyntaxAt(action);
                int c2 = Sql.Match(action, vAt + 1);
                insVals = action.GetRange(vAt + 2, c2 - vAt - 2);
            }
            else throw new SqlError(102, "This MERGE clause is not supported by the stand-in.");
            w = next;
        }
        List<Tok> Src(List<Tok> x) => Sql.ReplaceSource(x, salias, source);
        var scope = Sql.ScopeOf(t, Cat, VarType, target);
        long changes = 0;
        var cond = Src(on);
        if (upd != null)
        {
            var u = Lexer.Lex($"UPDATE {Quote(target)} AS {Quote(talias)} SET");
            u.AddRange(Src(upd));
            u.Add(Tok.Word("WHERE"));
            u.AddRange(cond);
            Sql.MarkConcat(u, scope);
            Run(Sql.Render(Sql.ToSqlite(u)), out _, out changes);
        }
        else
        {
            var q = Lexer.Lex($"SELECT 1 FROM {Quote(target)} AS {Quote(talias)} WHERE");
            q.AddRange(cond);
            changes = Run(Sql.Render(Sql.ToSqlite(q)), out _, out _).Count > 0 ? -1 : 0;
        }
        if (changes == 0 && insCols != null)
        {
            var ins = Lexer.Lex($"INSERT INTO {Quote(target)} (");
            ins.AddRange(insCols);
            ins.AddRange(Lexer.Lex(") VALUES ("));
            ins.AddRange(Src(insVals!));
            ins.Add(Tok.Sym(")"));
            Sql.MarkConcat(ins, scope);
            Run(Sql.Render(Sql.ToSqlite(ins)), out _, out changes);
            if (changes > 0 && Cat.Get(target)?.HasIdentity == true) identity = raw.sqlite3_last_insert_rowid(db);
        }
        if (changes < 0) changes = 0;
        Done(CmdMerge, changes);
        rowcount = changes;
    }

    static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>Removes the OUTPUT clause (up to one of the words) and gives its items.</summary>
    static List<Item>? CutOutput(ref List<Tok> t, params string[] endWords)
    {
        int at = Sql.FindTop(t, 1, "OUTPUT");
        if (at < 0) return null;
        int end = Sql.FindTop(t, at + 1, endWords);
        if (end < 0) end = t.Count;
        var items = Sql.ItemsOf(t.GetRange(at + 1, end - at - 1));
        if (Sql.FindTop(t, at + 1, "INTO") is int into && into >= 0 && into < end) throw new SqlError(102, "OUTPUT INTO is not supported by the stand-in.");
        t = t.Take(at).Concat(t.Skip(end)).ToList();
        return items;
    }

    static List<Tok> Strip(List<Tok> e) =>
        e.Count > 2 && (e[0].W("inserted") || e[0].W("deleted")) && e[1].S(".") ? e.Skip(2).ToList() : e;

    static List<Tok> Returning(List<Item> items)
    {
        var r = new List<Tok>();
        foreach (var it in items)
        {
            if (r.Count > 0) r.Add(Tok.Sym(","));
            r.AddRange(Strip(it.Expr));
            if (it.Name.Length > 0 && !(it.Expr.Count == 3 && string.Equals(it.Expr[2].V, it.Name, StringComparison.OrdinalIgnoreCase)))
            { r.Add(Tok.Word("AS")); r.Add(new Tok(TK.Quoted, it.Name)); }
        }
        return r;
    }

    // ── CREATE TABLE / CREATE INDEX ──

    void Create(List<Tok> t, bool schemaMode)
    {
        int i = 1;
        bool unique = false;
        if (t[i].W("UNIQUE")) { unique = true; i++; }
        if (t[i].W("CLUSTERED") || t[i].W("NONCLUSTERED")) i++;
        if (t[i].W("INDEX"))
        {
            string name = t[i + 1].V;
            if (!t[i + 2].W("ON")) throw Sql.SyntaxAt(t);
            string table = t[i + 3].V;
            int open = i + 4, close = Sql.Match(t, open);
            var cols = t.GetRange(open + 1, close - open - 1);
            Exec($"CREATE {(unique ? "UNIQUE " : "")}INDEX IF NOT EXISTS {Quote(name)} ON {Quote(table)} ({Sql.Render(cols)})");
            Done(0, null);
            return;
        }
        if (!t[i].W("TABLE")) throw new SqlError(102, "Only CREATE TABLE and CREATE INDEX are supported by the stand-in.");
        string tbl = t[i + 1].V;
        int o = i + 2;
        if (!t[o].S("(")) throw Sql.SyntaxAt(t);
        int end = Sql.Match(t, o);
        var defs = Sql.SplitCommas(t.GetRange(o + 1, end - o - 1));
        var cols2 = new List<(string Name, SqlType Type, bool Ident, string Sqlite)>();
        var constraints = new List<string>();
        foreach (var d in defs)
        {
            if (d.Count == 0) continue;
            if (d[0].W("CONSTRAINT") || d[0].W("PRIMARY") || d[0].W("UNIQUE") || d[0].W("FOREIGN") || d[0].W("CHECK"))
            {
                var c = d.Where(x => !(x.W("CLUSTERED") || x.W("NONCLUSTERED"))).ToList();
                constraints.Add(Sql.Render(c));
                continue;
            }
            string name = d[0].V;
            int k = 1;
            var ty = SqlType.Read(d, ref k) ?? throw new SqlError(2715, $"Column, parameter, or variable #{cols2.Count + 1}: Cannot find data type {(d.Count > 1 ? d[1].V : "")}.");
            var sb = new StringBuilder(Quote(name));
            bool ident = false, pk = false;
            for (; k < d.Count; k++)
            {
                var x = d[k];
                if (x.W("IDENTITY")) { ident = true; if (k + 1 < d.Count && d[k + 1].S("(")) k = Sql.Match(d, k + 1); }
                else if (x.W("PRIMARY") && k + 1 < d.Count && d[k + 1].W("KEY")) { pk = true; k++; }
                else if (x.W("CLUSTERED") || x.W("NONCLUSTERED") || x.W("NULL")) { }
                else if (x.W("NOT") && k + 1 < d.Count && d[k + 1].W("NULL")) { sb.Append(" NOT NULL"); k++; }
                else if (x.W("UNIQUE")) sb.Append(" UNIQUE");
                else if (x.W("DEFAULT"))
                {
                    int s = k + 1, e = s + 1;
                    if (d[s].S("(")) e = Sql.Match(d, s) + 1;
                    else if (s + 1 < d.Count && d[s + 1].S("(")) e = Sql.Match(d, s + 1) + 1;
                    else if (d[s].S("-")) e = s + 2;
                    sb.Append(" DEFAULT (" + Sql.Render(Sql.ToSqlite(d.GetRange(s, e - s))) + ")");
                    k = e - 1;
                }
                else if (x.W("CONSTRAINT")) k++;   // CONSTRAINT name DEFAULT ...
                else throw new SqlError(102, $"Incorrect syntax near '{x.V}' in CREATE TABLE {tbl}.");
            }
            string def;
            if (ident) def = Quote(name) + " INTEGER PRIMARY KEY AUTOINCREMENT";
            else
            {
                def = sb.ToString();
                def = def.Insert(Quote(name).Length, " " + ty.Affinity + (ty.IsString ? " COLLATE NOCASE" : ""));
                if (pk) def += " PRIMARY KEY";
            }
            cols2.Add((name, ty, ident, def));
        }
        bool exists = Query($"SELECT 1 FROM sqlite_master WHERE type='table' AND name = '{tbl.Replace("'", "''")}' COLLATE NOCASE").Count > 0;
        if (exists && !schemaMode) throw new SqlError(2714, $"There is already an object named '{tbl}' in the database.");
        if (!exists)
            Exec($"CREATE TABLE {Quote(tbl)} ({string.Join(", ", cols2.Select(c => c.Sqlite).Concat(constraints))})");
        else
        {
            var have = Query($"SELECT name FROM pragma_table_info('{tbl.Replace("'", "''")}')").Select(r => (string)r[0]!).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var c in cols2.Where(c => !have.Contains(c.Name)))
            {
                try { Exec($"ALTER TABLE {Quote(tbl)} ADD COLUMN {c.Sqlite}"); Console.Error.WriteLine($"schema: added column {tbl}.{c.Name}"); }
                catch (SqlError e) { Console.Error.WriteLine($"schema: cannot add column {tbl}.{c.Name}: {e.Message}"); }
            }
        }
        Exec($"DELETE FROM __stub_columns WHERE tbl = '{tbl.Replace("'", "''")}' COLLATE NOCASE");
        for (int k = 0; k < cols2.Count; k++)
            Exec($"INSERT INTO __stub_columns VALUES ('{tbl.Replace("'", "''")}', '{cols2[k].Name.Replace("'", "''")}', '{cols2[k].Type}', {k}, {(cols2[k].Ident ? 1 : 0)})");
        if (!exists && schemaMode) Console.Error.WriteLine("schema: created table " + tbl);
        if (!schemaMode) LoadCatalog();
        Done(0, null);
    }

    // ── running one SQLite statement ──

    sealed record Meta(string Name, string? Table, string? Origin, string? Decl);

    List<object?[]> Run(string sql, out Meta[] meta, out long changes)
    {
        if (Environment.GetEnvironmentVariable("STUB_SQL_TRACE") == "1") Console.Error.WriteLine("sqlite> " + sql);
        if (raw.sqlite3_prepare_v2(db, sql, out sqlite3_stmt st) != raw.SQLITE_OK) throw MapError(sql);
        var rows = new List<object?[]>();
        using (st)
        {
            int np = raw.sqlite3_bind_parameter_count(st);
            for (int i = 1; i <= np; i++)
            {
                string name = raw.sqlite3_bind_parameter_name(st, i).utf8_to_string();
                object? v;
                if (name == "@__rowcount") v = rowcount;
                else if (name == "@__identity") v = identity;
                else if (name == "@__client_address") v = ClientAddress;
                else if (vars.TryGetValue(name, out var var)) v = var.Value;
                else throw new SqlError(137, $"Must declare the scalar variable \"{name}\".");
                Bind(st, i, v);
            }
            int n = raw.sqlite3_column_count(st);
            meta = new Meta[n];
            for (int i = 0; i < n; i++)
                meta[i] = new Meta(raw.sqlite3_column_name(st, i).utf8_to_string(), raw.sqlite3_column_table_name(st, i).utf8_to_string(),
                                   raw.sqlite3_column_origin_name(st, i).utf8_to_string(), raw.sqlite3_column_decltype(st, i).utf8_to_string());
            int rc;
            while ((rc = raw.sqlite3_step(st)) == raw.SQLITE_ROW) rows.Add(ReadRow(st, n));
            if (rc != raw.SQLITE_DONE) throw MapError(sql);
        }
        changes = raw.sqlite3_changes(db);
        if (!sql.StartsWith("INSERT", StringComparison.OrdinalIgnoreCase) && !sql.StartsWith("UPDATE", StringComparison.OrdinalIgnoreCase)
            && !sql.StartsWith("DELETE", StringComparison.OrdinalIgnoreCase)) changes = 0;
        return rows;
    }

    static void Bind(sqlite3_stmt st, int i, object? v)
    {
        switch (v)
        {
            case null: raw.sqlite3_bind_null(st, i); break;
            case long l: raw.sqlite3_bind_int64(st, i, l); break;
            case double d: raw.sqlite3_bind_double(st, i, d); break;
            case string s: raw.sqlite3_bind_text(st, i, s); break;
            case byte[] b: raw.sqlite3_bind_blob(st, i, b); break;
            default: raw.sqlite3_bind_text(st, i, Convert.ToString(v, CultureInfo.InvariantCulture)); break;
        }
    }

    static object?[] ReadRow(sqlite3_stmt st, int n)
    {
        var row = new object?[n];
        for (int i = 0; i < n; i++)
            row[i] = raw.sqlite3_column_type(st, i) switch
            {
                raw.SQLITE_INTEGER => raw.sqlite3_column_int64(st, i),
                raw.SQLITE_FLOAT => raw.sqlite3_column_double(st, i),
                raw.SQLITE_TEXT => raw.sqlite3_column_text(st, i).utf8_to_string(),
                raw.SQLITE_BLOB => raw.sqlite3_column_blob(st, i).ToArray(),
                _ => null,
            };
        return row;
    }

    void Done(ushort cmd, long? count) => output.Done(cmd, nocount ? null : count);

    /// <summary>Works out each column's T-SQL type (catalog, then the T-SQL expression, then the values) and sends the rows.</summary>
    void Emit(Meta[] meta, List<Item> items, Scope scope, List<object?[]> rows, ushort cmd, long count)
    {
        var cols = new Column[meta.Length];
        bool itemsFit = items.Count == meta.Length;
        for (int i = 0; i < meta.Length; i++)
        {
            SqlType? ty = null;
            if (meta[i].Table != null && meta[i].Origin != null) ty = Cat.Get(meta[i].Table!)?.Col(meta[i].Origin!);
            if (ty == null && itemsFit) ty = Sql.TypeOf(items[i].Expr, scope);
            if (ty == null || !Values.Fits(ty, rows, i)) ty = Values.Guess(rows, i);
            string name = itemsFit ? items[i].Name : meta[i].Name;
            cols[i] = new Column(name, ty);
        }
        output.Result(cols, rows);
        output.Done(cmd, nocount ? null : count);
    }

    static object? Coerce(object? v, SqlType ty)
    {
        if (v == null) return null;
        try
        {
            if (ty.IsInt || ty.K == SK.Bit)
            {
                long l = v switch { long x => x, double d => (long)d, string s => (long)double.Parse(s, CultureInfo.InvariantCulture), _ => Convert.ToInt64(v) };
                return ty.K == SK.Bit ? (l != 0 ? 1L : 0L) : l;
            }
            if (ty.K is SK.Float or SK.Real or SK.Decimal) return v is string s2 ? double.Parse(s2, CultureInfo.InvariantCulture) : Convert.ToDouble(v, CultureInfo.InvariantCulture);
            if (ty.IsString || ty.K == SK.Guid) return v is byte[] ? v : Convert.ToString(v, CultureInfo.InvariantCulture);
            if (ty.IsDate) return Functions.ToDate(v) is DateTime d2 ? Functions.FormatDate(d2, ty.K == SK.Date) : v;
        }
        catch (FormatException) { throw new SqlError(245, $"Conversion failed when converting the value '{v}' to data type {ty}."); }
        return v;
    }

    SqlError MapError(string sql)
    {
        string msg = raw.sqlite3_errmsg(db).utf8_to_string();
        int ext = raw.sqlite3_extended_errcode(db);
        if (Environment.GetEnvironmentVariable("STUB_SQL_TRACE") == "1") Console.Error.WriteLine($"sqlite error {ext}: {msg}");
        var m = Regex.Match(msg, @"^no such table: (?:main\.)?(.+)$");
        if (m.Success) return new SqlError(208, $"Invalid object name '{m.Groups[1].Value}'.");
        m = Regex.Match(msg, @"^no such column: (.+)$");
        if (m.Success) return new SqlError(207, $"Invalid column name '{m.Groups[1].Value.Split('.').Last()}'.");
        m = Regex.Match(msg, @"constraint failed: ([^.,\s]+)");
        string tbl = m.Success ? m.Groups[1].Value : "?";
        if (ext == raw.SQLITE_CONSTRAINT_PRIMARYKEY)
            return new SqlError(2627, $"Violation of PRIMARY KEY constraint 'PK_{tbl}'. Cannot insert duplicate key in object 'dbo.{tbl}'.", 14);
        if (ext == raw.SQLITE_CONSTRAINT_UNIQUE)
            return new SqlError(2601, $"Cannot insert duplicate key row in object 'dbo.{tbl}' with unique index 'UQ_{tbl}'.", 14);
        if (ext == raw.SQLITE_CONSTRAINT_NOTNULL)
        {
            var c = Regex.Match(msg, @"failed: ([^.]+)\.(\S+)");
            return new SqlError(515, $"Cannot insert the value NULL into column '{(c.Success ? c.Groups[2].Value : "?")}', table 'dbo.{(c.Success ? c.Groups[1].Value : "?")}'; column does not allow nulls. INSERT fails.");
        }
        if ((ext & 0xFF) == raw.SQLITE_BUSY || (ext & 0xFF) == raw.SQLITE_LOCKED) return new SqlError(1222, "Lock request time out period exceeded.");
        if (msg.Contains("syntax error")) return new SqlError(102, "Incorrect syntax (stand-in: " + msg + ") in: " + sql);
        return new SqlError(50000, "stand-in: " + msg + " in: " + sql);
    }
}

/// <summary>Typing by the values themselves, when nothing better is known.</summary>
static class Values
{
    static readonly Regex Stamp = new(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{7}$", RegexOptions.Compiled);

    public static SqlType Guess(List<object?[]> rows, int i)
    {
        bool anyInt = false, big = false, anyReal = false, anyText = false, allStamp = true, anyBlob = false, longText = false;
        foreach (var r in rows)
        {
            switch (r[i])
            {
                case null: break;
                case long l: anyInt = true; if (l is < int.MinValue or > int.MaxValue) big = true; break;
                case double: anyReal = true; break;
                case string s: anyText = true; if (!Stamp.IsMatch(s)) allStamp = false; if (s.Length > 4000) longText = true; break;
                case byte[]: anyBlob = true; break;
            }
        }
        if (anyBlob && !anyText && !anyInt && !anyReal) return SqlType.VarBinMax;
        if (anyText) return allStamp && !anyInt && !anyReal && !anyBlob ? SqlType.DateTime2 : longText ? SqlType.NVarMax : SqlType.NVarChar;
        if (anyReal) return SqlType.Float;
        if (anyInt) return big ? SqlType.BigInt : SqlType.Int;
        return SqlType.Int;
    }

    /// <summary>Whether every value of column i can be sent as that type.</summary>
    public static bool Fits(SqlType ty, List<object?[]> rows, int i)
    {
        foreach (var r in rows)
        {
            var v = r[i];
            if (v == null) continue;
            if (ty.IsInt)
            {
                long l;
                if (v is long x) l = x;
                else if (v is double d && Math.Abs(d) < 9e18) l = (long)d;
                else if (v is string s && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var y)) l = y;
                else return false;
                bool ok = ty.K switch { SK.TinyInt => l is >= 0 and <= 255, SK.SmallInt => l is >= short.MinValue and <= short.MaxValue, SK.Int => l is >= int.MinValue and <= int.MaxValue, _ => true };
                if (!ok) return false;
            }
            else if (ty.K == SK.Bit) { if (v is not (long or double)) return false; }
            else if (ty.K is SK.Float or SK.Real or SK.Decimal) { if (v is string s && !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) return false; if (v is byte[]) return false; }
            else if (ty.IsDate) { if (Functions.ToDate(v) == null) return false; }
            else if (ty.K == SK.Guid) { if (!(v is string g && System.Guid.TryParse(g, out _))) return false; }
        }
        return true;
    }
}

/// <summary>The T-SQL functions SQLite lacks, registered on each connection, and date helpers.</summary>
static class Functions
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly System.Collections.Concurrent.ConcurrentDictionary<(string, string), Regex> LikeCache = new();
    static readonly string[] DateFormats =
    { "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.FFFFFFF",
      "yyyy-MM-ddTHH:mm:ss", "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyy/MM/dd", "yyyy/MM/dd HH:mm:ss", "yyyy.MM.dd" };

    public static string FormatDate(DateTime d, bool dateOnly = false) =>
        dateOnly ? d.ToString("yyyy-MM-dd", Inv) : d.ToString("yyyy-MM-dd HH:mm:ss.fffffff", Inv);

    public static DateTime? ToDate(object? v)
    {
        switch (v)
        {
            case string s:
                return DateTime.TryParseExact(s.Trim(), DateFormats, Inv, DateTimeStyles.AllowWhiteSpaces, out var d) ? d
                     : DateTime.TryParse(s, Inv, DateTimeStyles.None, out d) ? d : null;
            case long l: return new DateTime(1900, 1, 1).AddDays(l);
            case double x: return new DateTime(1900, 1, 1).AddDays(x);
            default: return null;
        }
    }

    static object? Arg(sqlite3_value v) => raw.sqlite3_value_type(v) switch
    {
        raw.SQLITE_INTEGER => raw.sqlite3_value_int64(v),
        raw.SQLITE_FLOAT => raw.sqlite3_value_double(v),
        raw.SQLITE_TEXT => raw.sqlite3_value_text(v).utf8_to_string(),
        raw.SQLITE_BLOB => raw.sqlite3_value_blob(v).ToArray(),
        _ => null,
    };

    static void Result(sqlite3_context ctx, object? r)
    {
        switch (r)
        {
            case null: raw.sqlite3_result_null(ctx); break;
            case long l: raw.sqlite3_result_int64(ctx, l); break;
            case int i: raw.sqlite3_result_int64(ctx, i); break;
            case double d: raw.sqlite3_result_double(ctx, d); break;
            case byte[] b: raw.sqlite3_result_blob(ctx, b); break;
            default: raw.sqlite3_result_text(ctx, Convert.ToString(r, Inv)); break;
        }
    }

    static void Fn(sqlite3 db, string name, int n, Func<object?[], object?> f, bool deterministic = true)
    {
        int rc = raw.sqlite3_create_function(db, name, n, raw.SQLITE_UTF8 | (deterministic ? raw.SQLITE_DETERMINISTIC : 0), null,
            (sqlite3_context ctx, object _, sqlite3_value[] args) =>
            {
                try { Result(ctx, f(args.Select(Arg).ToArray())); }
                catch (Exception e) { raw.sqlite3_result_error(ctx, name + ": " + e.Message); }
            });
        if (rc != raw.SQLITE_OK) throw new Exception("cannot register " + name);
    }

    static DateTime Ms(DateTime d) => new(d.Ticks - d.Ticks % TimeSpan.TicksPerMillisecond, d.Kind);

    public static void Register(sqlite3 db)
    {
        Fn(db, "getdate", 0, _ => FormatDate(Ms(DateTime.Now)), false);
        Fn(db, "getutcdate", 0, _ => FormatDate(Ms(DateTime.UtcNow)), false);
        Fn(db, "sysdatetime", 0, _ => FormatDate(DateTime.Now), false);
        Fn(db, "sysutcdatetime", 0, _ => FormatDate(DateTime.UtcNow), false);
        Fn(db, "newid", 0, _ => Guid.NewGuid().ToString().ToUpperInvariant(), false);
        Fn(db, "dateadd", 3, a => DateAdd(a[0] as string ?? "", a[1], a[2]));
        Fn(db, "datediff", 3, a => DateDiff(a[0] as string ?? "", a[1], a[2]));
        Fn(db, "todate", 1, a => a[0] == null ? null : ToDate(a[0]) is DateTime d ? FormatDate(d, true) : throw Conv(a[0], "date"));
        Fn(db, "todatetime", 1, a => a[0] == null ? null : ToDate(a[0]) is DateTime d ? FormatDate(d) : throw Conv(a[0], "datetime"));
        Fn(db, "fmtdate", 2, a => FmtDate(a[0], a[1] is long s ? (int)s : 0));
        Fn(db, "tsql_str", 1, a => Str(a[0]));
        Fn(db, "tsql_format", 2, a => a[0] == null || a[1] == null ? null
            : ToDateStrict(a[0]) is DateTime d ? d.ToString((string)a[1]!, Inv)
            : a[0] is long l ? l.ToString((string)a[1]!, Inv) : a[0] is double x ? x.ToString((string)a[1]!, Inv) : Str(a[0]));
        Fn(db, "tsql_right", 2, a => a[0] == null || a[1] == null ? null : Str(a[0]) is string s ? s.Substring(Math.Max(0, s.Length - (int)Convert.ToInt64(a[1], Inv))) : null);
        Fn(db, "charindex", 2, a => CharIndex(a[0], a[1], 1));
        Fn(db, "charindex", 3, a => CharIndex(a[0], a[1], a[2] is long s ? s : 1));
        Fn(db, "datalength", 1, a => a[0] switch { null => null, byte[] b => (long)b.Length, string s => (long)Encoding.Unicode.GetByteCount(s), long => 8L, double => 8L, _ => null });
        // X LIKE Y [ESCAPE Z] calls like(Y, X[, Z]): T-SQL patterns, case-insensitive as under a CI collation
        Fn(db, "like", 2, a => Like(a[0], a[1], null));
        Fn(db, "like", 3, a => Like(a[0], a[1], a[2] as string));
    }

    static SqlError Conv(object? v, string to) => new(241, $"Conversion failed when converting date and/or time from character string '{v}' to {to}.");

    static DateTime? ToDateStrict(object? v) => v is string ? ToDate(v) : null;

    static string? Str(object? v) => v switch
    {
        null => null,
        string s => s,
        long l => l.ToString(Inv),
        double d => d.ToString("0.############", Inv),
        byte[] b => Encoding.UTF8.GetString(b),
        _ => Convert.ToString(v, Inv),
    };

    static object? CharIndex(object? find, object? within, long start)
    {
        if (find == null || within == null) return null;
        string f = Str(find)!, w = Str(within)!;
        int from = (int)Math.Max(0, start - 1);
        if (from > w.Length) return 0L;
        int i = w.IndexOf(f, from, StringComparison.OrdinalIgnoreCase);
        return (long)(i + 1);
    }

    static object? Like(object? pattern, object? value, string? escape)
    {
        if (pattern == null || value == null) return null;
        string p = Str(pattern)!, v = Str(value)!;
        var re = LikeCache.GetOrAdd((p, escape ?? ""), k => new Regex(LikeRegex(k.Item1, k.Item2), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant));
        return re.IsMatch(v) ? 1L : 0L;
    }

    static string LikeRegex(string p, string esc)
    {
        var sb = new StringBuilder("^");
        for (int i = 0; i < p.Length; i++)
        {
            char c = p[i];
            if (esc.Length == 1 && c == esc[0] && i + 1 < p.Length) { sb.Append(Regex.Escape(p[++i].ToString())); continue; }
            if (c == '%') { sb.Append(".*"); continue; }
            if (c == '_') { sb.Append('.'); continue; }
            if (c == '[')
            {
                int close = p.IndexOf(']', i + 2 <= p.Length ? i + 2 : i + 1);
                if (close > i)
                {
                    string inner = p.Substring(i + 1, close - i - 1);
                    bool neg = inner.StartsWith('^') && inner.Length > 1;
                    if (neg) inner = inner[1..];
                    var cls = new StringBuilder(neg ? "[^" : "[");
                    foreach (char ch in inner) cls.Append(ch == '-' ? "-" : Regex.Escape(ch.ToString()).Replace("]", "\\]"));
                    sb.Append(cls).Append(']');
                    i = close;
                    continue;
                }
            }
            sb.Append(Regex.Escape(c.ToString()));
        }
        return sb.Append('$').ToString();
    }

    static string? FmtDate(object? v, int style)
    {
        if (v == null) return null;
        if (ToDateStrict(v) is not DateTime d) return Str(v);
        string f = style switch
        {
            20 or 120 => "yyyy-MM-dd HH:mm:ss",
            21 or 25 or 121 => "yyyy-MM-dd HH:mm:ss.fff",
            126 or 127 => "yyyy-MM-ddTHH:mm:ss.fff",
            23 => "yyyy-MM-dd",
            112 => "yyyyMMdd",
            8 or 108 => "HH:mm:ss",
            102 => "yyyy.MM.dd",
            111 => "yyyy/MM/dd",
            101 => "MM/dd/yyyy",
            103 => "dd/MM/yyyy",
            _ => "MMM d yyyy h:mmtt",
        };
        return d.ToString(f, Inv);
    }

    static string Unit(string u) => u.ToLowerInvariant() switch
    {
        "year" or "yy" or "yyyy" => "year",
        "quarter" or "qq" or "q" => "quarter",
        "month" or "mm" or "m" => "month",
        "dayofyear" or "dy" or "y" or "day" or "dd" or "d" or "weekday" or "dw" or "w" => "day",
        "week" or "wk" or "ww" => "week",
        "hour" or "hh" => "hour",
        "minute" or "mi" or "n" => "minute",
        "second" or "ss" or "s" => "second",
        "millisecond" or "ms" => "millisecond",
        "microsecond" or "mcs" => "microsecond",
        "nanosecond" or "ns" => "nanosecond",
        _ => throw new Exception("'" + u + "' is not a recognized dateadd option."),
    };

    static object? DateAdd(string unit, object? n, object? d)
    {
        if (n == null || d == null) return null;
        var date = ToDate(d) ?? throw Conv(d, "datetime");
        long k = n switch { long l => l, double x => (long)x, string s => long.Parse(s, Inv), _ => 0 };
        DateTime r = Unit(unit) switch
        {
            "year" => date.AddYears((int)k),
            "quarter" => date.AddMonths((int)k * 3),
            "month" => date.AddMonths((int)k),
            "week" => date.AddDays(k * 7),
            "day" => date.AddDays(k),
            "hour" => date.AddHours(k),
            "minute" => date.AddMinutes(k),
            "second" => date.AddSeconds(k),
            "millisecond" => date.AddMilliseconds(k),
            "microsecond" => date.AddTicks(k * 10),
            _ => date.AddTicks(k / 100),
        };
        bool dateOnly = d is string s2 && s2.Trim().Length == 10;
        return FormatDate(r, dateOnly);
    }

    static object? DateDiff(string unit, object? a, object? b)
    {
        if (a == null || b == null) return null;
        var x = ToDate(a) ?? throw Conv(a, "datetime");
        var y = ToDate(b) ?? throw Conv(b, "datetime");
        long Floor(DateTime t, long per) => t.Ticks / per;
        return Unit(unit) switch
        {
            "year" => (long)(y.Year - x.Year),
            "quarter" => (long)((y.Year - x.Year) * 4 + (y.Month - 1) / 3 - (x.Month - 1) / 3),
            "month" => (long)((y.Year - x.Year) * 12 + y.Month - x.Month),
            "week" => (long)((y.Date.AddDays(-(int)y.DayOfWeek) - x.Date.AddDays(-(int)x.DayOfWeek)).Days / 7),
            "day" => (long)(y.Date - x.Date).Days,
            "hour" => Floor(y, TimeSpan.TicksPerHour) - Floor(x, TimeSpan.TicksPerHour),
            "minute" => Floor(y, TimeSpan.TicksPerMinute) - Floor(x, TimeSpan.TicksPerMinute),
            "second" => Floor(y, TimeSpan.TicksPerSecond) - Floor(x, TimeSpan.TicksPerSecond),
            "millisecond" => Floor(y, TimeSpan.TicksPerMillisecond) - Floor(x, TimeSpan.TicksPerMillisecond),
            "microsecond" => Floor(y, 10) - Floor(x, 10),
            _ => (y.Ticks - x.Ticks) * 100,
        };
    }
}
