// Stand-in for SQL Server (stubs/SqlServer): rewrites one T-SQL DML/DDL statement into SQLite text.
// Names ([x], db.dbo.t, db..t, dbo.t), system views, TOP/OFFSET, T-SQL functions, string '+',
// CAST/CONVERT, CREATE TABLE types and IDENTITY.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>What the translator asks of the running engine.</summary>
    internal interface ITranslationContext
    {
        TypeInfo VarType(string name);
        object VarValue(string name);
        /// <summary>The SQLite schema name ("main" or an attached alias) of a database; attaches it on demand.</summary>
        string SchemaOf(string database);
        string CurrentDatabase { get; }
        /// <summary>SQL text of a derived table for a system view, or null when the name is not one.</summary>
        string SystemView(string schema, string database, string name);
        /// <summary>The declared type of a column of one of the given tables, or null.</summary>
        TypeInfo ColumnType(IList<KeyValuePair<string, string>> tables, string column);
        bool TableExists(string schema, string table);
        /// <summary>The columns of a table in order, with their declared types.</summary>
        List<KeyValuePair<string, string>> TableColumns(string schema, string table);
        /// <summary>Evaluates a built-in that reads server state (DB_ID, OBJECT_ID, SUSER_SNAME...).</summary>
        bool TryServerFunction(string name, IList<object> args, out object value);
        /// <summary>Runs a user scalar function; false when there is none of that name.</summary>
        bool TryUserFunction(string database, string name, IList<object> args, out object value);
        object SystemVariable(string name);
        string IdentityColumn(string schema, string table, out string type);
    }

    internal enum StmtKind { Select, Insert, Update, Delete, Ddl, Other }

    internal sealed class SelectItem { public string Alias; public bool IsColumn; public TypeInfo Hint; }

    internal sealed class Translation
    {
        public string Sql;
        public StmtKind Kind;
        public List<string> Params = new List<string>();
        /// <summary>SELECT @a = x, @b = y: the variables assigned from the last row.</summary>
        public List<string> AssignVars;
        public List<SelectItem> Items;
        /// <summary>Statements to run before Sql (e.g. the reads of an UPDATE that assigns variables).</summary>
        public List<Translation> Before = new List<Translation>();
        public List<Translation> After = new List<Translation>();
        public string InsertSchema, InsertTable;
        /// <summary>CREATE TABLE: the IDENTITY column and its declared type.</summary>
        public string IdentityColumn, IdentityType;
    }

    internal sealed class Translator
    {
        private readonly ITranslationContext ctx;
        private readonly List<KeyValuePair<string, string>> tables = new List<KeyValuePair<string, string>>();
        private Translation tr;

        private static readonly HashSet<string> AliasStop = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "WHERE", "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "OUTER", "ON", "ORDER", "GROUP", "HAVING", "UNION",
            "EXCEPT", "INTERSECT", "SET", "VALUES", "SELECT", "FROM", "OPTION", "FOR", "WITH", "LIMIT", "OFFSET", "AS", "INTO", "OUTPUT", "USING", "WHEN", "THEN", "END", "ELSE", "AND", "OR", "NOT", "IS", "IN", "LIKE", "BETWEEN"
        };

        private static readonly HashSet<string> StringFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "REPLACE", "SUBSTRING", "LEFT", "RIGHT", "LTRIM", "RTRIM", "TRIM", "UPPER", "LOWER", "NEWID", "CHAR"
        };

        private static readonly HashSet<string> ServerFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "DB_ID", "OBJECT_ID", "IS_MEMBER" };

        public Translator(ITranslationContext context) { ctx = context; }

        public static Translation Translate(ITranslationContext context, List<Tok> toks)
        {
            return new Translator(context).Run(toks);
        }

        private Translation Run(List<Tok> input)
        {
            tr = new Translation();
            var toks = new List<Tok>(input);
            while (toks.Count > 0 && toks[toks.Count - 1].Kind == TokKind.Semi) toks.RemoveAt(toks.Count - 1);
            if (toks.Count == 0) { tr.Kind = StmtKind.Other; tr.Sql = ""; return tr; }
            string verb = toks[0].Text.ToUpperInvariant();
            if (verb == "WITH" && toks.Count > 1 && toks[1].Kind != TokKind.LParen)
                verb = "SELECT";
            switch (verb)
            {
                case "SELECT": tr.Kind = StmtKind.Select; break;
                case "INSERT": tr.Kind = StmtKind.Insert; break;
                case "UPDATE": tr.Kind = StmtKind.Update; break;
                case "DELETE": tr.Kind = StmtKind.Delete; break;
                // TRUNCATE is marked only as a delete and is rewritten below into a plain DELETE
                // FROM of the same table. In SQL Server, TRUNCATE TABLE also reseeds the table's
                // IDENTITY column and fails on a table that a foreign key references. Neither
                // happens in this translation.
                case "TRUNCATE": tr.Kind = StmtKind.Delete; break;
                case "CREATE": case "ALTER": case "DROP": tr.Kind = StmtKind.Ddl; break;
                default: tr.Kind = StmtKind.Other; break;
            }
            if (verb == "CREATE" && (Is(toks, 1, "TABLE")))
                return CreateTable(toks);
            if (verb == "CREATE" && (Is(toks, 1, "INDEX") || Is(toks, 1, "UNIQUE") || Is(toks, 1, "CLUSTERED") || Is(toks, 1, "NONCLUSTERED")))
                return CreateIndex(toks);
            if (verb == "ALTER" && Is(toks, 1, "TABLE"))
                return AlterTable(toks);
            if (verb == "DROP" && Is(toks, 1, "INDEX"))
                return DropIndex(toks);
            if (verb == "DROP" && Is(toks, 1, "TABLE"))
                return DropTable(toks);
            if (verb == "TRUNCATE")
            {
                toks = new List<Tok> { Tok.Word("DELETE"), Tok.Word("FROM") }.Concat(toks.Skip(2)).ToList();
            }

            toks = ResolveNames(toks);
            toks = StripHints(toks);
            toks = RewriteTopAndOffset(toks);

            if (tr.Kind == StmtKind.Select)
            {
                int sel = 0;
                if (toks[0].Is("WITH")) sel = FindTopLevel(toks, 0, "SELECT");
                AssignmentSelect(toks, sel);
                if (tr.AssignVars == null) tr.Items = SelectItems(toks, sel);
            }
            if (tr.Kind == StmtKind.Insert)
            {
                if (!Is(toks, 1, "INTO")) toks.Insert(1, Tok.Word("INTO"));
                var name = toks[2];
                if (name.Kind == TokKind.Quoted || name.Kind == TokKind.Word)
                {
                    tr.InsertSchema = name.Schema ?? "main";
                    tr.InsertTable = name.Value;
                    if (name.Schema == null && name.Value.StartsWith("#")) tr.InsertSchema = "temp";
                }
            }
            if (tr.Kind == StmtKind.Insert && tr.InsertTable != null)
                toks = NormalizeInsert(toks);
            if (tr.Kind == StmtKind.Update)
                toks = RewriteUpdate(toks);
            if (tr.Kind == StmtKind.Delete)
                toks = RewriteDelete(toks);

            tr.Sql = Emit(toks, 0, toks.Count);
            return tr;
        }

        private static bool Is(List<Tok> toks, int i, string w) { return i < toks.Count && toks[i].Is(w); }

        // ---------------- names ----------------

        /// <summary>Collapses multi-part names into one token carrying its SQLite spelling.</summary>
        private List<Tok> ResolveNames(List<Tok> toks)
        {
            var o = new List<Tok>();
            for (int i = 0; i < toks.Count; i++)
            {
                var x = toks[i];
                if (!x.IsName || (x.Kind == TokKind.Word && i > 0 && toks[i - 1].Kind == TokKind.Dot))
                {
                    o.Add(x);
                    continue;
                }
                var parts = new List<Tok> { x };
                int j = i;
                while (j + 1 < toks.Count && toks[j + 1].Kind == TokKind.Dot)
                {
                    if (j + 2 < toks.Count && (toks[j + 2].IsName || toks[j + 2].IsOp("*"))) { parts.Add(toks[j + 2]); j += 2; }
                    else if (j + 2 < toks.Count && toks[j + 2].Kind == TokKind.Dot) { parts.Add(new Tok(TokKind.Quoted, "", "", -1)); j += 1; }
                    else break;
                }
                bool call = j + 1 < toks.Count && toks[j + 1].Kind == TokKind.LParen;
                bool fromContext = o.Count > 0 && !(x.Kind == TokKind.Word && Keywords.Contains(x.Text)) &&
                    (o[o.Count - 1].Is("FROM") || o[o.Count - 1].Is("JOIN") || o[o.Count - 1].Is("INTO") || o[o.Count - 1].Is("INSERT") || o[o.Count - 1].Is("MERGE") || o[o.Count - 1].Is("UPDATE") || o[o.Count - 1].Is("TABLE") || (o[o.Count - 1].Kind == TokKind.Comma && InFromList(o)) || o[o.Count - 1].Is("DELETE") || o[o.Count - 1].Is("REFERENCES"));
                if (parts.Count == 1)
                {
                    if (fromContext)
                    {
                        string view = ctx.SystemView("main", ctx.CurrentDatabase, x.Value);
                        if (view != null && !ctx.TableExists("main", x.Value)) { AddView(o, toks, j, view, x.Value); i = j; continue; }
                        if (ctx.TableExists("main", x.Value) || x.Value.StartsWith("#")) AddTable(x.Value.StartsWith("#") ? "temp" : "main", x.Value);
                        var nt = new Tok(TokKind.Quoted, x.Text, x.Value, x.Pos) { Schema = null };
                        o.Add(nt);
                        continue;
                    }
                    o.Add(x);
                    continue;
                }
                string last = parts[parts.Count - 1].Value;
                string db = null, schemaWord = null, obj;
                List<Tok> rest = null;
                if (parts.Count >= 3 && (IsSchemaWord(parts[1].Value) || parts[1].Value == ""))
                {
                    db = parts[0].Value; schemaWord = parts[1].Value; obj = parts[2].Value;
                    if (parts.Count > 3) rest = parts.GetRange(3, parts.Count - 3);
                }
                else if (parts.Count == 4)
                {
                    // server.db.schema.object (a linked server): the object of that database here
                    db = parts[1].Value; schemaWord = parts[2].Value; obj = parts[3].Value;
                }
                else if (IsSchemaWord(parts[0].Value))
                {
                    schemaWord = parts[0].Value; obj = parts[1].Value;
                    if (parts.Count > 2) rest = parts.GetRange(2, parts.Count - 2);
                }
                else
                {
                    // alias.column
                    var sb = new StringBuilder();
                    for (int k = 0; k < parts.Count; k++) { if (k > 0) sb.Append('.'); sb.Append(parts[k].IsOp("*") ? "*" : Quote(parts[k].Value)); }
                    o.Add(new Tok(TokKind.Quoted, sb.ToString(), parts[parts.Count - 1].Value, x.Pos) { Raw = sb.ToString(), Prefix = parts[0].Value });
                    i = j;
                    continue;
                }
                string schema = db == null ? "main" : ctx.SchemaOf(db);
                string dbName = db ?? ctx.CurrentDatabase;
                if (call && !fromContext)
                {
                    // dbo.fn(args): a user function
                    o.Add(new Tok(TokKind.Word, obj, obj, x.Pos) { UserFunctionDb = dbName, Schema = schema });
                    i = j;
                    continue;
                }
                if (schemaWord.Equals("sys", StringComparison.OrdinalIgnoreCase) || schemaWord.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase))
                {
                    string view = ctx.SystemView(schema, dbName, schemaWord.ToLowerInvariant() + "." + obj);
                    if (view == null) throw new SqlError(208, "Invalid object name '" + schemaWord + "." + obj + "'.");
                    AddView(o, toks, j, view, obj);
                    i = j;
                    continue;
                }
                if (rest == null && !obj.StartsWith("#") && !ctx.TableExists(schema, obj))
                {
                    string view = ctx.SystemView(schema, dbName, obj);
                    if (view != null) { AddView(o, toks, j, view, obj); i = j; continue; }
                }
                string text = (schema == "main" ? "" : Quote(schema) + ".") + Quote(obj);
                if (rest != null) foreach (var r in rest) text += "." + Quote(r.Value);
                else AddTable(schema, obj);
                o.Add(new Tok(TokKind.Quoted, text, obj, x.Pos) { Raw = text, Schema = schema == "main" ? null : schema });
                i = j;
            }
            return o;
        }

        private static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "FROM", "WHERE", "SELECT", "NULL", "NOT", "AND", "OR", "ON", "AS", "SET", "VALUES", "DEFAULT", "TOP", "DISTINCT", "ALL", "CASE", "WHEN", "THEN",
            "ELSE", "END", "JOIN", "INNER", "LEFT", "RIGHT", "OUTER", "CROSS", "FULL", "GROUP", "ORDER", "BY", "HAVING", "UNION", "EXISTS", "IN", "IS",
            "LIKE", "BETWEEN", "INTO", "TABLE", "OUTPUT", "WITH", "INSERT", "UPDATE", "DELETE", "EXEC", "EXECUTE", "IF", "BEGIN"
        };

        /// <summary>Whether the output so far is inside a FROM list (after FROM, before WHERE/ON/...).</summary>
        private static bool InFromList(List<Tok> o)
        {
            int d = 0;
            for (int k = o.Count - 1; k >= 0; k--)
            {
                if (o[k].Kind == TokKind.RParen) d++;
                else if (o[k].Kind == TokKind.LParen) { if (d == 0) return false; d--; }
                else if (d == 0)
                {
                    if (o[k].Is("FROM")) return true;
                    if (o[k].Is("SELECT") || o[k].Is("WHERE") || o[k].Is("ON") || o[k].Is("SET") || o[k].Is("VALUES") || o[k].Is("GROUP") || o[k].Is("ORDER") || o[k].Is("HAVING")) return false;
                }
            }
            return false;
        }

        private void AddTable(string schema, string table)
        {
            var kv = new KeyValuePair<string, string>(schema, table);
            if (!tables.Contains(kv)) tables.Add(kv);
        }

        private void AddView(List<Tok> o, List<Tok> toks, int j, string view, string name)
        {
            bool aliased = j + 1 < toks.Count && (toks[j + 1].Is("AS") || (toks[j + 1].IsName && !(toks[j + 1].Kind == TokKind.Word && AliasStop.Contains(toks[j + 1].Text))));
            string text = "(" + view + ")" + (aliased ? "" : " AS " + Quote(name));
            o.Add(new Tok(TokKind.Quoted, text, name, -1) { Raw = text });
        }

        private static bool IsSchemaWord(string s)
        {
            return s.Equals("dbo", StringComparison.OrdinalIgnoreCase) || s.Equals("sys", StringComparison.OrdinalIgnoreCase) || s.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase);
        }

        internal static string Quote(string name) { return "\"" + name.Replace("\"", "\"\"") + "\""; }

        // ---------------- clauses ----------------

        private static List<Tok> StripHints(List<Tok> toks)
        {
            var o = new List<Tok>();
            for (int i = 0; i < toks.Count; i++)
            {
                // Lock and index table hints are dropped here with no effect, and so is the whole
                // OPTION (...) clause. SQL Server applies them: NOLOCK reads uncommitted rows,
                // UPDLOCK and HOLDLOCK take and hold locks, and INDEX forces an index.
                if (toks[i].Is("WITH") && i + 2 < toks.Count && toks[i + 1].Kind == TokKind.LParen && toks[i + 2].Kind == TokKind.Word &&
                    (toks[i + 2].Is("NOLOCK") || toks[i + 2].Is("READPAST") || toks[i + 2].Is("ROWLOCK") || toks[i + 2].Is("UPDLOCK") || toks[i + 2].Is("HOLDLOCK") || toks[i + 2].Is("TABLOCK") || toks[i + 2].Is("TABLOCKX") || toks[i + 2].Is("READCOMMITTED") || toks[i + 2].Is("XLOCK") || toks[i + 2].Is("INDEX")))
                {
                    int d = 0;
                    i++;
                    for (; i < toks.Count; i++)
                    {
                        if (toks[i].Kind == TokKind.LParen) d++;
                        else if (toks[i].Kind == TokKind.RParen) { d--; if (d == 0) break; }
                    }
                    continue;
                }
                if (toks[i].Is("OPTION") && i + 1 < toks.Count && toks[i + 1].Kind == TokKind.LParen)
                {
                    int d = 0;
                    for (i++; i < toks.Count; i++)
                    {
                        if (toks[i].Kind == TokKind.LParen) d++;
                        else if (toks[i].Kind == TokKind.RParen) { d--; if (d == 0) break; }
                    }
                    continue;
                }
                o.Add(toks[i]);
            }
            return o;
        }

        private static int FindTopLevel(List<Tok> toks, int from, string word)
        {
            int d = 0;
            for (int i = from; i < toks.Count; i++)
            {
                if (toks[i].Kind == TokKind.LParen) d++;
                else if (toks[i].Kind == TokKind.RParen) d--;
                else if (d == 0 && toks[i].Is(word)) return i;
            }
            return -1;
        }

        /// <summary>TOP n → LIMIT n at the end of that SELECT; OFFSET n ROWS FETCH NEXT m ROWS ONLY → LIMIT m OFFSET n.</summary>
        private static List<Tok> RewriteTopAndOffset(List<Tok> toks)
        {
            var o = new List<Tok>(toks);
            for (int i = 0; i < o.Count; i++)
            {
                if (!(o[i].Is("SELECT") || o[i].Is("DELETE") || o[i].Is("UPDATE"))) continue;
                int k = i + 1;
                if (k < o.Count && (o[k].Is("DISTINCT") || o[k].Is("ALL"))) k++;
                if (k >= o.Count || !o[k].Is("TOP")) continue;
                int s = k;
                k++;
                List<Tok> limit;
                if (o[k].Kind == TokKind.LParen)
                {
                    int d = 0, e = k;
                    for (; e < o.Count; e++) { if (o[e].Kind == TokKind.LParen) d++; else if (o[e].Kind == TokKind.RParen) { d--; if (d == 0) break; } }
                    limit = o.GetRange(k, e - k + 1);
                    k = e + 1;
                }
                else { limit = new List<Tok> { o[k] }; k++; }
                // TOP n PERCENT becomes LIMIT n, so the value counts rows rather than a percentage
                // of them. TOP 10 PERCENT of 500 rows gives 10 rows here and 50 in SQL Server.
                // WITH TIES is skipped, so rows tied with the last one on the ORDER BY are not
                // added as SQL Server adds them.
                if (k < o.Count && o[k].Is("PERCENT")) k++;
                if (k < o.Count && o[k].Is("WITH") && k + 1 < o.Count && o[k + 1].Is("TIES")) k += 2;
                // For UPDATE TOP (n) and DELETE TOP (n), the clause is removed and no LIMIT takes
                // its place, so the statement changes every matching row. SQL Server changes at
                // most n of them.
                o.RemoveRange(s, k - s);
                if (!o[i].Is("SELECT")) continue; // UPDATE/DELETE TOP: SQLite has no LIMIT there by default
                // end of this select
                int depth = 0, end = o.Count;
                for (int e = s; e < o.Count; e++)
                {
                    if (o[e].Kind == TokKind.LParen) depth++;
                    else if (o[e].Kind == TokKind.RParen) { if (depth == 0) { end = e; break; } depth--; }
                    else if (depth == 0 && (o[e].Is("UNION") || o[e].Is("EXCEPT") || o[e].Is("INTERSECT"))) { end = e; break; }
                }
                var ins = new List<Tok> { Tok.Word("LIMIT") };
                ins.AddRange(limit);
                o.InsertRange(end, ins);
            }
            for (int i = 0; i < o.Count; i++)
            {
                if (!o[i].Is("OFFSET")) continue;
                int k = i + 1, d = 0, e = k;
                for (; e < o.Count; e++)
                {
                    if (o[e].Kind == TokKind.LParen) d++;
                    else if (o[e].Kind == TokKind.RParen) { if (d == 0) break; d--; }
                    else if (d == 0 && (o[e].Is("ROWS") || o[e].Is("ROW"))) break;
                }
                if (e >= o.Count || !(o[e].Is("ROWS") || o[e].Is("ROW"))) continue;
                var offset = o.GetRange(k, e - k);
                int after = e + 1;
                List<Tok> fetch = null;
                if (after < o.Count && o[after].Is("FETCH"))
                {
                    int f = after + 2, g = f;
                    d = 0;
                    for (; g < o.Count; g++)
                    {
                        if (o[g].Kind == TokKind.LParen) d++;
                        else if (o[g].Kind == TokKind.RParen) { if (d == 0) break; d--; }
                        else if (d == 0 && (o[g].Is("ROWS") || o[g].Is("ROW"))) break;
                    }
                    fetch = o.GetRange(f, g - f);
                    after = g + 2; // ROWS ONLY
                }
                var ins = new List<Tok> { Tok.Word("LIMIT") };
                if (fetch != null) ins.AddRange(fetch); else ins.Add(Tok.Num("-1"));
                ins.Add(Tok.Word("OFFSET"));
                ins.AddRange(offset);
                o.RemoveRange(i, Math.Min(after, o.Count) - i);
                o.InsertRange(i, ins);
                i += ins.Count - 1;
            }
            return o;
        }

        /// <summary>SELECT @a = x, @b = y FROM ... → SELECT x, y FROM ... and the variables to assign.</summary>
        private void AssignmentSelect(List<Tok> toks, int sel)
        {
            int k = sel + 1;
            if (k < toks.Count && (toks[k].Is("DISTINCT") || toks[k].Is("ALL"))) k++;
            if (!(k + 1 < toks.Count && toks[k].Kind == TokKind.Var && toks[k + 1].IsOp("="))) return;
            tr.AssignVars = new List<string>();
            int i = k, depth = 0, caseDepth = 0;
            bool itemStart = true;
            while (i < toks.Count)
            {
                var x = toks[i];
                if (x.Kind == TokKind.LParen) depth++;
                else if (x.Kind == TokKind.RParen) depth--;
                else if (depth == 0)
                {
                    if (x.Is("CASE")) caseDepth++;
                    else if (x.Is("END") && caseDepth > 0) caseDepth--;
                    else if (caseDepth == 0 && (x.Is("FROM") || x.Is("WHERE") || x.Is("GROUP") || x.Is("ORDER") || x.Is("HAVING") || x.Is("UNION") || x.Is("LIMIT"))) break;
                    else if (x.Kind == TokKind.Comma && caseDepth == 0) { itemStart = true; i++; continue; }
                }
                if (itemStart && depth == 0)
                {
                    if (x.Kind == TokKind.Var && i + 1 < toks.Count && toks[i + 1].IsOp("="))
                    {
                        tr.AssignVars.Add(x.Text);
                        toks.RemoveRange(i, 2);
                        itemStart = false;
                        continue;
                    }
                    throw new SqlError(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.", 15);
                }
                i++;
            }
        }

        /// <summary>The top-level select list: aliases, plain column references and type hints.</summary>
        private List<SelectItem> SelectItems(List<Tok> toks, int sel)
        {
            var items = new List<SelectItem>();
            int k = sel + 1;
            if (k < toks.Count && (toks[k].Is("DISTINCT") || toks[k].Is("ALL"))) k++;
            int depth = 0, caseDepth = 0, start = k, i = k;
            for (; i <= toks.Count; i++)
            {
                bool end = i == toks.Count;
                if (!end)
                {
                    var x = toks[i];
                    if (x.Kind == TokKind.LParen) { depth++; continue; }
                    if (x.Kind == TokKind.RParen) { depth--; if (depth < 0) end = true; else continue; }
                    if (!end && depth == 0)
                    {
                        if (x.Is("CASE")) caseDepth++;
                        else if (x.Is("END") && caseDepth > 0) caseDepth--;
                        else if (caseDepth == 0 && (x.Is("FROM") || x.Is("WHERE") || x.Is("GROUP") || x.Is("ORDER") || x.Is("HAVING") || x.Is("UNION") || x.Is("LIMIT") || x.Is("INTO"))) end = true;
                    }
                    if (!end && !(depth == 0 && caseDepth == 0 && x.Kind == TokKind.Comma)) continue;
                }
                var item = toks.GetRange(start, i - start);
                if (item.Count > 0) items.Add(MakeItem(item));
                start = i + 1;
                if (end) break;
            }
            return items;
        }

        private SelectItem MakeItem(List<Tok> item)
        {
            var si = new SelectItem();
            if (item.Count == 1 && item[0].IsOp("*")) return null;
            if (item.Count >= 3 && item[item.Count - 2].Is("AS")) { si.Alias = item[item.Count - 1].Value; item = item.GetRange(0, item.Count - 2); }
            else if (item.Count >= 3 && item[1].IsOp("=") && (item[0].IsName || item[0].Kind == TokKind.Str)) { si.Alias = item[0].Value; item = item.GetRange(2, item.Count - 2); }
            else if (item.Count >= 2 && (item[item.Count - 1].IsName || item[item.Count - 1].Kind == TokKind.Str) && !(item[item.Count - 2].Kind == TokKind.Op || item[item.Count - 2].Is("CASE") || item[item.Count - 2].Is("ELSE")) && !item[item.Count - 1].Is("END") && item[item.Count - 1].Raw == null)
            { si.Alias = item[item.Count - 1].Value; item = item.GetRange(0, item.Count - 1); }
            if (item.Count == 1 && (item[0].Kind == TokKind.Quoted || (item[0].Kind == TokKind.Word && !item[0].Is("NULL"))))
            {
                if (item[0].Raw != null && item[0].Raw.EndsWith("*")) return null;
                si.IsColumn = true;
            }
            si.Hint = Infer(item, 0, item.Count);
            return si;
        }

        // ---------------- UPDATE / DELETE with FROM ----------------

        /// <summary>Values going into datetime and uniqueidentifier columns are kept in one spelling (see Values).</summary>
        private static List<Tok> Normalized(List<Tok> expr, TypeInfo type)
        {
            if (type == null || expr.Count == 0 || (expr.Count == 1 && expr[0].Is("NULL"))) return expr;
            string fn = type.Kind == SqlKind.DateTime ? "TSQL_DATETIME" : type.Kind == SqlKind.UniqueIdentifier ? "upper" : null;
            if (fn == null) return expr;
            var o = new List<Tok> { Tok.Word(fn), Tok.L() };
            o.AddRange(expr);
            o.Add(Tok.R());
            return o;
        }

        private List<Tok> NormalizeInsert(List<Tok> toks)
        {
            // INSERT INTO t [(cols)] VALUES (...), (...)
            int k = 3;
            List<string> cols;
            var all = ctx.TableColumns(tr.InsertSchema, tr.InsertTable);
            if (k < toks.Count && toks[k].Kind == TokKind.LParen)
            {
                int c = MatchParen(toks, k);
                cols = SplitTopLevel(toks, k + 1, c).Select(x => x[x.Count - 1].Value).ToList();
                k = c + 1;
            }
            else
            {
                // without a column list the IDENTITY column takes no value, as in SQL Server: name the others
                string idType;
                string idCol = ctx.IdentityColumn(tr.InsertSchema, tr.InsertTable, out idType);
                cols = all.Select(x => x.Key).Where(x => !string.Equals(x, idCol, StringComparison.OrdinalIgnoreCase)).ToList();
                if (idCol != null)
                {
                    var list = new List<Tok> { Tok.L() };
                    for (int c = 0; c < cols.Count; c++) { if (c > 0) list.Add(Tok.Comma()); list.Add(RawTok(Quote(cols[c]))); }
                    list.Add(Tok.R());
                    toks = new List<Tok>(toks);
                    toks.InsertRange(k, list);
                    k += list.Count;
                }
            }
            if (k >= toks.Count || !toks[k].Is("VALUES")) return toks;
            var types = cols.Select(name =>
            {
                var col = all.FirstOrDefault(x => string.Equals(x.Key, name, StringComparison.OrdinalIgnoreCase));
                return col.Key == null ? null : TypeInfo.Parse(col.Value);
            }).ToList();
            if (!types.Any(t => t != null && (t.Kind == SqlKind.DateTime || t.Kind == SqlKind.UniqueIdentifier))) return toks;
            var o = toks.GetRange(0, k + 1);
            int i = k + 1;
            while (i < toks.Count)
            {
                if (toks[i].Kind != TokKind.LParen) { o.Add(toks[i]); i++; continue; }
                int c = MatchParen(toks, i);
                var values = SplitTopLevel(toks, i + 1, c);
                o.Add(Tok.L());
                for (int v = 0; v < values.Count; v++)
                {
                    if (v > 0) o.Add(Tok.Comma());
                    o.AddRange(Normalized(values[v], v < types.Count ? types[v] : null));
                }
                o.Add(Tok.R());
                i = c + 1;
            }
            return o;
        }

        private List<Tok> RewriteUpdate(List<Tok> toks)
        {
            // UPDATE target SET items [FROM ...] [WHERE ...]
            int setPos = FindTopLevel(toks, 1, "SET");
            if (setPos < 0) return toks;
            var target = toks[1];
            int fromPos = FindTopLevel(toks, setPos, "FROM");
            int wherePos = FindTopLevel(toks, setPos, "WHERE");
            int setEnd = fromPos >= 0 ? fromPos : (wherePos >= 0 ? wherePos : toks.Count);
            // split the SET list
            var items = SplitTopLevel(toks, setPos + 1, setEnd);
            var assigns = new List<List<Tok>>();
            var keep = new List<List<Tok>>();
            foreach (var it in items)
            {
                if (it.Count >= 3 && it[0].Kind == TokKind.Var && it[1].IsOp("=")) assigns.Add(it);
                else keep.Add(it);
            }
            List<Tok> fromClause = null, whereClause = null;
            if (fromPos >= 0) fromClause = toks.GetRange(fromPos, (wherePos >= 0 ? wherePos : toks.Count) - fromPos);
            if (wherePos >= 0) whereClause = toks.GetRange(wherePos, toks.Count - wherePos);

            string realTable = target.Raw ?? Quote(target.Value);
            string alias = null;
            if (fromClause != null)
            {
                // find the table the target names (by alias or by name)
                for (int i = 1; i < fromClause.Count; i++)
                {
                    var f = fromClause[i];
                    if (f.Kind != TokKind.Quoted && f.Kind != TokKind.Word) continue;
                    int a = i + 1;
                    if (a < fromClause.Count && fromClause[a].Is("AS")) a++;
                    if (a < fromClause.Count && fromClause[a].IsName && string.Equals(fromClause[a].Value, target.Value, StringComparison.OrdinalIgnoreCase) && f.Raw != null)
                    {
                        realTable = f.Raw; alias = target.Value; break;
                    }
                    if (f.Raw != null && string.Equals(f.Value, target.Value, StringComparison.OrdinalIgnoreCase)) { realTable = f.Raw; alias = target.Value; break; }
                }
            }
            var o = new List<Tok> { Tok.Word("UPDATE"), RawTok(realTable) };
            if (alias != null) { o.Add(Tok.Word("AS")); o.Add(RawTok(Quote(alias))); }
            if (assigns.Count > 0)
            {
                // the variables take the row's values (read first, as the rows are the same)
                var sel = new List<Tok> { Tok.Word("SELECT") };
                for (int i = 0; i < assigns.Count; i++)
                {
                    if (i > 0) sel.Add(Tok.Comma());
                    sel.AddRange(assigns[i].Skip(2));
                }
                if (fromClause != null) sel.AddRange(fromClause);
                else { sel.Add(Tok.Word("FROM")); sel.Add(RawTok(realTable)); }
                if (whereClause != null) sel.AddRange(whereClause);
                var pre = new Translator(ctx).RunSub(sel);
                pre.AssignVars = assigns.Select(a => a[0].Text).ToList();
                tr.Before.Add(pre);
            }
            if (keep.Count == 0)
            {
                // only variables: the read is the statement
                var sel = tr.Before[tr.Before.Count - 1];
                tr.Before.RemoveAt(tr.Before.Count - 1);
                tr.Kind = StmtKind.Select;
                tr.AssignVars = sel.AssignVars;
                tr.Params.AddRange(sel.Params);
                return new List<Tok> { RawTok(sel.Sql) };
            }
            o.Add(Tok.Word("SET"));
            for (int i = 0; i < keep.Count; i++)
            {
                if (i > 0) o.Add(Tok.Comma());
                var it = keep[i];
                if (it.Count > 2 && it[1].IsOp("="))
                {
                    var colType = ctx.ColumnType(tables, it[0].Value);
                    var normalized = new List<Tok> { it[0], it[1] };
                    normalized.AddRange(Normalized(it.GetRange(2, it.Count - 2), colType));
                    it = normalized;
                }
                // SET alias.col = ... → SET col = ...
                if (it[0].Prefix != null) { o.Add(RawTok(Quote(it[0].Value))); o.AddRange(it.Skip(1)); }
                else o.AddRange(it);
            }
            if (fromClause == null)
            {
                if (whereClause != null) o.AddRange(whereClause);
                return o;
            }
            string a2 = alias ?? "__t";
            o.Add(Tok.Word("WHERE"));
            o.Add(RawTok(Quote(alias ?? target.Value) + ".rowid"));
            o.Add(Tok.Word("IN"));
            o.Add(Tok.L());
            o.Add(Tok.Word("SELECT"));
            o.Add(RawTok(Quote(a2) + ".rowid"));
            o.AddRange(fromClause);
            if (whereClause != null) o.AddRange(whereClause);
            o.Add(Tok.R());
            return o;
        }

        private List<Tok> RewriteDelete(List<Tok> toks)
        {
            // DELETE [FROM] target [FROM ...] [WHERE ...]
            int k = 1;
            if (Is(toks, k, "FROM")) k++;
            if (k >= toks.Count) return toks;
            var target = toks[k];
            int from2 = FindTopLevel(toks, k + 1, "FROM");
            if (from2 < 0)
            {
                if (!Is(toks, 1, "FROM")) toks.Insert(1, Tok.Word("FROM"));
                return toks;
            }
            var rest = toks.GetRange(from2, toks.Count - from2);
            string realTable = target.Raw ?? Quote(target.Value);
            for (int i = 1; i < rest.Count; i++)
            {
                var f = rest[i];
                int a = i + 1;
                if (a < rest.Count && rest[a].Is("AS")) a++;
                if (f.Raw != null && a < rest.Count && rest[a].IsName && string.Equals(rest[a].Value, target.Value, StringComparison.OrdinalIgnoreCase)) { realTable = f.Raw; break; }
                if (f.Raw != null && string.Equals(f.Value, target.Value, StringComparison.OrdinalIgnoreCase)) { realTable = f.Raw; break; }
            }
            var o = new List<Tok> { Tok.Word("DELETE"), Tok.Word("FROM"), RawTok(realTable), Tok.Word("WHERE"), RawTok("rowid"), Tok.Word("IN"), Tok.L(), Tok.Word("SELECT"), RawTok(Quote(target.Value) + ".rowid") };
            o.AddRange(rest);
            o.Add(Tok.R());
            return o;
        }

        private Translation RunSub(List<Tok> toks)
        {
            tr = new Translation { Kind = StmtKind.Select };
            tr.Sql = Emit(toks, 0, toks.Count);
            return tr;
        }

        private static Tok RawTok(string raw) { return new Tok(TokKind.Quoted, raw, raw, -1) { Raw = raw }; }

        private static List<List<Tok>> SplitTopLevel(List<Tok> toks, int from, int to)
        {
            var res = new List<List<Tok>>();
            int d = 0, s = from, caseDepth = 0;
            for (int i = from; i < to; i++)
            {
                if (toks[i].Kind == TokKind.LParen) d++;
                else if (toks[i].Kind == TokKind.RParen) d--;
                else if (d == 0 && toks[i].Is("CASE")) caseDepth++;
                else if (d == 0 && toks[i].Is("END") && caseDepth > 0) caseDepth--;
                else if (d == 0 && caseDepth == 0 && toks[i].Kind == TokKind.Comma) { res.Add(toks.GetRange(s, i - s)); s = i + 1; }
            }
            if (to > s) res.Add(toks.GetRange(s, to - s));
            return res;
        }

        // ---------------- DDL ----------------

        private Translation CreateTable(List<Tok> toks)
        {
            int open = NameEnd(toks, 2);
            var named = ResolveNames(toks.GetRange(0, open));
            var nameTok = named[2];
            string schema = nameTok.Schema ?? "main";
            string table = nameTok.Value;
            bool temp = table.StartsWith("#");
            if (open >= toks.Count || toks[open].Kind != TokKind.LParen)
            {
                if (Is(toks, 3, "AS")) throw new SqlError(156, "Incorrect syntax near the keyword 'AS'.", 15);
                throw new SqlError(102, "Incorrect syntax near '" + table + "'.", 15);
            }
            int close = MatchParen(toks, open);
            var defs = SplitTopLevel(toks, open + 1, close);
            string identityCol = null, identityType = null;
            var colDefs = new List<List<Tok>>();
            foreach (var def in defs)
            {
                var d = def;
                if (d.Count == 0) continue;
                if (d[0].Is("CONSTRAINT")) d = d.GetRange(2, d.Count - 2);
                colDefs.Add(d);
                if (d[0].Is("PRIMARY") || d[0].Is("UNIQUE") || d[0].Is("FOREIGN") || d[0].Is("CHECK") || d[0].Is("INDEX")) continue;
                if (d.Any(x => x.Is("IDENTITY"))) { identityCol = d[0].Value; identityType = d[1].Value; }
            }
            var parts = new List<string>();
            foreach (var d in colDefs)
            {
                if (d[0].Is("PRIMARY") || d[0].Is("UNIQUE") || d[0].Is("FOREIGN") || d[0].Is("CHECK") || d[0].Is("INDEX"))
                {
                    var c = TableConstraint(d, identityCol);
                    if (c != null) parts.Add(c);
                    continue;
                }
                parts.Add(ColumnDef(d, d[0].Value == identityCol, false));
            }
            string sql = "CREATE " + (temp ? "TEMP " : "") + "TABLE " + (schema == "main" || temp ? "" : Quote(schema) + ".") + Quote(table) + " (" + string.Join(", ", parts) + ")";
            tr.Sql = sql;
            tr.Kind = StmtKind.Ddl;
            if (identityCol != null)
            {
                tr.InsertSchema = temp ? "temp" : schema;
                tr.InsertTable = table;
                tr.IdentityColumn = identityCol;
                tr.IdentityType = identityType;
            }
            return tr;
        }

        /// <summary>The index after a multi-part name that starts at i.</summary>
        private static int NameEnd(List<Tok> toks, int i)
        {
            while (i < toks.Count)
            {
                if (toks[i].Kind == TokKind.Dot) { i++; continue; }
                if (!toks[i].IsName) break;
                i++;
                if (i < toks.Count && toks[i].Kind == TokKind.Dot) continue;
                break;
            }
            return i;
        }

        private string TableConstraint(List<Tok> d, string identityCol)
        {
            var o = new List<Tok>();
            bool pk = d[0].Is("PRIMARY");
            for (int i = 0; i < d.Count; i++)
            {
                var x = d[i];
                if (x.Is("CLUSTERED") || x.Is("NONCLUSTERED")) continue;
                if (x.Is("WITH") && i + 1 < d.Count && d[i + 1].Kind == TokKind.LParen) { i = MatchParen(d, i + 1); continue; }
                if (x.Is("ON") && i + 1 < d.Count && !(d[i + 1].Is("DELETE") || d[i + 1].Is("UPDATE"))) { i++; continue; }
                // An inline INDEX definition inside CREATE TABLE is dropped entirely, so no index
                // is built, not even a unique one. SQL Server creates it along with the table.
                if (x.Is("INDEX")) return null;
                o.Add(x);
            }
            if (pk && identityCol != null)
            {
                int l = o.FindIndex(z => z.Kind == TokKind.LParen);
                var cols = SplitTopLevel(o, l + 1, MatchParen(o, l));
                // A one-column PRIMARY KEY on the IDENTITY column is dropped, because that column
                // is already INTEGER PRIMARY KEY. A composite key that includes it becomes UNIQUE,
                // which in SQLite lets rows with NULL in a key column repeat. SQL Server's primary
                // key makes every key column NOT NULL.
                if (cols.Count == 1 && string.Equals(cols[0][0].Value, identityCol, StringComparison.OrdinalIgnoreCase)) return null;
                o[0] = Tok.Word("UNIQUE"); o.RemoveAt(1);
            }
            var named = ResolveNames(o);
            return Emit(named, 0, named.Count);
        }

        /// <summary>One column definition: declared T-SQL type kept, IDENTITY as AUTOINCREMENT, text NOCASE.</summary>
        private string ColumnDef(List<Tok> d, bool identity, bool adding)
        {
            var sb = new StringBuilder();
            sb.Append(Quote(d[0].Value));
            int i = 1;
            string typeName = null, args = null;
            if (i < d.Count && d[i].IsName && !d[i].Is("IDENTITY"))
            {
                typeName = d[i].Value; i++;
                if (i < d.Count && d[i].Kind == TokKind.Dot) { typeName = d[i + 1].Value; i += 2; }
                if (i < d.Count && d[i].Kind == TokKind.LParen)
                {
                    int c = MatchParen(d, i);
                    args = string.Concat(d.GetRange(i + 1, c - i - 1).Select(z => z.Text));
                    i = c + 1;
                }
            }
            var ti = TypeInfo.Parse(typeName == null ? null : (args == null ? typeName : typeName + "(" + args + ")"));
            // The IDENTITY column becomes INTEGER PRIMARY KEY AUTOINCREMENT whatever its declared
            // type, and the seed and increment of IDENTITY(seed, increment) are skipped below. The
            // translation carries only the column and its type. In SQL Server an IDENTITY column
            // need not be a key, may be decimal or numeric, and counts from its seed by its
            // increment.
            if (identity) sb.Append(" INTEGER PRIMARY KEY AUTOINCREMENT");
            else if (typeName != null) sb.Append(' ').Append(TypeInfo.ToSqliteDecl(typeName, args));
            bool collate = false, hasDefault = false, notNull = false;
            var rest = new StringBuilder();
            for (; i < d.Count; i++)
            {
                var x = d[i];
                if (x.Is("IDENTITY"))
                {
                    if (i + 1 < d.Count && d[i + 1].Kind == TokKind.LParen) i = MatchParen(d, i + 1);
                    continue;
                }
                if (x.Is("CONSTRAINT")) { i++; continue; }
                if (x.Is("CLUSTERED") || x.Is("NONCLUSTERED") || x.Is("ROWGUIDCOL") || x.Is("SPARSE") || x.Is("FILESTREAM")) continue;
                if (x.Is("PRIMARY") && i + 1 < d.Count && d[i + 1].Is("KEY"))
                {
                    i++;
                    if (!identity) rest.Append(" PRIMARY KEY");
                    continue;
                }
                if (x.Is("NOT") && i + 1 < d.Count && d[i + 1].Is("NULL")) { i++; notNull = true; continue; }
                if (x.Is("NULL")) continue;
                // Every COLLATE clause becomes COLLATE NOCASE, whatever collation it names, so a
                // case-sensitive or binary collation compares case-insensitively here. SQLite's
                // NOCASE also folds only ASCII letters, while SQL Server's case-insensitive
                // collations fold accented and other non-ASCII letters too.
                if (x.Is("COLLATE")) { i++; rest.Append(" COLLATE NOCASE"); collate = true; continue; }
                if (x.Is("DEFAULT"))
                {
                    int s = i + 1, e = s;
                    if (e < d.Count && d[e].Kind == TokKind.LParen) e = MatchParen(d, e);
                    else if (e < d.Count && d[e].IsOp("-")) e++;
                    else if (e + 1 < d.Count && d[e + 1].Kind == TokKind.LParen) e = MatchParen(d, e + 1);
                    var expr = ResolveNames(d.GetRange(s, e - s + 1));
                    rest.Append(" DEFAULT (").Append(Emit(expr, 0, expr.Count)).Append(')');
                    hasDefault = true;
                    i = e;
                    continue;
                }
                if (x.Is("REFERENCES"))
                {
                    int e = i + 1;
                    var refName = ResolveNames(d.GetRange(e, d.Count - e));
                    var refTok = refName[0];
                    rest.Append(" REFERENCES ").Append(Quote(refTok.Value));
                    int j = 1;
                    if (j < refName.Count && refName[j].Kind == TokKind.LParen) { int c = MatchParen(refName, j); rest.Append(' ').Append(Emit(refName, j, c + 1)); j = c + 1; }
                    while (j < refName.Count && refName[j].Is("ON"))
                    {
                        rest.Append(" ON ").Append(refName[j + 1].Text.ToUpperInvariant());
                        j += 2;
                        if (j < refName.Count && refName[j].Is("NO")) { rest.Append(" NO ACTION"); j += 2; }
                        else if (j < refName.Count && (refName[j].Is("CASCADE"))) { rest.Append(" CASCADE"); j++; }
                        else if (j < refName.Count && refName[j].Is("SET")) { rest.Append(" SET ").Append(refName[j + 1].Text); j += 2; }
                    }
                    break;
                }
                if (x.Is("UNIQUE")) { rest.Append(" UNIQUE"); continue; }
                if (x.Is("CHECK") && i + 1 < d.Count)
                {
                    int c = MatchParen(d, i + 1);
                    var ex = ResolveNames(d.GetRange(i + 1, c - i));
                    rest.Append(" CHECK ").Append(Emit(ex, 0, ex.Count));
                    i = c;
                    continue;
                }
                if (x.Is("FOREIGN") && i + 1 < d.Count && d[i + 1].Is("KEY")) { i++; continue; }
            }
            // For ALTER TABLE ADD, a NOT NULL column with no DEFAULT is added without NOT NULL, so
            // it then accepts NULL. SQL Server keeps the constraint and refuses the ALTER on a
            // table that already has rows.
            if (notNull && (!adding || hasDefault)) sb.Append(" NOT NULL");
            if (ti != null && (ti.IsText || ti.Kind == SqlKind.UniqueIdentifier) && !collate && ti.Kind != SqlKind.Xml) sb.Append(" COLLATE NOCASE");
            sb.Append(rest);
            return sb.ToString();
        }

        private Translation CreateIndex(List<Tok> toks)
        {
            bool unique = false;
            int i = 1;
            for (; i < toks.Count && !toks[i].Is("INDEX"); i++) if (toks[i].Is("UNIQUE")) unique = true;
            string indexName = toks[i + 1].Value;
            var named = ResolveNames(toks.GetRange(i + 3, toks.Count - i - 3));
            var table = named[0];
            int open = 1;
            int close = MatchParen(named, open);
            var cols = Emit(named, open, close + 1);
            string where = "";
            int w = FindTopLevel(named, close + 1, "WHERE");
            if (w >= 0)
            {
                int end = named.Count;
                for (int k = w + 1; k < named.Count; k++) if (named[k].Is("WITH") || (named[k].Is("ON") && k > w)) { end = k; break; }
                where = " " + Emit(named, w, end);
            }
            string schema = table.Schema;
            // IF NOT EXISTS makes a repeated CREATE INDEX with a name already in use succeed
            // silently, where SQL Server raises an error. SQLite index names are also unique per
            // schema rather than per table, so two tables cannot share an index name here as they
            // can in SQL Server.
            tr.Sql = "CREATE " + (unique ? "UNIQUE " : "") + "INDEX IF NOT EXISTS " + (schema != null ? Quote(schema) + "." : "") + Quote(indexName) + " ON " + Quote(table.Value) + " " + cols + where;
            tr.Kind = StmtKind.Ddl;
            return tr;
        }

        private Translation DropIndex(List<Tok> toks)
        {
            int i = 2;
            bool ifExists = false;
            if (Is(toks, 2, "IF")) { ifExists = true; i = 4; }
            string name;
            // In the t.ix form only the index name is kept. The table and any schema are
            // discarded, and the DROP carries no schema prefix.
            if (i + 2 < toks.Count && toks[i + 1].Kind == TokKind.Dot) name = toks[i + 2].Value;
            else name = toks[i].Value;
            tr.Sql = "DROP INDEX " + (ifExists ? "IF EXISTS " : "") + Quote(name);
            tr.Kind = StmtKind.Ddl;
            return tr;
        }

        private Translation DropTable(List<Tok> toks)
        {
            int i = 2;
            bool ifExists = false;
            if (Is(toks, 2, "IF")) { ifExists = true; i = 4; }
            var named = ResolveNames(toks.GetRange(i, toks.Count - i));
            var sqls = new List<string>();
            foreach (var n in named)
            {
                if (n.Kind == TokKind.Comma) continue;
                string schema = n.Schema ?? (n.Value.StartsWith("#") ? "temp" : null);
                if (!ifExists && !ctx.TableExists(schema ?? "main", n.Value))
                    throw new SqlError(3701, "Cannot drop the table '" + n.Value + "', because it does not exist or you do not have permission.", 11);
                sqls.Add("DROP TABLE IF EXISTS " + (schema != null ? Quote(schema) + "." : "") + Quote(n.Value));
            }
            tr.Kind = StmtKind.Ddl;
            tr.Sql = sqls[0];
            for (int k = 1; k < sqls.Count; k++) tr.After.Add(new Translation { Kind = StmtKind.Ddl, Sql = sqls[k] });
            return tr;
        }

        private Translation AlterTable(List<Tok> toks)
        {
            int i = NameEnd(toks, 2);
            var named = ResolveNames(toks.GetRange(2, i - 2));
            var table = named[0];
            string target = (table.Schema != null ? Quote(table.Schema) + "." : "") + Quote(table.Value);
            tr.Kind = StmtKind.Ddl;
            var sqls = new List<string>();
            if (Is(toks, i, "ADD"))
            {
                var defs = SplitTopLevel(toks, i + 1, toks.Count);
                foreach (var d0 in defs)
                {
                    var d = d0;
                    if (d[0].Is("COLUMN")) d = d.GetRange(1, d.Count - 1);
                    // PRIMARY KEY, FOREIGN KEY, CHECK and DEFAULT constraints added this way are
                    // therefore neither enforced nor applied. SQL Server checks existing rows
                    // against them and enforces them on later writes.
                    if (d[0].Is("CONSTRAINT") || d[0].Is("PRIMARY") || d[0].Is("FOREIGN") || d[0].Is("CHECK") || d[0].Is("DEFAULT"))
                    {
                        // a UNIQUE constraint becomes a unique index; other constraints are not kept
                        int u = d.FindIndex(z => z.Is("UNIQUE"));
                        if (u >= 0 && d[0].Is("CONSTRAINT"))
                        {
                            int l = d.FindIndex(z => z.Kind == TokKind.LParen);
                            sqls.Add("CREATE UNIQUE INDEX IF NOT EXISTS " + Quote(d[1].Value) + " ON " + Quote(table.Value) + " " + Emit(d, l, MatchParen(d, l) + 1));
                        }
                        continue;
                    }
                    sqls.Add("ALTER TABLE " + target + " ADD COLUMN " + ColumnDef(d, false, true));
                }
            }
            else if (Is(toks, i, "DROP"))
            {
                if (Is(toks, i + 1, "COLUMN"))
                {
                    foreach (var c in SplitTopLevel(toks, i + 2, toks.Count))
                        sqls.Add("ALTER TABLE " + target + " DROP COLUMN " + Quote(c[c.Count - 1].Value));
                }
            }
            // ALTER COLUMN, CHECK/NOCHECK CONSTRAINT: SQLite keeps any value in any column, nothing to do.
            if (sqls.Count == 0) { tr.Sql = ""; return tr; }
            tr.Sql = sqls[0];
            for (int k = 1; k < sqls.Count; k++) tr.After.Add(new Translation { Kind = StmtKind.Ddl, Sql = sqls[k] });
            return tr;
        }

        private static int MatchParen(List<Tok> toks, int open)
        {
            int d = 0;
            for (int i = open; i < toks.Count; i++)
            {
                if (toks[i].Kind == TokKind.LParen) d++;
                else if (toks[i].Kind == TokKind.RParen) { d--; if (d == 0) return i; }
            }
            throw new SqlError(102, "Incorrect syntax near '('.", 15);
        }

        // ---------------- emission ----------------

        internal string Emit(List<Tok> toks, int from, int to)
        {
            var sb = new StringBuilder();
            for (int i = from; i < to; i++)
            {
                var x = toks[i];
                string piece;
                if (x.Raw != null) piece = x.Raw;
                else switch (x.Kind)
                    {
                        case TokKind.Quoted: piece = Quote(x.Value); break;
                        case TokKind.Str: piece = "'" + x.Value.Replace("'", "''") + "'"; break;
                        case TokKind.Hex: piece = "X'" + (x.Value.Length % 2 == 1 ? "0" : "") + x.Value + "'"; break;
                        case TokKind.Var: piece = Param(x.Text); break;
                        case TokKind.Sys: piece = SysVar(x.Text); break;
                        case TokKind.Op:
                            // When neither side is inferred as text, '+' is emitted as SQLite
                            // addition, which turns text operands into numbers. For example, 'ab'
                            // and 'cd' held in columns whose types cannot be looked up give 0. SQL
                            // Server concatenates whenever both operands are strings.
                            if (x.Text == "+" && IsStringConcat(toks, i, from, to)) piece = "||";
                            else if (x.Text == "!<") piece = ">=";
                            else if (x.Text == "!>") piece = "<=";
                            else piece = x.Text;
                            break;
                        case TokKind.Word:
                            {
                                int consumed;
                                piece = Word(toks, i, to, out consumed);
                                i += consumed;
                                break;
                            }
                        default: piece = x.Text; break;
                    }
                if (sb.Length > 0 && piece.Length > 0 && NeedsSpace(sb[sb.Length - 1], piece[0])) sb.Append(' ');
                sb.Append(piece);
            }
            return sb.ToString();
        }

        private static bool NeedsSpace(char prev, char next)
        {
            if (prev == '(' || next == ')' || next == ',' || prev == '.' || next == '.') return false;
            return true;
        }

        private string Param(string name)
        {
            string p = "@" + SafeName(name.Substring(1));
            if (!tr.Params.Contains(name.ToLowerInvariant())) tr.Params.Add(name.ToLowerInvariant());
            return p;
        }

        internal static string SafeName(string name)
        {
            var sb = new StringBuilder("v_");
            foreach (char c in name.ToLowerInvariant()) sb.Append(char.IsLetterOrDigit(c) || c == '_' ? c : '_');
            return sb.ToString();
        }

        private string SysVar(string name)
        {
            return Literal(ctx.SystemVariable(name.ToUpperInvariant()));
        }

        internal static string Literal(object v)
        {
            if (v == null || v is DBNull) return "NULL";
            if (v is string) return "'" + ((string)v).Replace("'", "''") + "'";
            if (v is bool) return (bool)v ? "1" : "0";
            if (v is Guid) return "'" + v.ToString().ToUpperInvariant() + "'";
            if (v is DateTime) return "'" + Values.FormatDate((DateTime)v) + "'";
            if (v is byte[]) return "X'" + BitConverter.ToString((byte[])v).Replace("-", "") + "'";
            if (v is double || v is float) return Convert.ToDouble(v).ToString("R", CultureInfo.InvariantCulture);
            if (v is decimal) return ((decimal)v).ToString(CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        private List<List<Tok>> Args(List<Tok> toks, int open, out int close)
        {
            close = MatchParen(toks, open);
            return SplitTopLevel(toks, open + 1, close);
        }

        private string EmitList(List<Tok> l) { return Emit(l, 0, l.Count); }

        /// <summary>A word: function rewrites, keywords, names.</summary>
        private string Word(List<Tok> toks, int i, int to, out int consumed)
        {
            consumed = 0;
            var x = toks[i];
            string w = x.Text.ToUpperInvariant();
            bool call = i + 1 < to && toks[i + 1].Kind == TokKind.LParen;
            // A dbo.fn(...) call is evaluated once, during translation, through TryUserFunction,
            // and its result is written into the SQL as a literal. Every argument must pass
            // EvalConstant, so a column argument raises error 8116. SQL Server calls a scalar
            // function for each row and accepts column arguments.
            if (x.UserFunctionDb != null && call)
            {
                int close;
                var args = Args(toks, i + 1, out close);
                consumed = close - i;
                var values = args.Select(a => EvalConstant(a)).ToList();
                object value;
                if (!ctx.TryUserFunction(x.UserFunctionDb, x.Value, values, out value))
                    throw new SqlError(4121, "Cannot find either column \"dbo\" or the user-defined function or aggregate \"dbo." + x.Value + "\", or the name is ambiguous.");
                return Literal(value);
            }
            if (!call)
            {
                switch (w)
                {
                    case "NOLOCK": return "";
                }
                return x.Kind == TokKind.Word && x.Text.StartsWith("#") ? Quote(x.Text) : x.Text;
            }
            int c;
            switch (w)
            {
                // ISNULL becomes IFNULL, whose result keeps the whole second argument. SQL Server
                // gives ISNULL the type of its first argument, so ISNULL(@c, 'abcdef') with @c
                // declared varchar(3) and NULL yields 'abc' there and 'abcdef' here.
                case "ISNULL": return "IFNULL";
                // All four of these give the same millisecond text. SQL Server returns SYSDATETIME
                // and SYSUTCDATETIME as datetime2(7) with 100-nanosecond precision. It returns
                // GETDATE as datetime rounded to 1/300 second, which this text does not reproduce.
                case "GETDATE":
                case "SYSDATETIME":
                    consumed = MatchParen(toks, i + 1) - i;
                    return "(strftime('%Y-%m-%d %H:%M:%f','now','localtime'))";
                case "GETUTCDATE":
                case "SYSUTCDATETIME":
                    consumed = MatchParen(toks, i + 1) - i;
                    return "(strftime('%Y-%m-%d %H:%M:%f','now'))";
                case "SCOPE_IDENTITY":
                    consumed = MatchParen(toks, i + 1) - i;
                    return Literal(ctx.SystemVariable("SCOPE_IDENTITY"));
                case "COUNT_BIG": return "count";
                case "LEN":
                    {
                        var a = Args(toks, i + 1, out c);
                        consumed = c - i;
                        return "length(rtrim(" + EmitList(a[0]) + "))";
                    }
                case "LEFT":
                    {
                        var a = Args(toks, i + 1, out c);
                        consumed = c - i;
                        return "substr(" + EmitList(a[0]) + ", 1, " + EmitList(a[1]) + ")";
                    }
                case "RIGHT":
                    {
                        var a = Args(toks, i + 1, out c);
                        consumed = c - i;
                        return "TSQL_RIGHT(" + EmitList(a[0]) + ", " + EmitList(a[1]) + ")";
                    }
                case "CAST":
                    {
                        c = MatchParen(toks, i + 1);
                        consumed = c - i;
                        int asPos = -1, d = 0;
                        for (int k = i + 2; k < c; k++)
                        {
                            if (toks[k].Kind == TokKind.LParen) d++;
                            else if (toks[k].Kind == TokKind.RParen) d--;
                            else if (d == 0 && toks[k].Is("AS")) asPos = k;
                        }
                        if (asPos < 0) throw new SqlError(1035, "Incorrect syntax near 'CAST', expected 'AS'.", 15);
                        var type = TypeOfTokens(toks, asPos + 1, c);
                        return CastTo(Emit(toks, i + 2, asPos), type, -1);
                    }
                // TRY_CONVERT is translated exactly like CONVERT, so a failed conversion gives
                // whatever the SQLite expression from CastTo gives. CAST('abc' AS INTEGER) is 0
                // here, where SQL Server's TRY_CONVERT returns NULL.
                case "TRY_CONVERT":
                case "CONVERT":
                    {
                        var a = Args(toks, i + 1, out c);
                        consumed = c - i;
                        var type = TypeOfTokens(a[0], 0, a[0].Count);
                        int style = a.Count > 2 ? Convert.ToInt32(EvalConstant(a[2]), CultureInfo.InvariantCulture) : -1;
                        return CastTo(EmitList(a[1]), type, style);
                    }
                case "DATEADD":
                case "DATEDIFF":
                case "DATEPART":
                    {
                        var a = Args(toks, i + 1, out c);
                        consumed = c - i;
                        var sb = new StringBuilder("TSQL_" + w + "('" + a[0][0].Text.ToLowerInvariant() + "'");
                        for (int k = 1; k < a.Count; k++) sb.Append(", ").Append(EmitList(a[k]));
                        return sb.Append(')').ToString();
                    }
                case "YEAR":
                case "MONTH":
                case "DAY":
                    {
                        var a = Args(toks, i + 1, out c);
                        consumed = c - i;
                        return "TSQL_DATEPART('" + w.ToLowerInvariant() + "', " + EmitList(a[0]) + ")";
                    }
                case "HASHBYTES":
                    {
                        // varchar text is hashed as its single-byte characters, nvarchar as UTF-16
                        var a = Args(toks, i + 1, out c);
                        consumed = c - i;
                        var t = Infer(a[1], 0, a[1].Count);
                        bool ansi = t != null && (t.Kind == SqlKind.VarChar || t.Kind == SqlKind.Char || t.Kind == SqlKind.Text);
                        return "HASHBYTES(" + EmitList(a[0]) + ", " + (ansi ? "TSQL_ANSI(" + EmitList(a[1]) + ")" : EmitList(a[1])) + ")";
                    }
            }
            if (ServerFunctions.Contains(w))
            {
                var a = Args(toks, i + 1, out c);
                consumed = c - i;
                var values = a.Select(z => EvalConstant(z)).ToList();
                object v;
                if (!ctx.TryServerFunction(w, values, out v)) throw new SqlError(195, "'" + x.Text + "' is not a recognized built-in function name.", 15);
                return Literal(v);
            }
            return x.Text;
        }

        /// <summary>The value of a constant argument (literal, variable, -number, NULL).</summary>
        private object EvalConstant(List<Tok> a)
        {
            if (a.Count == 1)
            {
                var t = a[0];
                switch (t.Kind)
                {
                    case TokKind.Str: return t.Value;
                    case TokKind.Num: return ParseNumber(t.Text);
                    case TokKind.Var: return ctx.VarValue(t.Text);
                    case TokKind.Sys: return ctx.SystemVariable(t.Text.ToUpperInvariant());
                    case TokKind.Word: if (t.Is("NULL")) return null; return t.Text;
                    case TokKind.Quoted: return t.Value;
                }
            }
            if (a.Count == 2 && a[0].IsOp("-") && a[1].Kind == TokKind.Num)
            {
                object n = ParseNumber(a[1].Text);
                if (n is int) return -(int)n;
                if (n is long) return -(long)n;
                return -(decimal)n;
            }
            throw new SqlError(8116, "Argument data type is invalid for argument of the function.", 16);
        }

        internal static object ParseNumber(string s)
        {
            if (s.IndexOf('.') < 0 && s.IndexOf('e') < 0 && s.IndexOf('E') < 0)
            {
                // An integer literal beyond the long range makes long.Parse throw
                // OverflowException rather than a SqlError. SQL Server reads such a literal as
                // numeric.
                long l = long.Parse(s, CultureInfo.InvariantCulture);
                if (l >= int.MinValue && l <= int.MaxValue) return (int)l;
                return l;
            }
            if (s.IndexOf('e') >= 0 || s.IndexOf('E') >= 0) return double.Parse(s, CultureInfo.InvariantCulture);
            // decimal.Parse throws OverflowException for a literal beyond about 7.9e28, and
            // decimal keeps at most 28 to 29 significant digits. SQL Server numeric literals hold
            // up to 38 digits.
            return decimal.Parse(s, CultureInfo.InvariantCulture);
        }

        private static TypeInfo TypeOfTokens(List<Tok> toks, int from, int to)
        {
            var sb = new StringBuilder();
            for (int k = from; k < to; k++) sb.Append(toks[k].Kind == TokKind.Quoted ? toks[k].Value : toks[k].Text);
            return TypeInfo.Parse(sb.ToString());
        }

        private static string CastTo(string expr, TypeInfo type, int style)
        {
            switch (type.Kind)
            {
                // SQLite CAST never fails: CAST('abc' AS INTEGER) yields 0 and CAST('12abc' AS
                // INTEGER) yields 12. SQL Server raises a conversion error for both.
                case SqlKind.Int: case SqlKind.BigInt: case SqlKind.SmallInt: case SqlKind.TinyInt:
                    return "CAST(" + expr + " AS INTEGER)";
                case SqlKind.Bit:
                    // Apart from 'true' in three spellings, a non-numeric string casts to REAL 0
                    // and so gives bit 0. For example, 'tRuE' gives 0 here. SQL Server accepts
                    // TRUE and FALSE in any case, so it gives 1, and it raises a conversion error
                    // for other non-numeric strings.
                    return "(CASE WHEN (" + expr + ") IS NULL THEN NULL WHEN (" + expr + ") IN ('true','TRUE','True') THEN 1 WHEN CAST(" + expr + " AS REAL) <> 0 THEN 1 ELSE 0 END)";
                case SqlKind.Float: case SqlKind.Real:
                    return "CAST(" + expr + " AS REAL)";
                case SqlKind.Decimal: case SqlKind.Money:
                    // Decimal and money are computed as a SQLite REAL (a double) rounded to the
                    // scale. Digits beyond about 15 significant ones are lost, and no
                    // arithmetic-overflow error is raised for values too wide for the precision.
                    // SQL Server decimal is exact to 38 digits and raises that error.
                    return "ROUND(CAST(" + expr + " AS REAL), " + type.Scale + ")";
                case SqlKind.Date:
                    return "date(" + expr + ")";
                case SqlKind.DateTime:
                    return "TSQL_DATETIME(" + expr + ")";
                case SqlKind.UniqueIdentifier:
                    return "upper(CAST(" + expr + " AS TEXT))";
                case SqlKind.VarBinary: case SqlKind.Binary: case SqlKind.Image:
                    return "CAST(" + expr + " AS BLOB)";
                case SqlKind.Xml:
                    // XML passes through unchanged and unparsed, so malformed XML is accepted. SQL
                    // Server parses the value and raises an error when it is not well-formed.
                    return "(" + expr + ")";
                default:
                    if (style >= 0 && type.Length > 0) return "substr(TSQL_STYLE(" + expr + ", " + style + "), 1, " + type.Length + ")";
                    if (style >= 0) return "TSQL_STYLE(" + expr + ", " + style + ")";
                    if (type.Length > 0) return "substr(TSQL_TEXT(" + expr + "), 1, " + type.Length + ")";
                    return "TSQL_TEXT(" + expr + ")";
            }
        }

        // ---------------- string '+' and type inference ----------------

        private bool IsStringConcat(List<Tok> toks, int i, int from, int to)
        {
            int ls = OperandStart(toks, i - 1, from);
            if (ls >= 0 && IsStringy(toks, ls, i)) return true;
            int re = OperandEnd(toks, i + 1, to);
            if (re > i + 1 && IsStringy(toks, i + 1, re)) return true;
            return false;
        }

        private static int OperandStart(List<Tok> toks, int end, int from)
        {
            if (end < from) return -1;
            if (toks[end].Kind == TokKind.RParen)
            {
                int d = 0, k = end;
                for (; k >= from; k--)
                {
                    if (toks[k].Kind == TokKind.RParen) d++;
                    else if (toks[k].Kind == TokKind.LParen) { d--; if (d == 0) break; }
                }
                if (k - 1 >= from && toks[k - 1].Kind == TokKind.Word && !toks[k - 1].Is("IN") && !toks[k - 1].Is("EXISTS")) return k - 1;
                return k;
            }
            return end;
        }

        private static int OperandEnd(List<Tok> toks, int start, int to)
        {
            if (start >= to) return start;
            if (toks[start].Kind == TokKind.Word && start + 1 < to && toks[start + 1].Kind == TokKind.LParen) return MatchParen(toks, start + 1) + 1;
            if (toks[start].Kind == TokKind.LParen) return MatchParen(toks, start) + 1;
            return start + 1;
        }

        private bool IsStringy(List<Tok> toks, int s, int e)
        {
            var t = Infer(toks, s, e);
            return t != null && t.IsText;
        }

        /// <summary>The type of a (sub)expression as far as it can be told from its spelling.</summary>
        internal TypeInfo Infer(List<Tok> toks, int s, int e)
        {
            if (e <= s) return null;
            var x = toks[s];
            if (e - s == 1)
            {
                switch (x.Kind)
                {
                    case TokKind.Str: return TypeInfo.Parse(x.Unicode ? "nvarchar(4000)" : "varchar(8000)");
                    case TokKind.Num:
                        {
                            var n = ParseNumber(x.Text);
                            // An integer literal outside the int range is hinted as bigint here.
                            // SQL Server types such a literal as numeric; for example, 3000000000
                            // is numeric(10,0).
                            return TypeInfo.Of(n is int ? SqlKind.Int : n is long ? SqlKind.BigInt : n is double ? SqlKind.Float : SqlKind.Decimal);
                        }
                    case TokKind.Var:
                        {
                            var vt = ctx.VarType(x.Text);
                            return vt;
                        }
                    case TokKind.Sys:
                        {
                            string n = x.Text.ToUpperInvariant();
                            if (n == "@@VERSION" || n == "@@SERVERNAME" || n == "@@SERVICENAME" || n == "@@LANGUAGE") return TypeInfo.Parse("nvarchar(256)");
                            if (n == "@@IDENTITY") return TypeInfo.Parse("numeric(38,0)");
                            return TypeInfo.Of(SqlKind.Int);
                        }
                    case TokKind.Quoted:
                    case TokKind.Word:
                        if (x.Is("NULL")) return null;
                        return ctx.ColumnType(tables, x.Value);
                }
                return null;
            }
            if (x.Kind == TokKind.LParen && MatchParen(toks, s) == e - 1)
            {
                if (s + 1 < e && toks[s + 1].Is("SELECT"))
                {
                    var items = SelectItems(toks.GetRange(s + 1, e - s - 2), 0);
                    return items.Count > 0 && items[0] != null ? items[0].Hint : null;
                }
                int oe = OperandEnd(toks, s + 1, e - 1);
                return Infer(toks, s + 1, oe);
            }
            if (x.IsOp("-") || x.IsOp("+")) return Infer(toks, s + 1, e);
            if (x.Is("CASE"))
            {
                for (int k = s + 1; k < e; k++)
                    if (toks[k].Is("THEN"))
                    {
                        int oe = OperandEnd(toks, k + 1, e);
                        var t = Infer(toks, k + 1, oe);
                        if (t != null) return t;
                    }
                return null;
            }
            if (x.Kind == TokKind.Word && s + 1 < e && toks[s + 1].Kind == TokKind.LParen)
            {
                int close = MatchParen(toks, s + 1);
                string w = x.Text.ToUpperInvariant();
                if (close == e - 1)
                {
                    var args = SplitTopLevel(toks, s + 2, close);
                    switch (w)
                    {
                        case "CAST":
                            {
                                int asPos = -1, d = 0;
                                for (int k = s + 2; k < close; k++)
                                {
                                    if (toks[k].Kind == TokKind.LParen) d++;
                                    else if (toks[k].Kind == TokKind.RParen) d--;
                                    else if (d == 0 && toks[k].Is("AS")) asPos = k;
                                }
                                return asPos < 0 ? null : TypeOfTokens(toks, asPos + 1, close);
                            }
                        case "CONVERT":
                        case "TRY_CONVERT":
                            return TypeOfTokens(args[0], 0, args[0].Count);
                        case "COUNT": return TypeInfo.Of(SqlKind.Int);
                        case "COUNT_BIG": return TypeInfo.Of(SqlKind.BigInt);
                        case "ISNULL":
                        case "COALESCE":
                        case "MAX":
                        case "MIN":
                        case "SUM":
                        case "NULLIF":
                            foreach (var a in args)
                            {
                                if (a.Count > 0 && a[0].Is("DISTINCT")) a.RemoveAt(0);
                                var t = Infer(a, 0, a.Count);
                                if (t != null) return t;
                            }
                            return null;
                        // The hint keeps the argument's type, as SQL Server does for AVG over int,
                        // but AVG itself is emitted unchanged and SQLite's avg returns a floating
                        // value. AVG of 1 and 2 therefore gives 1.5 here and 1 in SQL Server.
                        case "AVG":
                            {
                                var t = Infer(args[0], 0, args[0].Count);
                                return t;
                            }
                        case "LEN": case "CHARINDEX": case "DATALENGTH": case "DATEDIFF": case "DATEPART": case "YEAR": case "MONTH": case "DAY": case "DB_ID": case "OBJECT_ID":
                        case "ROW_NUMBER": case "RANK": case "DENSE_RANK": case "IS_MEMBER": case "ABS":
                            return TypeInfo.Of(SqlKind.Int);
                        case "GETDATE": case "GETUTCDATE": case "SYSDATETIME": case "SYSUTCDATETIME": case "DATEADD":
                            return TypeInfo.Of(SqlKind.DateTime);
                        case "NEWID": return TypeInfo.Of(SqlKind.UniqueIdentifier);
                        case "HASHBYTES": return TypeInfo.Parse("varbinary(8000)");
                        case "SCOPE_IDENTITY": return TypeInfo.Parse("numeric(38,0)");
                    }
                    if (StringFunctions.Contains(w))
                    {
                        if (w == "REPLACE" || w == "LTRIM" || w == "RTRIM" || w == "UPPER" || w == "LOWER" || w == "LEFT" || w == "RIGHT" || w == "SUBSTRING")
                        {
                            var t = Infer(args[0], 0, args[0].Count);
                            if (t != null && t.IsText) return t;
                        }
                        return TypeInfo.Parse("nvarchar(4000)");
                    }
                    return null;
                }
            }
            // a binary expression: the first operand that tells (text wins for '+')
            int ke = OperandEnd(toks, s, e);
            var first = Infer(toks, s, ke);
            if (first != null && first.IsText) return first;
            for (int k = ke; k < e; k++)
            {
                if (toks[k].IsOp("+") || toks[k].IsOp("-") || toks[k].IsOp("*") || toks[k].IsOp("/") || toks[k].IsOp("%") || toks[k].IsOp("||"))
                {
                    int oe = OperandEnd(toks, k + 1, e);
                    var t = Infer(toks, k + 1, oe);
                    if (t != null && t.IsText && (toks[k].IsOp("+") || toks[k].IsOp("||"))) return t;
                    if (first == null) first = t;
                    else if (t != null && Rank(t.Kind) > Rank(first.Kind)) first = t;
                    k = oe - 1;
                }
                else if (toks[k].Kind == TokKind.Op || toks[k].Kind == TokKind.Word) return first != null && !(toks[k].Kind == TokKind.Op) ? first : (toks[k].Kind == TokKind.Op && (toks[k].Text == "=" || toks[k].Text == "<" || toks[k].Text == ">") ? null : first);
            }
            return first;
        }

        private static int Rank(SqlKind k)
        {
            switch (k)
            {
                case SqlKind.Bit: return 1;
                case SqlKind.TinyInt: return 2;
                case SqlKind.SmallInt: return 3;
                case SqlKind.Int: return 4;
                case SqlKind.BigInt: return 5;
                case SqlKind.Decimal: case SqlKind.Money: return 6;
                case SqlKind.Real: return 7;
                case SqlKind.Float: return 8;
                case SqlKind.DateTime: return 9;
                default: return 0;
            }
        }
    }
}
