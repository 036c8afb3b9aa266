// T-SQL side of the stand-in: tokens, statements, column types, and the rewriting of the T-SQL
// forms that this project's SQL uses into SQLite. Not a general T-SQL engine.
using System.Globalization;
using System.Text;

namespace SqlServerStub;

enum TK { Word, Quoted, Str, NStr, Num, Param, SysVar, Sym }

sealed class Tok
{
    public readonly TK K;
    public readonly string V;
    public Tok(TK k, string v) { K = k; V = v; }
    public bool W(string w) => K == TK.Word && string.Equals(V, w, StringComparison.OrdinalIgnoreCase);
    public bool S(string s) => K == TK.Sym && V == s;
    public bool IsName => K == TK.Word || K == TK.Quoted;
    public string Render() => K switch
    {
        TK.Str or TK.NStr => "'" + V.Replace("'", "''") + "'",
        TK.Quoted => "\"" + V.Replace("\"", "\"\"") + "\"",
        _ => V,
    };
    public override string ToString() => Render();
    public static Tok Word(string w) => new(TK.Word, w);
    public static Tok Sym(string s) => new(TK.Sym, s);
}

/// <summary>An error that goes back to the client as an ERROR token.</summary>
sealed class SqlError : Exception
{
    public readonly int Number;
    public readonly byte Class;
    public SqlError(int number, string message, byte cls = 16) : base(message) { Number = number; Class = cls; }
    public static SqlError Syntax(string what) => new(102, "Incorrect syntax near '" + what + "'.");
}

static class Lexer
{
    public static List<Tok> Lex(string s)
    {
        var list = new List<Tok>();
        int i = 0, n = s.Length;
        while (i < n)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? n : e + 2; continue; }
            if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'') { i++; list.Add(new Tok(TK.NStr, Quoted(s, ref i, '\'', '\''))); continue; }
            if (c == '\'') { list.Add(new Tok(TK.Str, Quoted(s, ref i, '\'', '\''))); continue; }
            if (c == '[') { list.Add(new Tok(TK.Quoted, Quoted(s, ref i, '[', ']'))); continue; }
            if (c == '"') { list.Add(new Tok(TK.Quoted, Quoted(s, ref i, '"', '"'))); continue; }
            if (c == '@')
            {
                int j = i + 1;
                bool sys = j < n && s[j] == '@';
                if (sys) j++;
                while (j < n && (char.IsLetterOrDigit(s[j]) || s[j] == '_' || s[j] == '#' || s[j] == '$')) j++;
                list.Add(new Tok(sys ? TK.SysVar : TK.Param, s[i..j]));
                i = j; continue;
            }
            if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
            {
                int j = i;
                while (j < n && (char.IsDigit(s[j]) || s[j] == '.')) j++;
                if (j < n && (s[j] == 'e' || s[j] == 'E') && j + 1 < n && (char.IsDigit(s[j + 1]) || s[j + 1] == '-' || s[j + 1] == '+'))
                {
                    j += 2;
                    while (j < n && char.IsDigit(s[j])) j++;
                }
                list.Add(new Tok(TK.Num, s[i..j]));
                i = j; continue;
            }
            if (char.IsLetter(c) || c == '_' || c == '#')
            {
                int j = i;
                while (j < n && (char.IsLetterOrDigit(s[j]) || s[j] == '_' || s[j] == '#' || s[j] == '$')) j++;
                list.Add(new Tok(TK.Word, s[i..j]));
                i = j; continue;
            }
            if (i + 1 < n)
            {
                string two = s.Substring(i, 2);
                if (two is "<=" or ">=" or "<>" or "!=" or "||" or "!<" or "!>") { list.Add(Tok.Sym(two)); i += 2; continue; }
            }
            list.Add(Tok.Sym(c.ToString()));
            i++;
        }
        return list;
    }

    static string Quoted(string s, ref int i, char open, char close)
    {
        var sb = new StringBuilder();
        int j = i + 1;
        while (j < s.Length)
        {
            if (s[j] == close)
            {
                if (j + 1 < s.Length && s[j + 1] == close) { sb.Append(close); j += 2; continue; }
                i = j + 1;
                return sb.ToString();
            }
            sb.Append(s[j++]);
        }
        throw new SqlError(105, "Unclosed quotation mark after the character string '" + sb + "'.");
    }
}

// ───────────────────────── column types ─────────────────────────

enum SK { TinyInt, SmallInt, Int, BigInt, Bit, Float, Real, Decimal, NVarChar, VarChar, NChar, Char, NText, Text, DateTime, DateTime2, Date, Time, VarBinary, Binary, Image, Guid }

sealed record SqlType(SK K, int Len = 0, byte Prec = 18, byte Scale = 0)
{
    public bool IsInt => K is SK.TinyInt or SK.SmallInt or SK.Int or SK.BigInt;
    public bool IsString => K is SK.NVarChar or SK.VarChar or SK.NChar or SK.Char or SK.NText or SK.Text;
    public bool IsDate => K is SK.DateTime or SK.DateTime2 or SK.Date or SK.Time;
    public bool IsBinary => K is SK.VarBinary or SK.Binary or SK.Image;
    public bool IsMax => Len == -1 || K is SK.NText or SK.Text or SK.Image;

    public static readonly SqlType Int = new(SK.Int), BigInt = new(SK.BigInt), Bit = new(SK.Bit),
        Float = new(SK.Float), NVarChar = new(SK.NVarChar, 4000), VarChar = new(SK.VarChar, 8000),
        NVarMax = new(SK.NVarChar, -1), VarBinMax = new(SK.VarBinary, -1), DateTime = new(SK.DateTime),
        DateTime2 = new(SK.DateTime2, 0, 27, 7), Date = new(SK.Date), Guid = new(SK.Guid);

    /// <summary>Data type precedence: the higher wins when two types meet in one expression.</summary>
    public int Rank => K switch
    {
        SK.DateTime2 => 30, SK.DateTime => 29, SK.Date => 27, SK.Time => 26, SK.Float => 25, SK.Real => 24,
        SK.Decimal => 23, SK.BigInt => 22, SK.Int => 21, SK.SmallInt => 20, SK.TinyInt => 19, SK.Bit => 18,
        SK.NText => 17, SK.Text => 16, SK.Guid => 15, SK.NVarChar => 14, SK.NChar => 13, SK.VarChar => 12,
        SK.Char => 11, SK.VarBinary => 10, SK.Binary => 9, _ => 8,
    };

