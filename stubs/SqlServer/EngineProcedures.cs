// Stand-in for SQL Server (stubs/SqlServer): steps through batches and stored procedures statement by
// statement (variables, IF/ELSE, WHILE, EXEC, RETURN, OUTPUT parameters, @@ROWCOUNT, SCOPE_IDENTITY),
// keeps procedures and functions in a table of each database, and runs the RPCs
// (procedures, sp_executesql, the system procedures the project calls).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    internal sealed class Variable { public string Name; public TypeInfo Type; public object Value; }

    internal sealed class Frame
    {
        public readonly Dictionary<string, Variable> Vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        public object ScopeIdentity;
        public string Procedure;
        public int Depth;
        /// <summary>#tables this procedure made: dropped when it ends, as SQL Server does.</summary>
        public readonly List<string> TempTables = new List<string>();
    }

    internal sealed class ReturnSignal : Exception { public object Value; public ReturnSignal(object v) { Value = v; } }

    internal sealed class ArgValue { public string Name; public object Value; public bool Output; public bool Default; }

    internal sealed class Result
    {
        public List<ColumnInfo> Columns = new List<ColumnInfo>();
        public List<TypeInfo> Types = new List<TypeInfo>();
        public List<object[]> Rows = new List<object[]>();
    }

    internal sealed class Runner : ITranslationContext
    {
        private static readonly ConcurrentDictionary<string, ProcDef> Definitions = new ConcurrentDictionary<string, ProcDef>();
        private static readonly HashSet<string> FixedServerRoles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "sysadmin", "securityadmin", "serveradmin", "setupadmin", "processadmin", "diskadmin", "dbcreator", "bulkadmin" };

        private readonly Engine engine;
        private readonly Session session;
        private readonly SessionState st;
        private readonly IResultSink sink;
        private readonly Dictionary<string, List<KeyValuePair<string, string>>> columnCache = new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.OrdinalIgnoreCase);
        private Frame frame;

        public Runner(Engine engine, Session session, IResultSink sink)
        {
            this.engine = engine;
            this.session = session;
            this.sink = sink;
            st = (SessionState)session.State;
        }

        // ---------------- statements ----------------

        public void RunBatch(List<Stmt> statements, Frame f)
        {
            try
            {
                foreach (var s in statements) Run(s, f);
            }
            catch (ReturnSignal) { }
        }

        private void Run(Stmt s, Frame f)
        {
            frame = f;
            if (s is SqlStmt) { ExecSql(((SqlStmt)s).Toks, f); return; }
            if (s is BlockStmt) { foreach (var x in ((BlockStmt)s).Body) Run(x, f); return; }
            var ifs = s as IfStmt;
            if (ifs != null)
            {
                if (Condition(ifs.Cond, f)) Run(ifs.Then, f);
                else if (ifs.Else != null) Run(ifs.Else, f);
                return;
            }
            var ws = s as WhileStmt;
            if (ws != null)
            {
                int guard = 0;
                while (Condition(ws.Cond, f))
                {
                    // A WHILE loop that runs more than a million times fails here with error
                    // 50000; SQL Server puts no cap on the number of iterations.
                    if (++guard > 1000000) throw new SqlError(50000, "WHILE loop ran too long.");
                    Run(ws.Body, f);
                }
                return;
            }
            var ds = s as DeclareStmt;
            if (ds != null)
            {
                foreach (var d in ds.Vars)
                {
                    // DECLARE of a table variable is refused in this stub with error 50000,
                    // whereas SQL Server supports table variables.
                    if (d.TableDef != null) throw new SqlError(50000, "Table variables are not supported by this server.");
                    var v = new Variable { Name = d.Name, Type = d.Type };
                    f.Vars[d.Name] = v;
                    if (d.Init != null) v.Value = Values.Coerce(Eval(d.Init, f), d.Type, true);
                }
                return;
            }
            var sv = s as SetVarStmt;
            if (sv != null) { SetVar(sv, f); return; }
            var so = s as SetOptionStmt;
            if (so != null) { SetOption(so.Toks); return; }
            var rs = s as ReturnStmt;
            if (rs != null) throw new ReturnSignal(rs.Expr == null ? null : Eval(rs.Expr, f));
            var es = s as ExecStmt;
            if (es != null) { Exec(es, f); return; }
            var ts = s as TranStmt;
            if (ts != null)
            {
                if (ts.Kind == "BEGIN") engine.BeginTransaction(session);
                else if (ts.Kind == "COMMIT") engine.Commit(session);
                else engine.Rollback(session);
                return;
            }
            var us = s as UseStmt;
            if (us != null) { engine.Use(session, us.Database); columnCache.Clear(); return; }
            var rt = s as RoutineStmt;
            if (rt != null) { SaveRoutine(rt); return; }
            var dr = s as DropRoutineStmt;
            if (dr != null) { DropRoutine(dr); return; }
            var db = s as DatabaseStmt;
            if (db != null) { Database(db); return; }
            throw new SqlError(102, "Incorrect syntax.", 15);
        }

        private void SetOption(List<Tok> toks)
        {
            if (toks.Count < 3) return;
            // Only NOCOUNT, FMTONLY and NO_BROWSETABLE change anything here; every other SET
            // option (ANSI_NULLS, XACT_ABORT, DATEFORMAT and the like) is accepted and ignored,
            // while SQL Server applies it.
            bool on = toks[toks.Count - 1].Is("ON");
            if (toks[1].Is("NOCOUNT")) st.NoCount = on;
            else if (toks[1].Is("FMTONLY")) st.FmtOnly = on;
            else if (toks[1].Is("NO_BROWSETABLE")) st.BrowseMode = on;
        }

        private void SetVar(SetVarStmt sv, Frame f)
        {
            var v = Lookup(sv.Name, f);
            object value;
            var e = sv.Expr;
            if (e.Count > 2 && e[0].Kind == TokKind.LParen && e[1].Is("SELECT") && e[e.Count - 1].Kind == TokKind.RParen)
            {
                // SET @v = (SELECT ...): a scalar subquery
                var inner = e.GetRange(1, e.Count - 2);
                var r = Query(Translate(inner, f), f);
                if (r.Rows.Count > 1) throw new SqlError(512, "Subquery returned more than 1 value. This is not permitted when the subquery follows =, !=, <, <= , >, >= or when the subquery is used as an expression.");
                value = r.Rows.Count == 0 ? null : r.Rows[0][0];
            }
            else value = Eval(e, f);
            if (sv.Op != "=")
            {
                object cur = v.Value;
                if (cur == null || value == null) value = null;
                else if (v.Type.IsText && sv.Op == "+=") value = Values.ToText(cur) + Values.ToText(value);
                else
                {
                    // Compound assignment on a non-text variable is computed in double and only
                    // then coerced back, so decimal or bigint values beyond double's precision can
                    // lose digits; SQL Server computes in the operands' own types.
                    double a = Convert.ToDouble(cur, CultureInfo.InvariantCulture), b = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    switch (sv.Op[0]) { case '+': a += b; break; case '-': a -= b; break; case '*': a *= b; break; case '/': a /= b; break; }
                    value = a;
                }
            }
            v.Value = Values.Coerce(value, v.Type, true);
            st.RowCount = 1;
        }

        private Variable Lookup(string name, Frame f)
        {
            Variable v;
            if (!f.Vars.TryGetValue(name, out v)) throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".", 15);
            return v;
        }

        private bool Condition(List<Tok> cond, Frame f)
        {
            var toks = new List<Tok> { Tok.Word("SELECT"), Tok.Word("CASE"), Tok.Word("WHEN"), Tok.L() };
            toks.AddRange(cond);
            toks.AddRange(new[] { Tok.R(), Tok.Word("THEN"), Tok.Num("1"), Tok.Word("ELSE"), Tok.Num("0"), Tok.Word("END") });
            var t = Translate(toks, f);
            var r = Query(t, f);
            return r.Rows.Count > 0 && Convert.ToInt64(r.Rows[0][0], CultureInfo.InvariantCulture) == 1;
        }

        /// <summary>The value of an expression: literals and variables directly, the rest through SQLite.</summary>
        private object Eval(List<Tok> e, Frame f)
        {
            if (e.Count == 1)
            {
                var x = e[0];
                switch (x.Kind)
                {
                    case TokKind.Str: return x.Value;
                    case TokKind.Num: return Translator.ParseNumber(x.Text);
                    case TokKind.Var: return Lookup(x.Text, f).Value;
                    case TokKind.Word: if (x.Is("NULL")) return null; break;
                }
            }
            if (e.Count == 2 && e[0].IsOp("-") && e[1].Kind == TokKind.Num)
            {
                var n = Translator.ParseNumber(e[1].Text);
                if (n is int) return -(int)n;
                if (n is long) return -(long)n;
                if (n is double) return -(double)n;
                return -(decimal)n;
            }
            var toks = new List<Tok> { Tok.Word("SELECT") };
            toks.AddRange(e);
            var t = Translate(toks, f);
            var r = Query(t, f);
            return r.Rows.Count == 0 ? null : r.Rows[0][0];
        }

        private Translation Translate(List<Tok> toks, Frame f)
        {
            frame = f;
            return Translator.Translate(this, toks);
        }

        private void ExecSql(List<Tok> toks, Frame f)
        {
            var t = Translate(toks, f);
            foreach (var b in t.Before) RunAssign(b, f);
            if (string.IsNullOrEmpty(t.Sql) && t.Kind == StmtKind.Ddl) { Done(null); return; }
            switch (t.Kind)
            {
                case StmtKind.Select:
                    {
                        if (st.FmtOnly && t.AssignVars == null)
                        {
                            var r0 = Query(t, f);
                            sink.BeginResultSet(r0.Columns);
                            Done(null);
                            return;
                        }
                        if (t.AssignVars != null) { RunAssign(t, f); return; }
                        var r = Query(t, f);
                        sink.BeginResultSet(r.Columns);
                        foreach (var row in r.Rows) sink.Row(row);
                        st.RowCount = r.Rows.Count;
                        Done(r.Rows.Count);
                        return;
                    }
                case StmtKind.Insert:
                case StmtKind.Update:
                case StmtKind.Delete:
                    {
                        if (st.FmtOnly) { Done(null); return; }
                        int n = NonQuery(t, f);
                        if (t.Kind == StmtKind.Insert && n > 0 && t.InsertTable != null)
                        {
                            string type;
                            if (IdentityColumn(t.InsertSchema, t.InsertTable, out type) != null)
                            {
                                long id = Convert.ToInt64(Engine.Query(st.Conn, "SELECT last_insert_rowid()")[0][0], CultureInfo.InvariantCulture);
                                f.ScopeIdentity = (decimal)id;
                            }
                        }
                        st.RowCount = n;
                        Done(n);
                        return;
                    }
                default:
                    {
                        NonQuery(t, f);
                        if (t.Sql.StartsWith("CREATE TEMP TABLE") && f.Procedure != null) f.TempTables.Add(t.InsertTable ?? TempName(t.Sql));
                        if (t.IdentityColumn != null)
                        {
                            string schema = t.InsertSchema;
                            if (schema == "temp") Engine.EnsureMeta(st.Conn, "temp");
                            Engine.Exec(st.Conn, "INSERT OR REPLACE INTO " + Translator.Quote(schema) + ".__identity (tbl, col, type) VALUES (@t, @c, @y)", "@t", t.InsertTable, "@c", t.IdentityColumn, "@y", t.IdentityType);
                        }
                        foreach (var a in t.After) NonQuery(a, f);
                        columnCache.Clear();
                        st.RowCount = 0;
                        Done(null);
                        return;
                    }
            }
        }

        private static string TempName(string sql)
        {
            int q = sql.IndexOf('"');
            return sql.Substring(q + 1, sql.IndexOf('"', q + 1) - q - 1);
        }

        private void Done(long? count)
        {
            sink.StatementDone(st.NoCount ? null : count);
        }

        private void RunAssign(Translation t, Frame f)
        {
            var r = Query(t, f);
            if (r.Rows.Count > 0)
            {
                var last = r.Rows[r.Rows.Count - 1];
                for (int i = 0; i < t.AssignVars.Count; i++)
                {
                    var v = Lookup(t.AssignVars[i], f);
                    v.Value = Values.Coerce(last[i], v.Type, true);
                }
            }
            st.RowCount = r.Rows.Count;
        }

        // ---------------- SQLite ----------------

        private SqliteCommand Command(Translation t, Frame f)
        {
            var cmd = st.Conn.CreateCommand();
            cmd.CommandText = t.Sql;
            foreach (var p in t.Params)
            {
                var v = Lookup(p, f);
                cmd.Parameters.Add(new SqliteParameter("@" + Translator.SafeName(p.Substring(1)), Values.ToSqlite(v.Value)));
            }
            return cmd;
        }

        private int NonQuery(Translation t, Frame f)
        {
            if (string.IsNullOrEmpty(t.Sql)) return 0;
            try
            {
                using (var cmd = Command(t, f)) return cmd.ExecuteNonQuery();
            }
            catch (SqliteException e) { throw Map(e, t); }
        }

        private Result Query(Translation t, Frame f)
        {
            var res = new Result();
            try
            {
                using (var cmd = Command(t, f))
                using (var r = cmd.ExecuteReader())
                {
                    int n = r.FieldCount;
                    var decl = new string[n];
                    var names = new string[n];
                    bool anyInteger = false;
                    for (int i = 0; i < n; i++)
                    {
                        names[i] = r.GetName(i);
                        decl[i] = r.GetDataTypeName(i);
                        if (string.Equals(decl[i], "INTEGER", StringComparison.OrdinalIgnoreCase)) anyInteger = true;
                    }
                    var types = new TypeInfo[n];
                    if (anyInteger)
                    {
                        var schemaTable = r.GetSchemaTable();
                        for (int i = 0; i < n; i++)
                        {
                            if (!string.Equals(decl[i], "INTEGER", StringComparison.OrdinalIgnoreCase)) continue;
                            string table = Convert.ToString(schemaTable.Rows[i]["BaseTableName"]), column = Convert.ToString(schemaTable.Rows[i]["BaseColumnName"]);
                            string type = null;
                            foreach (var schema in new[] { "main" }.Concat(st.Attached.Values))
                            {
                                string idCol = IdentityColumn(schema, table, out type);
                                if (idCol != null && string.Equals(idCol, column, StringComparison.OrdinalIgnoreCase)) break;
                                type = null;
                            }
                            types[i] = TypeInfo.Parse(type ?? "int");
                        }
                    }
                    while (r.Read())
                    {
                        var row = new object[n];
                        for (int i = 0; i < n; i++)
                        {
                            if (r.IsDBNull(i)) continue;
                            try { row[i] = r.GetValue(i); }
                            catch (Exception) { row[i] = null; }
                        }
                        res.Rows.Add(row);
                    }
                    bool itemsMatch = t.Items != null && t.Items.Count == n && t.Items.All(x => x != null);
                    for (int i = 0; i < n; i++)
                    {
                        var type = types[i];
                        if (type == null && !string.IsNullOrEmpty(decl[i])) type = TypeInfo.Parse(decl[i]);
                        if (type == null && itemsMatch) type = t.Items[i].Hint;
                        if (type == null) type = FromValues(res.Rows, i);
                        types[i] = type;
                        string name = names[i];
                        if (itemsMatch) name = t.Items[i].Alias ?? (t.Items[i].IsColumn ? names[i] : "");
                        res.Columns.Add(new ColumnInfo { Name = name, Kind = type.Kind, Length = type.Length, Precision = type.Precision, Scale = type.Scale, Nullable = true });
                    }
                    if (st.BrowseMode && n > 0)
                    {
                        var schemaTable = r.GetSchemaTable();
                        for (int i = 0; i < n; i++)
                        {
                            string table = Convert.ToString(schemaTable.Rows[i]["BaseTableName"]), column = Convert.ToString(schemaTable.Rows[i]["BaseColumnName"]);
                            if (string.IsNullOrEmpty(table)) continue;
                            string schema = Convert.ToString(schemaTable.Rows[i]["BaseCatalogName"]), type;
                            if (string.IsNullOrEmpty(schema)) schema = "main";
                            var info = Engine.Query(st.Conn, "SELECT pk, \"notnull\" FROM pragma_table_info(@t, @s) WHERE name = @c COLLATE NOCASE", "@t", table, "@s", schema, "@c", column);
                            res.Columns[i].BaseTable = table;
                            res.Columns[i].BaseColumn = column;
                            res.Columns[i].IsKey = info.Count > 0 && Convert.ToInt64(info[0][0]) > 0;
                            // NOT NULL (a key column is too), unless an outer join brought a NULL into it
                            bool notNull = res.Columns[i].IsKey || (info.Count > 0 && Convert.ToInt64(info[0][1]) != 0);
                            res.Columns[i].Nullable = !notNull || res.Rows.Any(row => row[i] == null);
                            res.Columns[i].IsIdentity = string.Equals(IdentityColumn(schema, table, out type), column, StringComparison.OrdinalIgnoreCase);
                        }
                    }
                    res.Types.AddRange(types);
                    foreach (var row in res.Rows)
                        for (int i = 0; i < n; i++) row[i] = Values.Coerce(row[i], types[i]);
                }
            }
            catch (SqliteException e) { throw Map(e, t); }
            return res;
        }

        private static TypeInfo FromValues(List<object[]> rows, int i)
        {
            TypeInfo t = null;
            bool big = false;
            foreach (var row in rows)
            {
                var v = row[i];
                if (v == null) continue;
                if (v is long) { long l = (long)v; if (l > int.MaxValue || l < int.MinValue) big = true; if (t == null) t = TypeInfo.Of(SqlKind.Int); continue; }
                if (t == null) t = Values.TypeOfValue(v);
            }
            if (t == null) return TypeInfo.Of(SqlKind.Int);
            if (t.Kind == SqlKind.Int && big) return TypeInfo.Of(SqlKind.BigInt);
            return t;
        }

        private SqlError Map(SqliteException e, Translation t)
        {
            string m = e.Message ?? "";
            int nl = m.IndexOf('\n');
            string detail = nl >= 0 ? m.Substring(nl + 1).Trim() : m;
            if (detail.StartsWith("no such table: "))
            {
                string name = detail.Substring(15);
                int dot = name.LastIndexOf('.');
                if (dot >= 0) name = name.Substring(dot + 1);
                return new SqlError(208, "Invalid object name '" + name + "'.");
            }
            if (detail.StartsWith("no such column: "))
            {
                string name = detail.Substring(16);
                int dot = name.LastIndexOf('.');
                if (dot >= 0) name = name.Substring(dot + 1);
                return new SqlError(207, "Invalid column name '" + name + "'.");
            }
            if (detail.StartsWith("UNIQUE constraint failed: "))
            {
                var cols = detail.Substring(26).Split(',').Select(c => c.Trim()).ToList();
                string table = cols[0].Substring(0, Math.Max(0, cols[0].IndexOf('.')));
                var names = cols.Select(c => c.Substring(c.IndexOf('.') + 1)).ToList();
                return UniqueViolation(table, names);
            }
            if (detail.StartsWith("NOT NULL constraint failed: "))
            {
                string col = detail.Substring(28);
                int dot = col.IndexOf('.');
                string table = dot >= 0 ? col.Substring(0, dot) : "";
                col = dot >= 0 ? col.Substring(dot + 1) : col;
                string verb = t.Kind == StmtKind.Update ? "UPDATE" : "INSERT";
                return new SqlError(515, "Cannot insert the value NULL into column '" + col + "', table '" + session.Database + ".dbo." + table + "'; column does not allow nulls. " + verb + " fails.");
            }
            if (detail.StartsWith("FOREIGN KEY constraint failed"))
                return new SqlError(547, "The " + (t.Kind == StmtKind.Delete ? "DELETE" : t.Kind == StmtKind.Update ? "UPDATE" : "INSERT") + " statement conflicted with the FOREIGN KEY constraint. The conflict occurred in database '" + session.Database + "'.");
            if (detail.Contains("already exists"))
            {
                string name = detail.Replace("table ", "").Replace("index ", "").Replace(" already exists", "").Trim('"', ' ');
                return new SqlError(2714, "There is already an object named '" + name + "' in the database.");
            }
            if (detail.StartsWith("near "))
            {
                int q1 = detail.IndexOf('"'), q2 = detail.IndexOf('"', q1 + 1);
                string near = q1 >= 0 && q2 > q1 ? detail.Substring(q1 + 1, q2 - q1 - 1) : detail;
                return new SqlError(102, "Incorrect syntax near '" + near + "'.", 15);
            }
            if (detail.StartsWith("no such function: "))
                return new SqlError(195, "'" + detail.Substring(18) + "' is not a recognized built-in function name.", 15);
            if (detail.Contains("locked") || detail.Contains("busy"))
                return new SqlError(1222, "Lock request time out period exceeded.");
            return new SqlError(50000, detail + " [" + t.Sql + "]");
        }

        /// <summary>2627 for a primary key or UNIQUE constraint, 2601 for a unique index, as SQL Server reports them.</summary>
        private SqlError UniqueViolation(string table, List<string> columns)
        {
            try
            {
                foreach (var idx in Engine.Query(st.Conn, "SELECT name, origin FROM pragma_index_list(@t) WHERE \"unique\" = 1", "@t", table))
                {
                    var idxCols = Engine.Query(st.Conn, "SELECT name FROM pragma_index_info(@i)", "@i", (string)idx[0]).Select(r => (string)r[0]).ToList();
                    if (idxCols.Count != columns.Count || !idxCols.All(c => columns.Contains(c, StringComparer.OrdinalIgnoreCase))) continue;
                    string origin = (string)idx[1];
                    if (origin == "c")
                        return new SqlError(2601, "Cannot insert duplicate key row in object 'dbo." + table + "' with unique index '" + idx[0] + "'.", 14);
                    // UNIQUE constraints are named here as 'UQ_' plus the table name, not by the
                    // declared or generated name SQL Server would report.
                    if (origin == "u")
                        return new SqlError(2627, "Violation of UNIQUE KEY constraint 'UQ_" + table + "'. Cannot insert duplicate key in object 'dbo." + table + "'.", 14);
                }
            }
            catch (SqliteException) { }
            // When no unique index with exactly these columns is found, or the lookup fails, the
            // violation is reported as a PRIMARY KEY one named 'PK_' plus the table; SQL Server
            // reports the real constraint name.
            return new SqlError(2627, "Violation of PRIMARY KEY constraint 'PK_" + table + "'. Cannot insert duplicate key in object 'dbo." + table + "'.", 14);
        }

        // ---------------- routines ----------------

        private void SaveRoutine(RoutineStmt rt)
        {
            var def = ParseDefinition(rt.Text);
            string name = rt.Name[rt.Name.Count - 1];
            string schema = rt.Name.Count >= 3 ? SchemaOf(rt.Name[0]) : "main";
            string q = Translator.Quote(schema) + ".__procedures";
            bool exists = Engine.Query(st.Conn, "SELECT 1 FROM " + q + " WHERE name = @n", "@n", name).Count > 0 || TableExists(schema, name);
            string now = Values.FormatDate(DateTime.Now);
            string type = def.IsFunction ? "FN" : "P";
            if (rt.Verb == "CREATE" && exists)
                throw new SqlError(2714, "There is already an object named '" + name + "' in the database.");
            if (rt.Verb == "ALTER" && !exists)
                throw new SqlError(208, "Invalid object name '" + name + "'.");
            if (exists)
                Engine.Exec(st.Conn, "UPDATE " + q + " SET definition = @d, type = @t, modify_date = @m WHERE name = @n", "@d", rt.Text, "@t", type, "@m", now, "@n", name);
            else
                Engine.Exec(st.Conn, "INSERT INTO " + q + " (name, type, definition, create_date, modify_date) VALUES (@n, @t, @d, @m, @m)", "@n", name, "@t", type, "@d", rt.Text, "@m", now);
            Done(null);
        }

        private static ProcDef ParseDefinition(string text)
        {
            return Definitions.GetOrAdd(text, Parser.ParseRoutine);
        }

        private void DropRoutine(DropRoutineStmt dr)
        {
            foreach (var n in dr.Names)
            {
                string name = n[n.Count - 1];
                string schema = n.Count >= 3 ? SchemaOf(n[0]) : "main";
                int count = Engine.Exec(st.Conn, "DELETE FROM " + Translator.Quote(schema) + ".__procedures WHERE name = @n", "@n", name);
                if (count == 0 && !dr.IfExists)
                    throw new SqlError(3701, "Cannot drop the " + (dr.IsFunction ? "function" : "procedure") + " '" + name + "', because it does not exist or you do not have permission.", 11);
            }
            Done(null);
        }

        private ProcDef FindRoutine(string schema, string name, out bool found)
        {
            var rows = Engine.Query(st.Conn, "SELECT definition FROM " + Translator.Quote(schema) + ".__procedures WHERE name = @n", "@n", name);
            found = rows.Count > 0;
            return found ? ParseDefinition((string)rows[0][0]) : null;
        }

        private void Database(DatabaseStmt db)
        {
            switch (db.Verb)
            {
                case "CREATE":
                    engine.CreateDatabase(session, db.Name);
                    break;
                case "DROP":
                    engine.DropDatabase(session, db.Name, db.IfExists);
                    break;
                default:
                    {
                        var words = db.Rest.Select(x => x.Text.ToUpperInvariant()).ToList();
                        // Only SET SINGLE_USER with ROLLBACK has an effect, disconnecting other
                        // sessions; any other ALTER DATABASE option on an existing database is
                        // accepted without effect, whereas SQL Server applies it.
                        if (words.Contains("SINGLE_USER") && words.Contains("ROLLBACK")) engine.KillOthers(session, db.Name);
                        else if (engine.FindDatabase(db.Name) == null)
                            throw new SqlError(5011, "User does not have permission to alter database '" + db.Name + "', the database does not exist, or the database is not in a state that allows access checks.", 14);
                        break;
                    }
            }
            Done(null);
        }

        // ---------------- EXEC and RPC ----------------

        private void Exec(ExecStmt es, Frame f)
        {
            List<string> name = es.ProcName;
            var args = new List<ArgValue>();
            foreach (var a in es.Args)
            {
                var av = new ArgValue { Name = a.Name, Output = a.Output, Default = a.Default };
                if (!a.Default)
                {
                    if (a.Expr.Count == 1 && a.Expr[0].Kind == TokKind.Word && !a.Expr[0].Is("NULL")) av.Value = a.Expr[0].Text; // EXEC p value-as-word
                    else av.Value = Eval(a.Expr, f);
                }
                args.Add(av);
            }
            Dictionary<string, object> outputs;
            int status = Call(name, args, f.Depth + 1, out outputs);
            frame = f;
            for (int i = 0; i < es.Args.Count; i++)
            {
                var a = es.Args[i];
                if (!a.Output || a.Expr.Count != 1 || a.Expr[0].Kind != TokKind.Var) continue;
                object v;
                if (outputs.TryGetValue(args[i].Name ?? ("#" + i), out v))
                {
                    var target = Lookup(a.Expr[0].Text, f);
                    target.Value = Values.Coerce(v, target.Type, true);
                }
            }
        }

        public void Rpc(string procedure, IList<RpcParameter> parameters)
        {
            var name = SplitName(procedure);
            var args = parameters.Select(p => new ArgValue { Name = string.IsNullOrEmpty(p.Name) ? null : (p.Name.StartsWith("@") ? p.Name : "@" + p.Name), Value = p.Value, Output = p.IsOutput }).ToList();
            Dictionary<string, object> outputs;
            int status = Call(name, args, 1, out outputs);
            sink.ReturnStatus(status);
            for (int i = 0; i < parameters.Count; i++)
            {
                var p = parameters[i];
                if (!p.IsOutput) continue;
                object v;
                outputs.TryGetValue(args[i].Name ?? ("#" + i), out v);
                var type = Values.TypeOfKind(p.Kind, p.Length, p.Precision, p.Scale);
                sink.ReturnValue(new RpcParameter { Name = p.Name, Kind = p.Kind, Length = p.Length, Precision = p.Precision, Scale = p.Scale, IsOutput = true, Value = Values.Coerce(v, type) });
            }
        }

        private static List<string> SplitName(string name)
        {
            var parts = new List<string>();
            var sb = new StringBuilder();
            bool br = false;
            foreach (char c in name.Trim())
            {
                if (c == '[' && !br) { br = true; continue; }
                if (c == ']' && br) { br = false; continue; }
                if (c == '.' && !br) { parts.Add(sb.ToString()); sb.Clear(); continue; }
                sb.Append(c);
            }
            parts.Add(sb.ToString());
            return parts;
        }

        /// <summary>Calls a procedure (user or system); outputs are keyed by the argument's name (or #position).</summary>
        private int Call(List<string> name, List<ArgValue> args, int depth, out Dictionary<string, object> outputs)
        {
            outputs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (depth > 32) throw new SqlError(217, "Maximum stored procedure, function, trigger, or view nesting level exceeded (limit 32).");
            string proc = name[name.Count - 1];
            string db = name.Count >= 3 && name[0] != "" ? name[0] : null;
            switch (proc.ToLowerInvariant())
            {
                case "sp_executesql": return ExecuteSql(args, depth, outputs);
                case "sp_helpsrvrolemember": return HelpSrvRoleMember(args);
                case "sp_helpserver": return HelpServer(args);
                case "sp_spaceused": return SpaceUsed();
            }
            string previousDb = null;
            if (db != null && !string.Equals(db, st.Db.Name, StringComparison.OrdinalIgnoreCase))
            {
                previousDb = st.Db.Name;
                engine.Use(session, db);
                columnCache.Clear();
            }
            try
            {
                bool found;
                var def = FindRoutine("main", proc, out found);
                if (!found || def.IsFunction) throw new SqlError(2812, "Could not find stored procedure '" + proc + "'.");
                var f = new Frame { Procedure = proc, Depth = depth };
                var supplied = new Dictionary<ProcParam, ArgValue>();
                int pos = 0;
                for (int i = 0; i < args.Count; i++)
                {
                    var a = args[i];
                    ProcParam p;
                    // Named and positional arguments may be mixed in any order here, and a
                    // parameter given twice keeps the later value; SQL Server rejects a positional
                    // argument after a named one (error 119) and a repeated parameter (error
                    // 8143).
                    if (a.Name == null)
                    {
                        if (pos >= def.Params.Count) throw new SqlError(8144, "Procedure or function " + proc + " has too many arguments specified.");
                        p = def.Params[pos++];
                        a.Name = "#" + i;
                    }
                    else
                    {
                        p = def.Params.FirstOrDefault(x => string.Equals(x.Name, a.Name, StringComparison.OrdinalIgnoreCase));
                        if (p == null) throw new SqlError(8145, a.Name + " is not a parameter for procedure " + proc + ".");
                    }
                    supplied[p] = a;
                }
                foreach (var p in def.Params)
                {
                    ArgValue a;
                    object value;
                    if (supplied.TryGetValue(p, out a) && !a.Default) value = a.Value;
                    else if (p.Default != null) value = Eval(p.Default, f);
                    else throw new SqlError(201, "Procedure or function '" + proc + "' expects parameter '" + p.Name + "', which was not supplied.");
                    f.Vars[p.Name] = new Variable { Name = p.Name, Type = p.Type, Value = Values.Coerce(value, p.Type, true) };
                }
                int status = 0;
                bool noCount = st.NoCount; // SET NOCOUNT inside a procedure lasts until it returns
                try
                {
                    foreach (var s in def.Body.Body) Run(s, f);
                }
                catch (ReturnSignal r) { status = r.Value == null ? 0 : Convert.ToInt32(r.Value, CultureInfo.InvariantCulture); }
                finally
                {
                    st.NoCount = noCount;
                    foreach (var temp in f.TempTables)
                        try { Engine.Exec(st.Conn, "DROP TABLE IF EXISTS temp." + Translator.Quote(temp)); } catch (SqliteException) { }
                }
                // Every argument marked OUTPUT is copied back whether or not the procedure
                // declared that parameter OUTPUT; SQL Server raises error 8162 in that case.
                foreach (var kv in supplied)
                    if (kv.Value.Output) outputs[kv.Value.Name] = f.Vars[kv.Key.Name].Value;
                return status;
            }
            finally
            {
                if (previousDb != null) { engine.Use(session, previousDb); columnCache.Clear(); }
            }
        }

        /// <summary>sp_executesql: statement, parameter definitions, then the values.</summary>
        private int ExecuteSql(List<ArgValue> args, int depth, Dictionary<string, object> outputs)
        {
            if (args.Count == 0) throw new SqlError(201, "Procedure or function 'sp_executesql' expects parameter '@statement', which was not supplied.");
            string sql = Values.ToText(args[0].Value) ?? "";
            var f = new Frame { Depth = depth };
            var defs = new List<ProcParam>();
            if (args.Count > 1 && args[1].Value != null && Values.ToText(args[1].Value).Trim().Length > 0)
                defs = Parser.ParseRoutine("CREATE PROCEDURE p " + Values.ToText(args[1].Value) + " AS RETURN").Params;
            // A parameter declared in the definition list but given no value simply stays NULL
            // here; SQL Server raises error 8178 when a declared parameter is not supplied.
            foreach (var p in defs) f.Vars[p.Name] = new Variable { Name = p.Name, Type = p.Type };
            int pos = 0;
            for (int i = 2; i < args.Count; i++)
            {
                var a = args[i];
                ProcParam p;
                if (a.Name == null) { if (pos >= defs.Count) throw new SqlError(8144, "Procedure or function has too many arguments specified."); p = defs[pos++]; a.Name = "#" + i; }
                else
                {
                    p = defs.FirstOrDefault(x => string.Equals(x.Name, a.Name, StringComparison.OrdinalIgnoreCase));
                    if (p == null) throw new SqlError(8145, a.Name + " is not a parameter for procedure sp_executesql.");
                }
                f.Vars[p.Name].Value = Values.Coerce(a.Value, p.Type, true);
            }
            var statements = Parser.ParseBatch(sql);
            RunBatch(statements, f);
            for (int i = 2; i < args.Count; i++)
            {
                if (!args[i].Output) continue;
                var p = args[i].Name.StartsWith("#") ? defs[int.Parse(args[i].Name.Substring(1)) - 2] : defs.First(x => string.Equals(x.Name, args[i].Name, StringComparison.OrdinalIgnoreCase));
                outputs[args[i].Name] = f.Vars[p.Name].Value;
            }
            return 0;
        }

        private string ArgText(List<ArgValue> args, string name, int position)
        {
            var a = args.FirstOrDefault(x => x.Name != null && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (a == null && position < args.Count && args[position].Name == null) a = args[position];
            return a == null ? null : Values.ToText(a.Value);
        }

        private int HelpSrvRoleMember(List<ArgValue> args)
        {
            string role = ArgText(args, "@srvrolename", 0);
            if (role != null && !FixedServerRoles.Contains(role))
                throw new SqlError(15412, "'" + role + "' is not a known fixed role.", 11);
            var cols = new List<ColumnInfo>
            {
                new ColumnInfo { Name = "ServerRole", Kind = SqlKind.NVarChar, Length = 128 },
                new ColumnInfo { Name = "MemberName", Kind = SqlKind.NVarChar, Length = 128 },
                new ColumnInfo { Name = "MemberSID", Kind = SqlKind.VarBinary, Length = 85 }
            };
            sink.BeginResultSet(cols);
            var rows = engine.RoleMembers(role);
            // MemberSID is filled with the UTF-16 bytes of the member name, not with a security
            // identifier as SQL Server returns.
            foreach (var r in rows) sink.Row(new object[] { r[0], r[1], Encoding.Unicode.GetBytes(r[1]) });
            st.RowCount = rows.Count;
            Done(rows.Count);
            return 0;
        }

        /// <summary>sp_spaceused: the size of the current database's file.</summary>
        private int SpaceUsed()
        {
            // Sizes come from the database file, its -wal file and SQLite's free-page count;
            // index_size is always 0 KB and any object-name argument is ignored, whereas SQL
            // Server's sp_spaceused counts allocated pages by kind and, given a table, reports
            // that table's sizes.
            long bytes = System.IO.File.Exists(st.Db.File) ? new System.IO.FileInfo(st.Db.File).Length : 0;
            if (System.IO.File.Exists(st.Db.File + "-wal")) bytes += new System.IO.FileInfo(st.Db.File + "-wal").Length;
            long pageSize = Convert.ToInt64(Engine.Query(st.Conn, "PRAGMA page_size")[0][0], CultureInfo.InvariantCulture);
            long free = Convert.ToInt64(Engine.Query(st.Conn, "PRAGMA freelist_count")[0][0], CultureInfo.InvariantCulture) * pageSize;
            Func<long, string> mb = b => (b / 1048576.0).ToString("0.00", CultureInfo.InvariantCulture) + " MB";
            Func<long, string> kb = b => (b / 1024).ToString(CultureInfo.InvariantCulture) + " KB";
            sink.BeginResultSet(new List<ColumnInfo>
            {
                new ColumnInfo { Name = "database_name", Kind = SqlKind.NVarChar, Length = 128 },
                new ColumnInfo { Name = "database_size", Kind = SqlKind.VarChar, Length = 18 },
                new ColumnInfo { Name = "unallocated space", Kind = SqlKind.VarChar, Length = 18 }
            });
            sink.Row(new object[] { st.Db.Name, mb(bytes), mb(free) });
            Done(1);
            sink.BeginResultSet(new List<ColumnInfo>
            {
                new ColumnInfo { Name = "reserved", Kind = SqlKind.VarChar, Length = 18 },
                new ColumnInfo { Name = "data", Kind = SqlKind.VarChar, Length = 18 },
                new ColumnInfo { Name = "index_size", Kind = SqlKind.VarChar, Length = 18 },
                new ColumnInfo { Name = "unused", Kind = SqlKind.VarChar, Length = 18 }
            });
            sink.Row(new object[] { kb(bytes), kb(bytes - free), "0 KB", kb(free) });
            Done(1);
            return 0;
        }

        private int HelpServer(List<ArgValue> args)
        {
            string server = ArgText(args, "@server", 0);
            string self = Environment.MachineName;
            if (server != null && !string.Equals(server, self, StringComparison.OrdinalIgnoreCase) && !string.Equals(server, "127.0.0.1", StringComparison.OrdinalIgnoreCase) && !string.Equals(server, "localhost", StringComparison.OrdinalIgnoreCase))
                throw new SqlError(15205, "There are no remote servers defined.", 16);
            var cols = new List<ColumnInfo>
            {
                new ColumnInfo { Name = "name", Kind = SqlKind.NVarChar, Length = 128 },
                new ColumnInfo { Name = "network_name", Kind = SqlKind.NVarChar, Length = 128 },
                new ColumnInfo { Name = "status", Kind = SqlKind.VarChar, Length = 70 },
                new ColumnInfo { Name = "id", Kind = SqlKind.Char, Length = 4 },
                new ColumnInfo { Name = "collation_name", Kind = SqlKind.NVarChar, Length = 128 },
                new ColumnInfo { Name = "connect_timeout", Kind = SqlKind.Int },
                new ColumnInfo { Name = "query_timeout", Kind = SqlKind.Int }
            };
            sink.BeginResultSet(cols);
            sink.Row(new object[] { self, self, "rpc,rpc out,use remote collation", "0", null, 0, 0 });
            Done(1);
            return 0;
        }

        // ---------------- ITranslationContext ----------------

        public TypeInfo VarType(string name)
        {
            Variable v;
            return frame.Vars.TryGetValue(name, out v) ? v.Type : null;
        }

        public object VarValue(string name) { return Lookup(name, frame).Value; }

        public string SchemaOf(string database) { return engine.SchemaOf(session, database); }

        public string CurrentDatabase { get { return st.Db.Name; } }

        public string SystemView(string schema, string database, string name) { return engine.SystemView(session, schema, database, name); }

        public TypeInfo ColumnType(IList<KeyValuePair<string, string>> tables, string column)
        {
            foreach (var t in tables)
            {
                foreach (var c in Columns(t.Key, t.Value))
                {
                    if (!string.Equals(c.Key, column, StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(c.Value, "INTEGER", StringComparison.OrdinalIgnoreCase))
                    {
                        string type;
                        IdentityColumn(t.Key, t.Value, out type);
                        return TypeInfo.Parse(type ?? "int");
                    }
                    return TypeInfo.Parse(c.Value);
                }
            }
            return null;
        }

        public List<KeyValuePair<string, string>> TableColumns(string schema, string table)
        {
            var cols = Columns(schema, table);
            string idType;
            string idCol = IdentityColumn(schema, table, out idType);
            return cols.Select(c => idCol != null && string.Equals(c.Key, idCol, StringComparison.OrdinalIgnoreCase) ? new KeyValuePair<string, string>(c.Key, idType) : c).ToList();
        }

        private List<KeyValuePair<string, string>> Columns(string schema, string table)
        {
            string key = schema + "." + table;
            List<KeyValuePair<string, string>> cols;
            if (columnCache.TryGetValue(key, out cols)) return cols;
            cols = Engine.Query(st.Conn, "SELECT name, type FROM pragma_table_info(@t, @s)", "@t", table, "@s", schema)
                .Select(r => new KeyValuePair<string, string>((string)r[0], Convert.ToString(r[1]))).ToList();
            columnCache[key] = cols;
            return cols;
        }

        public bool TableExists(string schema, string table)
        {
            string master = schema == "temp" ? "temp.sqlite_master" : Translator.Quote(schema) + ".sqlite_master";
            return Engine.Query(st.Conn, "SELECT 1 FROM " + master + " WHERE type IN ('table','view') AND name = @n COLLATE NOCASE", "@n", table).Count > 0;
        }

        public string IdentityColumn(string schema, string table, out string type)
        {
            type = null;
            if (string.IsNullOrEmpty(table)) return null;
            try
            {
                var rows = Engine.Query(st.Conn, "SELECT col, type FROM " + Translator.Quote(schema) + ".__identity WHERE tbl = @t", "@t", table);
                if (rows.Count == 0) return null;
                type = (string)rows[0][1];
                return (string)rows[0][0];
            }
            catch (SqliteException) { return null; }
        }

        public object SystemVariable(string name)
        {
            switch (name)
            {
                case "@@ROWCOUNT": return st.RowCount;
                // Only @@ROWCOUNT and SCOPE_IDENTITY are known; any other name reaching here
                // raises error 137, while SQL Server supports many more @@ variables.
                case "SCOPE_IDENTITY": return frame.ScopeIdentity;
            }
            throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".", 15);
        }

        public bool TryServerFunction(string name, IList<object> args, out object value)
        {
            value = null;
            string a0 = args.Count > 0 ? Values.ToText(args[0]) : null;
            switch (name.ToUpperInvariant())
            {
                case "DB_ID":
                    {
                        var db = a0 == null ? st.Db : engine.FindDatabase(a0);
                        // DB_ID yields a short here, whereas SQL Server's DB_ID returns int.
                        value = db == null ? (object)null : (short)db.Id;
                        return true;
                    }
                case "OBJECT_ID":
                    {
                        if (a0 == null) return true;
                        var parts = SplitName(a0);
                        string obj = parts[parts.Count - 1];
                        string schema;
                        if (parts.Count >= 3 && parts[0] != "") schema = SchemaOf(parts[0]);
                        else if (obj.StartsWith("#") || (parts.Count >= 3 && parts[0].Equals("tempdb", StringComparison.OrdinalIgnoreCase))) schema = "temp";
                        else schema = "main";
                        string type = args.Count > 1 ? Values.ToText(args[1]).Trim().ToUpperInvariant() : null;
                        bool exists = false;
                        // OBJECT_ID looks only at the type codes U, V, P and FN; any other type
                        // code gives NULL here.
                        if (type == null || type == "U" || type == "V")
                            exists = TableExists(schema, obj);
                        if (!exists && schema != "temp" && (type == null || type == "P" || type == "FN"))
                            exists = Engine.Query(st.Conn, "SELECT 1 FROM " + Translator.Quote(schema) + ".__procedures WHERE name = @n AND (@t IS NULL OR type = @t)", "@n", obj, "@t", type).Count > 0;
                        value = exists ? (object)Engine.ObjectId(obj) : null;
                        return true;
                    }
                case "IS_MEMBER":
                    // every login here owns the databases it reaches
                    value = a0 != null && (a0.StartsWith("db_", StringComparison.OrdinalIgnoreCase) || a0.Equals("public", StringComparison.OrdinalIgnoreCase)) ? 1 : 0;
                    return true;
            }
            return false;
        }

        public bool TryUserFunction(string database, string name, IList<object> args, out object value)
        {
            value = null;
            string schema = SchemaOf(database);
            bool found;
            var def = FindRoutine(schema, name, out found);
            if (!found || !def.IsFunction) return false;
            var saved = frame;
            var f = new Frame { Procedure = name, Depth = saved.Depth + 1 };
            for (int i = 0; i < def.Params.Count; i++)
            {
                var p = def.Params[i];
                // A missing argument takes the parameter's default or NULL, and extra arguments
                // are ignored; SQL Server requires one argument per parameter of a scalar
                // function, with DEFAULT written out, and rejects too few or too many.
                object v = i < args.Count ? args[i] : (p.Default != null ? Eval(p.Default, f) : null);
                f.Vars[p.Name] = new Variable { Name = p.Name, Type = p.Type, Value = Values.Coerce(v, p.Type, true) };
            }
            try
            {
                foreach (var s in def.Body.Body) Run(s, f);
            }
            catch (ReturnSignal r) { value = Values.Coerce(r.Value, def.Returns, true); }
            finally { frame = saved; }
            return true;
        }
    }
}