    public static SqlType? Max(SqlType? a, SqlType? b) => a == null ? b : b == null ? a : (b.Rank > a.Rank ? b : a);

    public static SqlType? Parse(string name, int? a = null, int? b = null)
    {
        int len = a ?? 0;
        switch (name.ToLowerInvariant())
        {
            case "tinyint": return new(SK.TinyInt);
            case "smallint": return new(SK.SmallInt);
            case "int": case "integer": return Int;
            case "bigint": return BigInt;
            case "bit": return Bit;
            case "float": return a is > 0 and <= 24 ? new(SK.Real) : Float;
            case "real": return new(SK.Real);
            case "decimal": case "numeric": return new(SK.Decimal, 0, (byte)(a ?? 18), (byte)(b ?? 0));
            case "money": return new(SK.Decimal, 0, 19, 4);
            case "smallmoney": return new(SK.Decimal, 0, 10, 4);
            case "nvarchar": return new(SK.NVarChar, a == null ? 1 : len);
            case "varchar": return new(SK.VarChar, a == null ? 1 : len);
            case "nchar": return new(SK.NChar, a == null ? 1 : len);
            case "char": return new(SK.Char, a == null ? 1 : len);
            case "ntext": return new(SK.NText, -1);
            case "text": return new(SK.Text, -1);
            case "sysname": return new(SK.NVarChar, 128);
            case "xml": return NVarMax;
            case "datetime": case "smalldatetime": return DateTime;
            case "datetime2": return new(SK.DateTime2, 0, 27, (byte)(a ?? 7));
            case "datetimeoffset": return new(SK.DateTime2, 0, 27, (byte)(a ?? 7));
            case "date": return Date;
            case "time": return new(SK.Time, 0, 16, (byte)(a ?? 7));
            case "varbinary": return new(SK.VarBinary, a == null ? 1 : len);
            case "binary": return new(SK.Binary, a == null ? 1 : len);
            case "image": return new(SK.Image, -1);
            case "uniqueidentifier": return Guid;
            default: return null;
        }
    }

    /// <summary>Reads a type written as name [ ( MAX | n [, m] ) ] starting at t[i]; i ends after it.</summary>
    public static SqlType? Read(List<Tok> t, ref int i)
    {
        if (i >= t.Count || !t[i].IsName) return null;
        string name = t[i].V;
        int j = i + 1;
        int? a = null, b = null;
        if (j < t.Count && t[j].S("("))
        {
            int close = Sql.Match(t, j);
            var inner = t.GetRange(j + 1, close - j - 1);
            if (inner.Count >= 1) a = inner[0].W("max") ? -1 : int.TryParse(inner[0].V, out var x) ? x : 0;
            if (inner.Count >= 3 && int.TryParse(inner[2].V, out var y)) b = y;
            j = close + 1;
        }
        var ty = Parse(name, a, b);
        if (ty != null) i = j;
        return ty;
    }

    /// <summary>The column type SQLite is given: its affinity only (the T-SQL type lives in the catalog).</summary>
    public string Affinity => IsInt || K == SK.Bit ? "INTEGER" : K is SK.Float or SK.Real ? "REAL" : K == SK.Decimal ? "NUMERIC"
        : IsBinary ? "BLOB" : "TEXT";

    public override string ToString() => K switch
    {
        SK.Decimal => $"decimal({Prec},{Scale})",
        SK.NVarChar or SK.VarChar or SK.NChar or SK.Char or SK.VarBinary or SK.Binary => K.ToString().ToLowerInvariant() + "(" + (Len == -1 ? "max" : Len.ToString()) + ")",
        SK.DateTime2 or SK.Time => K.ToString().ToLowerInvariant() + "(" + Scale + ")",
        SK.Guid => "uniqueidentifier",
        _ => K.ToString().ToLowerInvariant(),
    };
}

/// <summary>The T-SQL column types of the tables, kept in the database itself (table __stub_columns).</summary>
sealed class Catalog
{
    public sealed class Table
    {
        public string Name = "";
        public readonly List<(string Col, SqlType Type)> Cols = new();
        public bool HasIdentity;
        public SqlType? Col(string c) { foreach (var x in Cols) if (string.Equals(x.Col, c, StringComparison.OrdinalIgnoreCase)) return x.Type; return null; }
    }
    public readonly Dictionary<string, Table> Tables = new(StringComparer.OrdinalIgnoreCase);
    public Table? Get(string name) => Tables.TryGetValue(name, out var t) ? t : null;
}

// ───────────────────────── statements ─────────────────────────

abstract class Stmt { }
sealed class DmlStmt : Stmt { public List<Tok> T = new(); }
sealed class IfStmt : Stmt { public List<Tok> Cond = new(); public Stmt Then = null!; public Stmt? Else; }
sealed class BlockStmt : Stmt { public readonly List<Stmt> Body = new(); }
sealed class TryStmt : Stmt { public BlockStmt Body = null!, Catch = null!; }
sealed class TranStmt : Stmt { public string Op = ""; }
sealed class DeclareStmt : Stmt { public readonly List<(string Name, SqlType Type, List<Tok>? Init)> Vars = new(); }
sealed class SetVarStmt : Stmt { public string Name = ""; public List<Tok> Expr = new(); }
sealed class OptionStmt : Stmt { public List<Tok> T = new(); }

sealed class Parser
{
    static readonly HashSet<string> StmtStart = new(StringComparer.OrdinalIgnoreCase)
    { "SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "WITH", "SET", "DECLARE", "BEGIN", "IF", "COMMIT", "ROLLBACK",
      "RETURN", "PRINT", "CREATE", "DROP", "ALTER", "TRUNCATE", "ELSE", "END" };

    readonly List<Tok> t;
    int p;
    Parser(List<Tok> toks) { t = toks; }

    public static List<Stmt> Parse(string sql)
    {
        var ps = new Parser(Lexer.Lex(sql));
        var list = new List<Stmt>();
        while (ps.p < ps.t.Count)
        {
            if (ps.t[ps.p].S(";")) { ps.p++; continue; }
            if (ps.t[ps.p].W("GO")) { ps.p++; continue; }
            list.Add(ps.Statement());
        }
        return list;
    }

    bool Peek(int k, string w) => p + k < t.Count && t[p + k].W(w);

    Stmt Statement()
    {
        var k = t[p];
        if (k.W("BEGIN"))
        {
            if (Peek(1, "TRAN") || Peek(1, "TRANSACTION")) { p += 2; SkipName(); return new TranStmt { Op = "BEGIN" }; }
            if (Peek(1, "TRY"))
            {
                p += 2;
                var body = Block("TRY");
                if (!(Peek(0, "BEGIN") && Peek(1, "CATCH"))) throw SqlError.Syntax("END TRY");
                p += 2;
                return new TryStmt { Body = body, Catch = Block("CATCH") };
            }
            p++;
            return Block(null);
        }
        if (k.W("COMMIT") || k.W("ROLLBACK"))
        {
            p++;
            if (Peek(0, "TRAN") || Peek(0, "TRANSACTION") || Peek(0, "WORK")) p++;
            SkipName();
            return new TranStmt { Op = k.V.ToUpperInvariant() };
        }
        if (k.W("IF"))
        {
            p++;
            var st = new IfStmt { Cond = Until() };
            if (st.Cond.Count == 0 || p >= t.Count) throw SqlError.Syntax("IF");
            st.Then = Statement();
            int save = p;
            while (p < t.Count && t[p].S(";")) p++;
            if (Peek(0, "ELSE")) { p++; st.Else = Statement(); }
            else p = save;
            return st;
        }
        if (k.W("DECLARE"))
        {
            p++;
            var toks = Until();
            var d = new DeclareStmt();
            foreach (var part in Sql.SplitCommas(toks))
            {
                if (part.Count == 0 || part[0].K != TK.Param) throw SqlError.Syntax("DECLARE");
                int i = 1;
                if (i < part.Count && part[i].W("AS")) i++;
                var ty = SqlType.Read(part, ref i) ?? throw SqlError.Syntax(part.Count > 1 ? part[1].V : "DECLARE");
                List<Tok>? init = null;
                if (i < part.Count && part[i].S("=")) init = part.GetRange(i + 1, part.Count - i - 1);
                d.Vars.Add((part[0].V, ty, init));
            }
            return d;
        }
        if (k.W("SET"))
        {
            if (p + 2 < t.Count && t[p + 1].K == TK.Param && t[p + 2].S("="))
            {
                string name = t[p + 1].V;
                p += 3;
                return new SetVarStmt { Name = name, Expr = Until() };
            }
            p++;
            return new OptionStmt { T = Until() };
        }
        if (k.W("ELSE") || k.W("END")) throw SqlError.Syntax(k.V);
        return Dml();
    }

    void SkipName()
    {
        if (p < t.Count && t[p].IsName && !StmtStart.Contains(t[p].V)) p++;
    }

    BlockStmt Block(string? endWord)
    {
        var b = new BlockStmt();
        while (true)
        {
            if (p >= t.Count) throw SqlError.Syntax("END");
            if (t[p].S(";")) { p++; continue; }
            if (t[p].W("END"))
            {
                p++;
                if (endWord != null) { if (!Peek(0, endWord)) throw SqlError.Syntax("END"); p++; }
                return b;
            }
            b.Body.Add(Statement());
        }
    }

    /// <summary>Tokens up to the end of an IF condition / DECLARE / SET: the next statement at depth 0, or ';'.</summary>
    List<Tok> Until()
    {
        var list = new List<Tok>();
        int depth = 0, caseDepth = 0;
        while (p < t.Count)
        {
            var k = t[p];
            if (k.S("(")) depth++;
            else if (k.S(")")) depth--;
            else if (depth == 0 && k.S(";")) { p++; break; }
            else if (depth == 0 && k.W("CASE")) caseDepth++;
            else if (depth == 0 && k.W("END") && caseDepth > 0) caseDepth--;
            else if (depth == 0 && caseDepth == 0 && k.K == TK.Word && StmtStart.Contains(k.V)) break;
            list.Add(k);
            p++;
        }
        return list;
    }

    DmlStmt Dml()
    {
        string kind = t[p].V.ToUpperInvariant();
        var list = new List<Tok> { t[p] };
        p++;
        int depth = 0, caseDepth = 0;
        bool seenBody = false;
        while (p < t.Count)
        {
            var k = t[p];
            if (k.S("(")) depth++;
            else if (k.S(")")) depth--;
            else if (depth == 0 && k.S(";")) { p++; break; }
            else if (depth == 0 && k.K == TK.Word)
            {
                string w = k.V.ToUpperInvariant();
                if (w == "CASE") caseDepth++;
                else if (w == "END") { if (caseDepth > 0) caseDepth--; else break; }
                else if (caseDepth == 0)
                {
                    if (w is "ELSE" or "IF" or "BEGIN" or "DECLARE" or "COMMIT" or "ROLLBACK" or "PRINT" or "RETURN") break;
                    if (w == "SET" && kind != "UPDATE" && kind != "MERGE") break;
                    if (w == "SELECT")
                    {
                        var prev = list[^1];
                        bool part = prev.W("UNION") || prev.W("ALL") || prev.W("EXCEPT") || prev.W("INTERSECT")
                                    || ((kind == "INSERT" || kind == "WITH") && !seenBody);
                        if (!part) break;
                        seenBody = true;
                    }
                    else if (w == "VALUES" && kind == "INSERT") seenBody = true;
                    else if (w is "INSERT" or "UPDATE" or "DELETE" or "MERGE")
                    {
                        if (kind == "WITH" && !seenBody) seenBody = true;
                        else if (kind != "MERGE") break;
                    }
                    else if (w == "WITH" && !(p + 1 < t.Count && t[p + 1].S("("))) break;
                }
            }
            list.Add(k);
            p++;
        }
        return new DmlStmt { T = list };
    }
}

// ───────────────────────── helpers, typing, rewriting ─────────────────────────

/// <summary>One item of a select list (or OUTPUT list): its expression and the name the client sees.</summary>
sealed record Item(List<Tok> Expr, string Name);

/// <summary>Which tables and derived tables a statement names, for working out column types.</summary>
sealed class Scope
{
    public readonly Catalog Cat;
    public readonly Func<string, SqlType?> VarType;
    public readonly Dictionary<string, string> Tables = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, List<Item>> Derived = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<Item> AllItems = new();
    public Scope(Catalog cat, Func<string, SqlType?> varType) { Cat = cat; VarType = varType; }
}

static partial class Sql
{
    static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    { "WHERE", "ON", "JOIN", "LEFT", "RIGHT", "INNER", "OUTER", "CROSS", "FULL", "GROUP", "ORDER", "SET", "OUTPUT",
      "VALUES", "SELECT", "UNION", "WITH", "AS", "HAVING", "AND", "OR", "FROM", "INTO", "USING", "WHEN", "THEN",
      "ELSE", "END", "APPLY", "NOT", "IN", "IS", "LIKE", "BETWEEN", "EXISTS", "CASE", "BY", "ASC", "DESC", "DEFAULT",
      "TOP", "DISTINCT", "NULL", "EXCEPT", "INTERSECT", "OPTION", "MERGE", "UPDATE", "INSERT", "DELETE", "LIMIT" };

    public static int Match(List<Tok> t, int open)
    {
        int depth = 0;
        for (int i = open; i < t.Count; i++)
        {
            if (t[i].S("(")) depth++;
            else if (t[i].S(")") && --depth == 0) return i;
        }
        throw SqlError.Syntax("(");
    }

    public static List<List<Tok>> SplitCommas(List<Tok> t)
    {
        var res = new List<List<Tok>>();
        var cur = new List<Tok>();
        int depth = 0;
        foreach (var k in t)
        {
            if (k.S("(")) depth++;
            else if (k.S(")")) depth--;
            if (depth == 0 && k.S(",")) { res.Add(cur); cur = new List<Tok>(); continue; }
            cur.Add(k);
        }
        if (cur.Count > 0 || res.Count > 0) res.Add(cur);
        return res;
    }

    /// <summary>Index of the first token at depth 0 (from start) that is one of the words, or -1.</summary>
    public static int FindTop(List<Tok> t, int start, params string[] words)
    {
        int depth = 0;
        for (int i = start; i < t.Count; i++)
        {
            if (t[i].S("(")) depth++;
            else if (t[i].S(")")) { if (--depth < 0) return -1; }
            else if (depth == 0 && t[i].K == TK.Word) foreach (var w in words) if (t[i].W(w)) return i;
        }
        return -1;
    }

    public static string Render(IEnumerable<Tok> t) => string.Join(" ", t.Select(x => x.Render()));

    static List<Tok> Range(List<Tok> t, int from, int to) => from >= to ? new List<Tok>() : t.GetRange(from, to - from);

    // ── normalisation at T-SQL level ──

    /// <summary>Drops dbo. prefixes and table hints, and turns @@ROWCOUNT / SCOPE_IDENTITY() / CONNECTIONPROPERTY('client_net_address') into parameters.</summary>
    public static List<Tok> Normalize(List<Tok> t)
    {
        var o = new List<Tok>();
        for (int i = 0; i < t.Count; i++)
        {
            var k = t[i];
            if (k.IsName && string.Equals(k.V, "dbo", StringComparison.OrdinalIgnoreCase) && i + 1 < t.Count && t[i + 1].S(".")) { i++; continue; }
            if (k.W("WITH") && i + 1 < t.Count && t[i + 1].S("(") && IsHintList(t, i + 1)) { i = Match(t, i + 1); continue; }
            if (k.K == TK.SysVar && k.V.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase)) { o.Add(new Tok(TK.Param, "@__rowcount")); continue; }
            if (k.K == TK.SysVar && k.V.Equals("@@IDENTITY", StringComparison.OrdinalIgnoreCase)) { o.Add(new Tok(TK.Param, "@__identity")); continue; }
            if (k.W("SCOPE_IDENTITY") && i + 2 < t.Count && t[i + 1].S("(") && t[i + 2].S(")")) { o.Add(new Tok(TK.Param, "@__identity")); i += 2; continue; }
            if (k.W("CONNECTIONPROPERTY") && i + 3 < t.Count && t[i + 1].S("(") && t[i + 2].V.Equals("client_net_address", StringComparison.OrdinalIgnoreCase) && t[i + 3].S(")")) { o.Add(new Tok(TK.Param, "@__client_address")); i += 3; continue; }
            o.Add(k);
        }
        return o;
    }

    static readonly HashSet<string> Hints = new(StringComparer.OrdinalIgnoreCase)
    { "NOLOCK", "UPDLOCK", "HOLDLOCK", "ROWLOCK", "READPAST", "TABLOCK", "TABLOCKX", "XLOCK", "PAGLOCK", "NOWAIT", "READCOMMITTED", "SERIALIZABLE", "REPEATABLEREAD", "READUNCOMMITTED" };

    static bool IsHintList(List<Tok> t, int open)
    {
        int close = Match(t, open);
        for (int i = open + 1; i < close; i++)
            if (!(t[i].S(",") || (t[i].K == TK.Word && Hints.Contains(t[i].V)))) return false;
        return close > open + 1;
    }

    /// <summary>OUTER APPLY (SELECT TOP 1 a, b FROM ...) x  →  every x.a becomes (SELECT TOP 1 a FROM ...).</summary>
    public static List<Tok> RemoveApply(List<Tok> t)
    {
        while (true)
        {
            int at = -1;
            for (int i = 0; i + 2 < t.Count; i++)
                if ((t[i].W("OUTER") || t[i].W("CROSS")) && t[i + 1].W("APPLY") && t[i + 2].S("(")) { at = i; break; }
            if (at < 0) return t;
            if (t[at].W("CROSS")) throw new SqlError(102, "CROSS APPLY is not supported by the stand-in.");
            int open = at + 2, close = Match(t, open);
            int aliasAt = close + 1;
            if (aliasAt < t.Count && t[aliasAt].W("AS")) aliasAt++;
            if (aliasAt >= t.Count || !t[aliasAt].IsName) throw SqlError.Syntax("APPLY");
            string alias = t[aliasAt].V;
            var inner = Range(t, open + 1, close);
            if (inner.Count == 0 || !inner[0].W("SELECT")) throw SqlError.Syntax("APPLY");
            // head = SELECT [TOP n], items, rest = FROM ... to the end of the subquery
            int itemsStart = 1;
            if (itemsStart < inner.Count && inner[itemsStart].W("TOP"))
                itemsStart += inner[itemsStart + 1].S("(") ? Match(inner, itemsStart + 1) - itemsStart + 1 : 2;
            int from = FindTop(inner, itemsStart, "FROM");
            if (from < 0) from = inner.Count;
            var head = Range(inner, 0, itemsStart);
            var rest = Range(inner, from, inner.Count);
            var items = ItemsOf(Range(inner, itemsStart, from));
            var o = new List<Tok>();
            o.AddRange(Range(t, 0, at));
            o.AddRange(Range(t, aliasAt + 1, t.Count));
            t = ReplaceQualified(o, alias, col =>
            {
                var it = items.FirstOrDefault(x => string.Equals(x.Name, col, StringComparison.OrdinalIgnoreCase))
                         ?? throw new SqlError(207, "Invalid column name '" + col + "'.");
                var r = new List<Tok> { Tok.Sym("(") };
                r.AddRange(head); r.AddRange(it.Expr); r.AddRange(rest);
                r.Add(Tok.Sym(")"));
                return r;
            });
        }
    }

    /// <summary>Replaces alias.col outside subqueries that declare the same alias themselves.</summary>
    static List<Tok> ReplaceQualified(List<Tok> t, string alias, Func<string, List<Tok>> repl)
    {
        var o = new List<Tok>();
        for (int i = 0; i < t.Count; i++)
        {
            if (t[i].S("(") && i + 1 < t.Count && t[i + 1].W("SELECT"))
            {
                int close = Match(t, i);
                var sub = Range(t, i + 1, close);
                if (DeclaresAlias(sub, alias)) { o.AddRange(Range(t, i, close + 1)); i = close; continue; }
                o.Add(t[i]);
                o.AddRange(ReplaceQualified(sub, alias, repl));
                o.Add(t[close]);
                i = close;
                continue;
            }
            if (t[i].IsName && string.Equals(t[i].V, alias, StringComparison.OrdinalIgnoreCase) && i + 2 < t.Count && t[i + 1].S(".") && t[i + 2].IsName
                && (i == 0 || !t[i - 1].S(".")))
            {
                o.AddRange(repl(t[i + 2].V));
                i += 2;
                continue;
            }
            o.Add(t[i]);
        }
        return o;
    }

    static bool DeclaresAlias(List<Tok> t, string alias)
    {
        for (int i = 1; i < t.Count; i++)
            if (t[i].IsName && string.Equals(t[i].V, alias, StringComparison.OrdinalIgnoreCase) && !(i + 1 < t.Count && t[i + 1].S("."))
                && (t[i - 1].W("AS") || (t[i - 1].IsName && !Reserved.Contains(t[i - 1].V)) || t[i - 1].S(")")))
                return true;
        return false;
    }

    // ── select lists ──

    public static List<Item> ItemsOf(List<Tok> list)
    {
        var items = new List<Item>();
        foreach (var part in SplitCommas(list))
        {
            if (part.Count == 0) continue;
            int n = part.Count;
            if (n >= 3 && part[n - 2].W("AS") && part[n - 1].IsName)
                items.Add(new Item(part.GetRange(0, n - 2), part[n - 1].V));
            else if (n >= 2 && part[n - 1].IsName && !Reserved.Contains(part[n - 1].V) && !part[n - 2].S(".")
                     && (part[n - 2].S(")") || part[n - 2].IsName || part[n - 2].K is TK.Str or TK.NStr or TK.Num or TK.Param))
                items.Add(new Item(part.GetRange(0, n - 1), part[n - 1].V));
            else if (part[n - 1].IsName && (n == 1 || (n == 3 && part[1].S("."))))
                items.Add(new Item(part, part[n - 1].V));
            else
                items.Add(new Item(part, ""));
        }
        return items;
    }

    /// <summary>The select list of the SELECT at t[sel].</summary>
    public static List<Item> SelectItems(List<Tok> t, int sel)
    {
        int i = sel + 1;
        while (i < t.Count)
        {
            if (t[i].W("DISTINCT") || t[i].W("ALL")) { i++; continue; }
            if (t[i].W("TOP")) { i = t[i + 1].S("(") ? Match(t, i + 1) + 1 : i + 2; continue; }
            break;
        }
        int end = FindTop(t, i, "FROM", "WHERE", "GROUP", "ORDER", "UNION", "EXCEPT", "INTERSECT", "INTO", "HAVING");
        if (end < 0)
        {
            end = t.Count;
            int depth = 0;
            for (int j = i; j < t.Count; j++)
            {
                if (t[j].S("(")) depth++;
                else if (t[j].S(")") && --depth < 0) { end = j; break; }
            }
        }
        return ItemsOf(Range(t, i, end));
    }

    /// <summary>Tables with their aliases, and derived tables / CTEs with their select lists.</summary>
    public static Scope ScopeOf(List<Tok> t, Catalog cat, Func<string, SqlType?> varType, string? target = null)
    {
        var s = new Scope(cat, varType);
        if (target != null) { s.Tables["inserted"] = target; s.Tables["deleted"] = target; s.Tables[target] = target; }
        for (int i = 0; i < t.Count; i++)
        {
            var k = t[i];
            if (k.IsName && !(i > 0 && t[i - 1].S(".")) && cat.Get(k.V) != null && !(i + 1 < t.Count && (t[i + 1].S(".") || t[i + 1].S("("))))
            {
                s.Tables.TryAdd(k.V, k.V);
                int j = i + 1;
                if (j < t.Count && t[j].W("AS")) j++;
                if (j < t.Count && t[j].IsName && !Reserved.Contains(t[j].V) && !(j + 1 < t.Count && t[j + 1].S(".")))
                    s.Tables[t[j].V] = k.V;
            }
            if (k.W("SELECT")) s.AllItems.AddRange(SelectItems(t, i));
            // derived table: ( SELECT ... ) [AS] alias
            if (k.S("(") && i + 1 < t.Count && t[i + 1].W("SELECT"))
            {
                int close = Match(t, i), j = close + 1;
                if (j < t.Count && t[j].W("AS")) j++;
                if (j < t.Count && t[j].IsName && !Reserved.Contains(t[j].V)) s.Derived[t[j].V] = SelectItems(t, i + 1);
                // CTE: name AS ( SELECT ... )
                if (i >= 2 && t[i - 1].W("AS") && t[i - 2].IsName) s.Derived[t[i - 2].V] = SelectItems(t, i + 1);
            }
        }
        return s;
    }

    // ── types of expressions ──

    public static SqlType? TypeOf(List<Tok> e, Scope s, int depth = 0)
    {
        if (depth > 12 || e.Count == 0) return null;
        while (e.Count >= 2 && e[0].S("(") && Match(e, 0) == e.Count - 1)
        {
            if (e[1].W("SELECT")) { var it = SelectItems(e, 1); return it.Count > 0 ? TypeOf(it[0].Expr, s, depth + 1) : null; }
            e = e.GetRange(1, e.Count - 2);
        }
        // binary arithmetic at depth 0: the operand types meet by precedence; + with a string is concatenation
        var parts = new List<List<Tok>>();
        int d = 0, last = 0;
        for (int i = 0; i < e.Count; i++)
        {
            if (e[i].S("(")) d++;
            else if (e[i].S(")")) d--;
            else if (d == 0 && i > 0 && e[i].K == TK.Sym && e[i].V is "+" or "-" or "*" or "/" or "%" or "||"
                     && !(e[i - 1].K == TK.Sym && e[i - 1].V != ")"))
            { parts.Add(e.GetRange(last, i - last)); last = i + 1; }
        }
        if (parts.Count > 0)
        {
            parts.Add(e.GetRange(last, e.Count - last));
            SqlType? r = null;
            foreach (var p in parts) r = SqlType.Max(r, TypeOf(p, s, depth + 1));
            return r;
        }
        if (e.Count >= 2 && e[0].S("-")) return TypeOf(e.GetRange(1, e.Count - 1), s, depth + 1);
        var k = e[0];
        if (e.Count == 1)
        {
            switch (k.K)
            {
                case TK.Num: return k.V.Contains('.') ? SqlType.Float : long.TryParse(k.V, out var v) && v is >= int.MinValue and <= int.MaxValue ? SqlType.Int : SqlType.BigInt;
                case TK.Str: return SqlType.VarChar;
                case TK.NStr: return SqlType.NVarChar;
                case TK.Param: return k.V == "@__rowcount" ? SqlType.Int : k.V == "@__identity" ? new SqlType(SK.Decimal, 0, 38, 0) : s.VarType(k.V);
                case TK.Word when k.W("NULL"): return null;
            }
        }
        if (k.W("CASE"))
        {
            SqlType? r = null;
            int dd = 0;
            for (int i = 1; i < e.Count; i++)
            {
                if (e[i].S("(")) dd++;
                else if (e[i].S(")")) dd--;
                else if (dd == 0 && e[i].W("CASE")) dd += 100;
                else if (dd >= 100 && e[i].W("END")) dd -= 100;
                else if (dd == 0 && (e[i].W("THEN") || e[i].W("ELSE")))
                {
                    int j = i + 1, d2 = 0;
                    for (; j < e.Count; j++)
                    {
                        if (e[j].S("(")) d2++;
                        else if (e[j].S(")")) d2--;
                        else if (d2 == 0 && e[j].W("CASE")) d2 += 100;
                        else if (d2 >= 100 && e[j].W("END")) d2 -= 100;
                        else if (d2 == 0 && (e[j].W("WHEN") || e[j].W("ELSE") || e[j].W("END"))) break;
                    }
                    r = SqlType.Max(r, TypeOf(e.GetRange(i + 1, j - i - 1), s, depth + 1));
                    i = j - 1;
                }
            }
            return r;
        }
        if (k.K == TK.Word && e.Count >= 3 && e[1].S("(") && Match(e, 1) == e.Count - 1)
        {
            var args = SplitCommas(e.GetRange(2, e.Count - 3));
            SqlType? A(int i) => i < args.Count ? TypeOf(args[i], s, depth + 1) : null;
            switch (k.V.ToUpperInvariant())
            {
                case "CAST":
                {
                    var inner = e.GetRange(2, e.Count - 3);
                    int asAt = FindTop(inner, 0, "AS");
                    if (asAt < 0) return null;
                    int ti = asAt + 1;
                    return SqlType.Read(inner, ref ti);
                }
                case "CONVERT": { int ti = 0; return args.Count > 0 ? SqlType.Read(args[0], ref ti) : null; }
                case "ISNULL": case "COALESCE": return A(0) ?? A(1);
                case "NULLIF": case "MAX": case "MIN": case "LTRIM": case "RTRIM": case "TRIM": case "UPPER": case "LOWER":
                case "LEFT": case "RIGHT": case "SUBSTRING": case "REPLACE": case "ABS": case "ROUND": return A(0);
                case "SUM":
                {
                    var a = A(0);
                    return a == null ? SqlType.Int : a.K is SK.TinyInt or SK.SmallInt or SK.Int or SK.Bit ? SqlType.Int : a;
                }
                case "AVG": { var a = A(0); return a != null && (a.IsInt || a.K == SK.Bit) ? SqlType.Int : a ?? SqlType.Float; }
                case "COUNT": case "LEN": case "CHARINDEX": case "DATEDIFF": case "OBJECT_ID": case "DATEPART": case "YEAR": case "MONTH": case "DAY": return SqlType.Int;
                case "COL_LENGTH": return new SqlType(SK.SmallInt);
                case "COUNT_BIG": case "ROW_NUMBER": case "RANK": case "DENSE_RANK": return SqlType.BigInt;
                case "DATALENGTH": { var a = A(0); return a != null && (a.IsMax || a.IsBinary && a.Len == -1) ? SqlType.BigInt : SqlType.Int; }
                case "GETDATE": case "GETUTCDATE": return SqlType.DateTime;
                case "SYSDATETIME": case "SYSUTCDATETIME": return SqlType.DateTime2;
                case "DATEADD": return A(2);
                case "FORMAT": case "CONCAT": return SqlType.NVarChar;
                case "NEWID": return SqlType.Guid;
                default: return null;
            }
        }
        // window function: ROW_NUMBER() OVER (...)
        if (k.W("ROW_NUMBER") || k.W("RANK") || k.W("DENSE_RANK")) return SqlType.BigInt;
        if (e.Count >= 3 && k.IsName && e[1].S("(") && e.Count > Match(e, 1) + 1 && e[Match(e, 1) + 1].W("OVER"))
            return TypeOf(e.GetRange(0, Match(e, 1) + 1), s, depth + 1);
        // column reference
        if (e.Count == 1 && k.IsName) return ColType(null, k.V, s, depth);
        if (e.Count == 3 && k.IsName && e[1].S(".") && e[2].IsName) return ColType(k.V, e[2].V, s, depth);
        return null;
    }

    static SqlType? ColType(string? alias, string col, Scope s, int depth)
    {
        if (alias != null)
        {
            if (s.Tables.TryGetValue(alias, out var tbl)) return s.Cat.Get(tbl)?.Col(col);
            if (s.Derived.TryGetValue(alias, out var items)) return FromItems(items, col, s, depth);
            return null;
        }
        foreach (var tbl in s.Tables.Values.Distinct(StringComparer.OrdinalIgnoreCase))
            if (s.Cat.Get(tbl)?.Col(col) is { } ty) return ty;
        foreach (var items in s.Derived.Values)
            if (FromItems(items, col, s, depth) is { } ty) return ty;
        return FromItems(s.AllItems, col, s, depth);
    }

    static SqlType? FromItems(List<Item> items, string col, Scope s, int depth)
    {
        foreach (var it in items)
            if (string.Equals(it.Name, col, StringComparison.OrdinalIgnoreCase)
                && !(it.Expr.Count == 1 && it.Expr[0].IsName && string.Equals(it.Expr[0].V, col, StringComparison.OrdinalIgnoreCase) && depth > 6))
            {
                var ty = TypeOf(it.Expr, s, depth + 1);
                if (ty != null) return ty;
            }
        return null;
    }

    // ── rewriting into SQLite ──

    static readonly HashSet<string> Boundary = new(StringComparer.OrdinalIgnoreCase)
    { "AND", "OR", "NOT", "THEN", "ELSE", "WHEN", "END", "CASE", "AS", "FROM", "WHERE", "SET", "ON", "LIKE", "BETWEEN",
      "IN", "IS", "SELECT", "VALUES", "ORDER", "GROUP", "BY", "HAVING", "ESCAPE", "OUTPUT", "RETURNING", "JOIN", "UNION" };

    /// <summary>T-SQL's + on strings becomes ||, decided by the operand types.</summary>
    public static void MarkConcat(List<Tok> t, Scope s)
    {
        int segStart = 0;
        var stack = new Stack<int>();
        for (int i = 0; i <= t.Count; i++)
        {
            bool end = i == t.Count;
            if (!end && t[i].S("(")) { stack.Push(segStart); segStart = i + 1; continue; }
            bool close = !end && t[i].S(")");
            bool boundary = end || close || t[i].S(",") || (t[i].K == TK.Sym && t[i].V is "=" or "<" or ">" or "<=" or ">=" or "<>" or "!=" or ";")
                            || (t[i].K == TK.Word && Boundary.Contains(t[i].V));
            if (!boundary) continue;
            ConcatSegment(t, segStart, i, s);
            segStart = close ? (stack.Count > 0 ? stack.Pop() : 0) : i + 1;
        }
    }

    static void ConcatSegment(List<Tok> t, int from, int to, Scope s)
    {
        var plus = new List<int>();
        int d = 0;
        for (int i = from; i < to; i++)
        {
            if (t[i].S("(")) d++;
            else if (t[i].S(")")) d--;
            else if (d == 0 && t[i].S("+") && i > from) plus.Add(i);
        }
        if (plus.Count == 0) return;
        int last = from;
        bool str = false;
        foreach (var p in plus.Append(to))
        {
            var ty = TypeOf(t.GetRange(last, p - last), s);
            if (ty != null && (ty.IsString || ty.K == SK.Guid)) str = true;
            last = p + 1;
        }
        if (str) foreach (var p in plus) t[p] = Tok.Sym("||");
    }

    /// <summary>Functions and CAST/CONVERT forms that SQLite lacks, then TOP → LIMIT.</summary>
    public static List<Tok> ToSqlite(List<Tok> t) => Top(Fx(t));

    static List<Tok> Fx(List<Tok> t)
    {
        var o = new List<Tok>();
        for (int i = 0; i < t.Count; i++)
        {
            var k = t[i];
            if (k.K == TK.Word && i + 1 < t.Count && t[i + 1].S("(") && !(i > 0 && t[i - 1].S(".")))
            {
                int close = Match(t, i + 1);
                var inner = Range(t, i + 2, close);
                var rep = Function(k.V.ToUpperInvariant(), inner);
                if (rep != null) { o.AddRange(rep); i = close; continue; }
            }
            o.Add(k);
        }
        return o;
    }

    static List<Tok> Call(string name, params List<Tok>[] args)
    {
        var r = new List<Tok> { Tok.Word(name), Tok.Sym("(") };
        for (int i = 0; i < args.Length; i++) { if (i > 0) r.Add(Tok.Sym(",")); r.AddRange(args[i]); }
        r.Add(Tok.Sym(")"));
        return r;
    }

    static List<Tok> Lit(string s) => new() { new Tok(TK.Str, s) };

    static List<Tok>? Function(string name, List<Tok> inner)
    {
        List<List<Tok>> Args() => SplitCommas(inner).Select(Fx).ToList();
        switch (name)
        {
            case "ISNULL": return Call("ifnull", Args().ToArray());
            case "DATEADD": case "DATEDIFF":
            {
                var a = Args();
                if (a.Count != 3 || a[0].Count != 1) throw SqlError.Syntax(name);
                return Call(name.ToLowerInvariant(), Lit(a[0][0].V.ToLowerInvariant()), a[1], a[2]);
            }
            case "LEN": return Call("length", Call("rtrim", Fx(inner)));
            case "LEFT": { var a = Args(); return Call("substr", a[0], new List<Tok> { new(TK.Num, "1") }, a[1]); }
            case "RIGHT": { var a = Args(); return Call("tsql_right", a[0], a[1]); }
            case "SUBSTRING": return Call("substr", Args().ToArray());
            case "FORMAT": return Call("tsql_format", Args().ToArray());
            case "COUNT_BIG": return Call("count", Fx(inner));
            case "CAST":
            {
                int asAt = FindTop(inner, 0, "AS");
                if (asAt < 0) throw SqlError.Syntax("CAST");
                int ti = asAt + 1;
                var ty = SqlType.Read(inner, ref ti) ?? throw SqlError.Syntax(inner.Count > asAt + 1 ? inner[asAt + 1].V : "AS");
                return Convert(ty, Fx(Range(inner, 0, asAt)), null);
            }
            case "CONVERT":
            {
                var parts = SplitCommas(inner);
                int ti = 0;
                var ty = SqlType.Read(parts[0], ref ti) ?? throw SqlError.Syntax("CONVERT");
                return Convert(ty, Fx(parts[1]), parts.Count > 2 ? Fx(parts[2]) : null);
            }
            case "OBJECT_ID":
            {
                var a = SplitCommas(inner);
                if (a.Count == 0 || a[0].Count != 1 || a[0][0].K is not (TK.Str or TK.NStr)) return null;
                string n = ObjName(a[0][0].V);
                return Lexer.Lex($"(SELECT rowid FROM sqlite_master WHERE type IN ('table','view') AND name = '{n.Replace("'", "''")}' COLLATE NOCASE)");
            }
            case "COL_LENGTH":
            {
                var a = SplitCommas(inner);
                if (a.Count != 2 || a[0].Count != 1 || a[1].Count != 1) return null;
                string tn = ObjName(a[0][0].V).Replace("'", "''"), cn = a[1][0].V.Replace("'", "''");
                return Lexer.Lex($"(SELECT 1 FROM pragma_table_info('{tn}') WHERE name = '{cn}' COLLATE NOCASE)");
            }
            default: return null;
        }
    }

    static string ObjName(string s)
    {
        var parts = s.Split('.').Select(p => p.Trim().Trim('[', ']', '"')).ToArray();
        return parts[^1];
    }

    static List<Tok> Convert(SqlType ty, List<Tok> x, List<Tok>? style)
    {
        var r = new List<Tok>();
        if (ty.IsInt || ty.K == SK.Bit) return Lexer.Lex("CAST (").Concat(x).Concat(Lexer.Lex("AS INTEGER )")).ToList();
        if (ty.K is SK.Float or SK.Real or SK.Decimal) return Lexer.Lex("CAST (").Concat(x).Concat(Lexer.Lex("AS REAL )")).ToList();
        if (ty.K == SK.Date) return Call("todate", x);
        if (ty.K is SK.DateTime or SK.DateTime2) return Call("todatetime", x);
        if (ty.IsBinary) return Lexer.Lex("CAST (").Concat(x).Concat(Lexer.Lex("AS BLOB )")).ToList();
        if (ty.IsString || ty.K == SK.Guid)
        {
            var text = style != null ? Call("fmtdate", x, style) : Call("tsql_str", x);
            return ty.Len > 0 ? Call("substr", text, new List<Tok> { new(TK.Num, "1") }, new List<Tok> { new(TK.Num, ty.Len.ToString()) }) : text;
        }
        return x;
    }

    /// <summary>SELECT TOP n ... → SELECT ... LIMIT n, at the end of that SELECT's own parentheses.</summary>
    static List<Tok> Top(List<Tok> t)
    {
        while (true)
        {
            int sel = -1, topAt = -1;
            for (int i = 0; i + 1 < t.Count; i++)
            {
                if (!t[i].W("SELECT")) continue;
                int j = i + 1;
                if (t[j].W("DISTINCT")) j++;
                if (j < t.Count && t[j].W("TOP")) { sel = i; topAt = j; break; }
            }
            if (sel < 0) return t;
            List<Tok> n;
            int after;
            if (t[topAt + 1].S("(")) { int c = Match(t, topAt + 1); n = Range(t, topAt + 1, c + 1); after = c + 1; }
            else { n = new List<Tok> { t[topAt + 1] }; after = topAt + 2; }
            if (after < t.Count && t[after].W("PERCENT")) throw new SqlError(102, "TOP PERCENT is not supported by the stand-in.");
            int end = t.Count, depth = 0;
            for (int j = after; j < t.Count; j++)
            {
                if (t[j].S("(")) depth++;
                else if (t[j].S(")") && --depth < 0) { end = j; break; }
                else if (depth == 0 && (t[j].W("RETURNING") || t[j].S(";"))) { end = j; break; }
            }
            var o = Range(t, 0, topAt);
            o.AddRange(Range(t, after, end));
            o.Add(Tok.Word("LIMIT"));
            o.AddRange(n);
            o.AddRange(Range(t, end, t.Count));
            t = o;
        }
    }
}

static partial class Sql
{
    public static SqlError SyntaxAt(List<Tok> t) => SqlError.Syntax(t.Count > 0 ? t[0].V : "");

    /// <summary>In a MERGE: s.col (the USING source) becomes the source's expression for col.</summary>
    public static List<Tok> ReplaceSource(List<Tok> t, string alias, List<Item> source) =>
        ReplaceQualified(t, alias, col =>
        {
            var it = source.FirstOrDefault(x => string.Equals(x.Name, col, StringComparison.OrdinalIgnoreCase))
                     ?? throw new SqlError(207, "Invalid column name '" + col + "'.");
            var r = new List<Tok> { Tok.Sym("(") };
            r.AddRange(it.Expr);
            r.Add(Tok.Sym(")"));
            return r;
        });
}
