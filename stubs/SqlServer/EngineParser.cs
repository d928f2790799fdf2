// Stand-in for SQL Server (stubs/SqlServer): the T-SQL lexer and the statement parser of the engine.
// It splits a batch or a procedure body into statements (control flow, DECLARE/SET, EXEC, DML/DDL)
// without needing semicolons, as SQL Server does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SqlServerStandIn
{
    internal enum TokKind { Word, Quoted, Str, Num, Var, Sys, Op, LParen, RParen, Comma, Dot, Semi, Hex }

    internal sealed class Tok
    {
        public TokKind Kind;
        /// <summary>Raw text as written.</summary>
        public string Text;
        /// <summary>Identifier without brackets, string content without quotes; otherwise the text.</summary>
        public string Value;
        public int Pos;
        public bool Unicode;
        /// <summary>Translator: SQLite text that replaces the token (resolved names, derived tables).</summary>
        public string Raw;
        /// <summary>Translator: the attached schema of a database-qualified name (null: the current database).</summary>
        public string Schema;
        /// <summary>Translator: the qualifier of alias.column.</summary>
        public string Prefix;
        /// <summary>Translator: dbo.fn(...) calls a user function of this database.</summary>
        public string UserFunctionDb;

        public Tok(TokKind kind, string text, string value, int pos) { Kind = kind; Text = text; Value = value; Pos = pos; }

        public bool Is(string word) { return Kind == TokKind.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase); }
        public bool IsOp(string op) { return Kind == TokKind.Op && Text == op; }
        public bool IsName { get { return Kind == TokKind.Word || Kind == TokKind.Quoted; } }
        public override string ToString() { return Text; }

        public static Tok Word(string w) { return new Tok(TokKind.Word, w, w, -1); }
        public static Tok Str(string s) { return new Tok(TokKind.Str, "'" + s.Replace("'", "''") + "'", s, -1); }
        public static Tok Num(string n) { return new Tok(TokKind.Num, n, n, -1); }
        public static Tok Op(string o) { return new Tok(TokKind.Op, o, o, -1); }
        public static Tok L() { return new Tok(TokKind.LParen, "(", "(", -1); }
        public static Tok R() { return new Tok(TokKind.RParen, ")", ")", -1); }
        public static Tok Comma() { return new Tok(TokKind.Comma, ",", ",", -1); }
        public static Tok Dot() { return new Tok(TokKind.Dot, ".", ".", -1); }
        public static Tok Quoted(string name) { return new Tok(TokKind.Quoted, "[" + name.Replace("]", "]]") + "]", name, -1); }
        public static Tok Var(string name) { return new Tok(TokKind.Var, name, name, -1); }
    }

    internal static class Lexer
    {
        public static List<Tok> Lex(string sql)
        {
            var list = new List<Tok>();
            int i = 0, n = sql.Length;
            while (i < n)
            {
                char c = sql[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < n && sql[i + 1] == '-')
                {
                    while (i < n && sql[i] != '\n') i++;
                    continue;
                }
                if (c == '/' && i + 1 < n && sql[i + 1] == '*')
                {
                    int depth = 0;
                    while (i < n)
                    {
                        if (sql[i] == '/' && i + 1 < n && sql[i + 1] == '*') { depth++; i += 2; }
                        else if (sql[i] == '*' && i + 1 < n && sql[i + 1] == '/') { depth--; i += 2; if (depth == 0) break; }
                        else i++;
                    }
                    continue;
                }
                int start = i;
                if ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\'')
                {
                    i++;
                    var t = ReadString(sql, ref i, start);
                    t.Unicode = true;
                    list.Add(t);
                    continue;
                }
                if (c == '\'') { list.Add(ReadString(sql, ref i, start)); continue; }
                // A double-quoted text is always lexed as a quoted identifier here. SQL Server
                // does this only while QUOTED_IDENTIFIER is ON; with it OFF, "abc" is a string
                // literal.
                if (c == '[' || c == '"')
                {
                    // [name] or "name"; a doubled closing character stands for itself.
                    char close = c == '[' ? ']' : '"';
                    var sb = new StringBuilder();
                    i++;
                    while (i < n)
                    {
                        if (sql[i] == close) { if (i + 1 < n && sql[i + 1] == close) { sb.Append(close); i += 2; continue; } i++; break; }
                        sb.Append(sql[i++]);
                    }
                    list.Add(new Tok(TokKind.Quoted, sql.Substring(start, i - start), sb.ToString(), start));
                    continue;
                }
                if (c == '0' && i + 1 < n && (sql[i + 1] == 'x' || sql[i + 1] == 'X'))
                {
                    i += 2;
                    while (i < n && Uri.IsHexDigit(sql[i])) i++;
                    string hex = sql.Substring(start + 2, i - start - 2);
                    list.Add(new Tok(TokKind.Hex, sql.Substring(start, i - start), hex, start));
                    continue;
                }
                if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
                {
                    while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    if (i < n && (sql[i] == 'e' || sql[i] == 'E') && i + 1 < n && (char.IsDigit(sql[i + 1]) || ((sql[i + 1] == '-' || sql[i + 1] == '+') && i + 2 < n && char.IsDigit(sql[i + 2]))))
                    {
                        i += 2;
                        while (i < n && char.IsDigit(sql[i])) i++;
                    }
                    string num = sql.Substring(start, i - start);
                    list.Add(new Tok(TokKind.Num, num, num, start));
                    continue;
                }
                if (c == '@')
                {
                    bool sys = i + 1 < n && sql[i + 1] == '@';
                    i += sys ? 2 : 1;
                    while (i < n && IsIdentChar(sql[i])) i++;
                    string name = sql.Substring(start, i - start);
                    list.Add(new Tok(sys ? TokKind.Sys : TokKind.Var, name, name, start));
                    continue;
                }
                if (IsIdentStart(c))
                {
                    i++;
                    while (i < n && IsIdentChar(sql[i])) i++;
                    string w = sql.Substring(start, i - start);
                    list.Add(new Tok(TokKind.Word, w, w, start));
                    continue;
                }
                switch (c)
                {
                    case '(': list.Add(new Tok(TokKind.LParen, "(", "(", start)); i++; continue;
                    case ')': list.Add(new Tok(TokKind.RParen, ")", ")", start)); i++; continue;
                    case ',': list.Add(new Tok(TokKind.Comma, ",", ",", start)); i++; continue;
                    case '.': list.Add(new Tok(TokKind.Dot, ".", ".", start)); i++; continue;
                    case ';': list.Add(new Tok(TokKind.Semi, ";", ";", start)); i++; continue;
                }
                string two = i + 1 < n ? sql.Substring(i, 2) : null;
                if (two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "!<" || two == "!>" || two == "+=" || two == "-=" || two == "*=" || two == "/=" || two == "||")
                {
                    list.Add(new Tok(TokKind.Op, two, two, start));
                    i += 2;
                    continue;
                }
                list.Add(new Tok(TokKind.Op, c.ToString(), c.ToString(), start));
                i++;
            }
            return list;
        }

        private static Tok ReadString(string sql, ref int i, int start)
        {
            var sb = new StringBuilder();
            i++; // opening quote
            while (i < sql.Length)
            {
                if (sql[i] == '\'')
                {
                    if (i + 1 < sql.Length && sql[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
                    i++;
                    return new Tok(TokKind.Str, sql.Substring(start, i - start), sb.ToString(), start);
                }
                sb.Append(sql[i++]);
            }
            throw new SqlError(105, "Unclosed quotation mark after the character string '" + sb + "'.", 15);
        }

        private static bool IsIdentStart(char c) { return char.IsLetter(c) || c == '_' || c == '#'; }
        private static bool IsIdentChar(char c) { return char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '$' || c == '@'; }
    }

    // ---- statements ----

    internal abstract class Stmt { }

    internal sealed class SqlStmt : Stmt { public List<Tok> Toks; }
    internal sealed class BlockStmt : Stmt { public List<Stmt> Body = new List<Stmt>(); }
    internal sealed class IfStmt : Stmt { public List<Tok> Cond; public Stmt Then, Else; }
    internal sealed class WhileStmt : Stmt { public List<Tok> Cond; public Stmt Body; }
    internal sealed class VarDecl { public string Name; public TypeInfo Type; public List<Tok> Init; public List<Tok> TableDef; }
    internal sealed class DeclareStmt : Stmt { public List<VarDecl> Vars = new List<VarDecl>(); }
    internal sealed class SetVarStmt : Stmt { public string Name; public string Op; public List<Tok> Expr; }
    internal sealed class SetOptionStmt : Stmt { public List<Tok> Toks; }
    internal sealed class ReturnStmt : Stmt { public List<Tok> Expr; }
    internal sealed class ExecArg { public string Name; public List<Tok> Expr; public bool Output; public bool Default; }
    internal sealed class ExecStmt : Stmt { public List<string> ProcName; public List<ExecArg> Args = new List<ExecArg>(); }
    internal sealed class TranStmt : Stmt { public string Kind; }
    internal sealed class UseStmt : Stmt { public string Database; }
    internal sealed class RoutineStmt : Stmt { public string Verb; public bool IsFunction; public List<string> Name; public string Text; }
    internal sealed class DropRoutineStmt : Stmt { public bool IsFunction; public bool IfExists; public List<List<string>> Names = new List<List<string>>(); }
    internal sealed class DatabaseStmt : Stmt { public string Verb; public string Name; public bool IfExists; public List<Tok> Rest; }

    /// <summary>A declared T-SQL type.</summary>
    internal sealed class TypeInfo
    {
        public string Name = "sql_variant";
        public SqlKind Kind = SqlKind.NVarChar;
        public int Length = -1;
        public byte Precision = 38, Scale;
        public bool IsText { get { return Kind == SqlKind.NVarChar || Kind == SqlKind.VarChar || Kind == SqlKind.NChar || Kind == SqlKind.Char || Kind == SqlKind.NText || Kind == SqlKind.Text || Kind == SqlKind.Xml; } }

        public static TypeInfo Parse(string decl)
        {
            if (string.IsNullOrEmpty(decl)) return null;
            string name = decl.Trim();
            string args = null;
            int p = name.IndexOf('(');
            if (p >= 0) { args = name.Substring(p + 1).TrimEnd(')', ' '); name = name.Substring(0, p).Trim(); }
            name = name.Trim('[', ']', '"').ToLowerInvariant();
            var t = new TypeInfo { Name = name };
            string[] a = args == null ? new string[0] : args.Split(',');
            int len = -1;
            if (a.Length > 0)
            {
                string s = a[0].Trim();
                if (!s.Equals("max", StringComparison.OrdinalIgnoreCase)) int.TryParse(s, out len);
                if (len == 0) len = -1;
            }
            switch (name)
            {
                case "int": case "integer": t.Kind = SqlKind.Int; break;
                case "bigint": t.Kind = SqlKind.BigInt; break;
                case "smallint": t.Kind = SqlKind.SmallInt; break;
                case "tinyint": t.Kind = SqlKind.TinyInt; break;
                case "bit": t.Kind = SqlKind.Bit; break;
                // A length argument does not change the kind here, so float(24) stays Float. SQL
                // Server stores float(1) to float(24) as real and float(25) to float(53) as float.
                case "float": case "double": t.Kind = SqlKind.Float; break;
                case "real": t.Kind = SqlKind.Real; break;
                case "decimal": case "numeric":
                    t.Kind = SqlKind.Decimal; t.Precision = (byte)(a.Length > 0 ? int.Parse(a[0].Trim(), CultureInfo.InvariantCulture) : 18);
                    t.Scale = (byte)(a.Length > 1 ? int.Parse(a[1].Trim(), CultureInfo.InvariantCulture) : 0);
                    break;
                // smallmoney gets precision 19 here, the same as money. SQL Server gives
                // smallmoney precision 10 and scale 4.
                case "money": case "smallmoney": t.Kind = SqlKind.Money; t.Precision = 19; t.Scale = 4; break;
                case "nvarchar": case "sysname": t.Kind = SqlKind.NVarChar; t.Length = name == "sysname" ? 128 : (args == null ? 1 : len); break;
                case "varchar": t.Kind = SqlKind.VarChar; t.Length = args == null ? 1 : len; break;
                case "nchar": t.Kind = SqlKind.NChar; t.Length = args == null ? 1 : len; break;
                case "char": t.Kind = SqlKind.Char; t.Length = args == null ? 1 : len; break;
                case "ntext": t.Kind = SqlKind.NText; break;
                case "text": t.Kind = SqlKind.Text; break;
                case "varbinary": t.Kind = SqlKind.VarBinary; t.Length = args == null ? 1 : len; break;
                case "binary": t.Kind = SqlKind.Binary; t.Length = args == null ? 1 : len; break;
                case "image": t.Kind = SqlKind.Image; break;
                case "timestamp": case "rowversion": t.Kind = SqlKind.Binary; t.Length = 8; break;
                // All four date-and-time names share one DateTime kind here and keep no fractional
                // precision or offset. In SQL Server, smalldatetime, datetime2 and datetimeoffset
                // are distinct types with their own ranges and precision.
                case "datetime": case "smalldatetime": case "datetime2": case "datetimeoffset": t.Kind = SqlKind.DateTime; break;
                case "date": t.Kind = SqlKind.Date; break;
                case "uniqueidentifier": t.Kind = SqlKind.UniqueIdentifier; break;
                case "xml": t.Kind = SqlKind.Xml; break;
                // Any unlisted name becomes nvarchar(max) here, including sql_variant, time and
                // misspelt names. SQL Server keeps sql_variant and time as their own types and
                // rejects a data type it cannot find.
                default: t.Kind = SqlKind.NVarChar; t.Length = -1; break;
            }
            return t;
        }

        /// <summary>The type as SQLite keeps it (declared text; (max) written as (-1)).</summary>
        public static string ToSqliteDecl(string name, string args)
        {
            if (args == null) return name;
            return name + "(" + args.Replace(" ", "").Replace("max", "-1").Replace("MAX", "-1").Replace("Max", "-1") + ")";
        }

        public static TypeInfo Of(SqlKind kind) { return new TypeInfo { Kind = kind, Name = kind.ToString().ToLowerInvariant() }; }
    }

    internal sealed class Parser
    {
        private readonly List<Tok> t;
        private readonly string text;
        private int p;

        private static readonly HashSet<string> StatementWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP", "DECLARE", "SET", "IF", "ELSE", "WHILE",
            "BEGIN", "END", "RETURN", "EXEC", "EXECUTE", "USE", "PRINT", "TRUNCATE", "COMMIT", "ROLLBACK", "RAISERROR",
            "BREAK", "CONTINUE", "MERGE", "GRANT", "DENY", "REVOKE", "THROW", "WAITFOR", "SAVE"
        };

        public Parser(string sql)
        {
            text = sql;
            t = Lexer.Lex(sql);
        }

        /// <summary>Words that start a statement other than a procedure call at the head of a batch.</summary>
        private static readonly HashSet<string> OtherLeadingWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "WITH", "DBCC", "KILL", "OPEN", "FETCH", "CLOSE", "DEALLOCATE", "CHECKPOINT", "BACKUP", "RESTORE", "GOTO", "BULK",
            "RECONFIGURE", "SHUTDOWN", "REVERT", "READTEXT", "WRITETEXT", "UPDATETEXT", "ENABLE", "DISABLE", "GO"
        };

        public static List<Stmt> ParseBatch(string sql)
        {
            var parser = new Parser(sql);
            var list = new List<Stmt>();
            // a batch that starts with a bare name calls that procedure, as if EXEC stood before it
            parser.SkipSemis();
            var first = parser.Peek();
            if (first != null && first.IsName && !StatementWords.Contains(first.Text) && !OtherLeadingWords.Contains(first.Text))
                list.Add(parser.Exec(true));
            while (true)
            {
                parser.SkipSemis();
                if (parser.p >= parser.t.Count) break;
                list.Add(parser.Statement());
            }
            return list;
        }

        /// <summary>Parses "CREATE PROCEDURE name params AS body" text into its parts.</summary>
        public static ProcDef ParseRoutine(string sql)
        {
            var parser = new Parser(sql);
            return parser.RoutineDef();
        }

        private Tok Peek(int k = 0) { return p + k < t.Count ? t[p + k] : null; }
        private bool PeekIs(string w, int k = 0) { var x = Peek(k); return x != null && x.Is(w); }
        private Tok Next() { return t[p++]; }
        private void SkipSemis() { while (p < t.Count && t[p].Kind == TokKind.Semi) p++; }

        private Exception Syntax()
        {
            var x = Peek();
            return new SqlError(102, "Incorrect syntax near '" + (x == null ? "end of batch" : x.Text) + "'.", 15);
        }

        private void Expect(string w)
        {
            if (!PeekIs(w)) throw Syntax();
            p++;
        }

        private Stmt Statement()
        {
            SkipSemis();
            var x = Peek();
            if (x == null) throw Syntax();
            if (x.Kind == TokKind.Word)
            {
                string w = x.Text.ToUpperInvariant();
                switch (w)
                {
                    case "BEGIN":
                        if (PeekIs("TRAN", 1) || PeekIs("TRANSACTION", 1) || PeekIs("DISTRIBUTED", 1))
                        {
                            p++; if (PeekIs("DISTRIBUTED")) p++; p++;
                            SkipTranName();
                            return new TranStmt { Kind = "BEGIN" };
                        }
                        {
                            p++;
                            var block = BlockUntil("END");
                            Expect("END");
                            return block;
                        }
                    case "IF":
                        {
                            p++;
                            var cond = ReadExpression(true);
                            var st = new IfStmt { Cond = cond, Then = Statement() };
                            SkipSemis();
                            if (PeekIs("ELSE")) { p++; st.Else = Statement(); }
                            return st;
                        }
                    case "WHILE":
                        {
                            p++;
                            var cond = ReadExpression(true);
                            return new WhileStmt { Cond = cond, Body = Statement() };
                        }
                    case "DECLARE": return Declare();
                    case "SET":
                        if (Peek(1) != null && Peek(1).Kind == TokKind.Var)
                        {
                            p++;
                            string name = Next().Text;
                            var op = Next();
                            if (op.Kind != TokKind.Op || !(op.Text == "=" || op.Text.Length == 2 && op.Text[1] == '=')) throw Syntax();
                            return new SetVarStmt { Name = name, Op = op.Text, Expr = ReadExpression(false) };
                        }
                        {
                            int s = p; p++;
                            ReadExpression(false);
                            return new SetOptionStmt { Toks = t.GetRange(s, p - s) };
                        }
                    case "RETURN":
                        {
                            p++;
                            var nx = Peek();
                            if (nx == null || nx.Kind == TokKind.Semi || (nx.Kind == TokKind.Word && StatementWords.Contains(nx.Text)))
                                return new ReturnStmt();
                            return new ReturnStmt { Expr = ReadExpression(false) };
                        }
                    case "EXEC":
                    case "EXECUTE":
                        return Exec();
                    case "USE":
                        p++;
                        return new UseStmt { Database = Next().Value };
                    case "COMMIT":
                    case "ROLLBACK":
                        p++;
                        if (PeekIs("TRAN") || PeekIs("TRANSACTION") || PeekIs("WORK")) p++;
                        SkipTranName();
                        return new TranStmt { Kind = w };
                    // No savepoint is kept: SAVE TRAN gives an empty statement, and the name after
                    // ROLLBACK TRAN is skipped over, so the ROLLBACK TranStmt carries no name. In
                    // SQL Server, ROLLBACK TRANSACTION with a savepoint name undoes only the work
                    // done since that savepoint.
                    case "SAVE":
                        p++; p++; SkipTranName();
                        return new SetOptionStmt { Toks = new List<Tok>() };
                    case "CREATE":
                    case "ALTER":
                        return CreateOrAlter();
                    case "DROP":
                        return Drop();
                }
            }
            int start = p;
            ReadStatementTokens();
            if (p == start) throw Syntax();
            return new SqlStmt { Toks = t.GetRange(start, p - start) };
        }

        private void SkipTranName()
        {
            var x = Peek();
            if (x != null && (x.Kind == TokKind.Var || (x.IsName && !StatementWords.Contains(x.Text) && x.Kind == TokKind.Word && !x.Is("WITH")) || x.Kind == TokKind.Quoted)) p++;
        }

        private BlockStmt BlockUntil(string endWord)
        {
            var block = new BlockStmt();
            while (true)
            {
                SkipSemis();
                var x = Peek();
                if (x == null) throw Syntax();
                if (x.Is(endWord)) return block;
                block.Body.Add(Statement());
            }
        }

        private List<List<Tok>> Arguments()
        {
            // at '('
            var args = new List<List<Tok>>();
            p++;
            int depth = 0;
            var cur = new List<Tok>();
            while (p < t.Count)
            {
                var x = Next();
                if (x.Kind == TokKind.LParen) depth++;
                else if (x.Kind == TokKind.RParen)
                {
                    if (depth == 0) { if (cur.Count > 0 || args.Count > 0) args.Add(cur); return args; }
                    depth--;
                }
                else if (x.Kind == TokKind.Comma && depth == 0) { args.Add(cur); cur = new List<Tok>(); continue; }
                cur.Add(x);
            }
            throw Syntax();
        }

        private Stmt Declare()
        {
            p++;
            var st = new DeclareStmt();
            while (true)
            {
                var nameTok = Next();
                if (nameTok.Kind != TokKind.Var) throw Syntax();
                var d = new VarDecl { Name = nameTok.Text };
                if (PeekIs("AS")) p++;
                if (PeekIs("TABLE"))
                {
                    p++;
                    int s = p;
                    SkipParens();
                    d.TableDef = t.GetRange(s, p - s);
                    d.Type = TypeInfo.Of(SqlKind.NVarChar);
                }
                else
                {
                    d.Type = ReadType();
                    if (Peek() != null && Peek().IsOp("="))
                    {
                        p++;
                        d.Init = ReadExpression(false, true);
                    }
                }
                st.Vars.Add(d);
                if (Peek() != null && Peek().Kind == TokKind.Comma) { p++; continue; }
                return st;
            }
        }

        private void SkipParens()
        {
            if (Peek() == null || Peek().Kind != TokKind.LParen) throw Syntax();
            int depth = 0;
            do
            {
                var x = Next();
                if (x.Kind == TokKind.LParen) depth++;
                else if (x.Kind == TokKind.RParen) depth--;
            } while (depth > 0 && p < t.Count);
        }

        internal TypeInfo ReadType()
        {
            var nameTok = Next();
            if (!nameTok.IsName) throw Syntax();
            string name = nameTok.Value;
            if (PeekIs("dbo") == false && Peek() != null && Peek().Kind == TokKind.Dot) { p++; name = Next().Value; }
            if (name.Equals("double", StringComparison.OrdinalIgnoreCase) && PeekIs("PRECISION")) p++;
            string args = null;
            if (Peek() != null && Peek().Kind == TokKind.LParen)
            {
                var sb = new StringBuilder();
                p++;
                while (Peek() != null && Peek().Kind != TokKind.RParen) sb.Append(Next().Text);
                p++;
                args = sb.ToString();
            }
            var ti = TypeInfo.Parse(args == null ? name : name + "(" + args + ")");
            if (PeekIs("VARYING")) p++;
            return ti;
        }

        private Stmt Exec(bool implied = false)
        {
            if (!implied) p++;
            var st = new ExecStmt();
            // Only a plain or dotted procedure name is taken here. EXEC @rc = proc, EXEC
            // @procNameVar and EXEC ('dynamic batch') all reach an empty name part and throw a
            // syntax error. SQL Server accepts all three forms: it stores the return code, calls
            // the procedure named by the variable, and runs the string as a batch.
            st.ProcName = ReadMultiPartName();
            // arguments
            var nx = Peek();
            if (nx == null || nx.Kind == TokKind.Semi || (nx.Kind == TokKind.Word && StatementWords.Contains(nx.Text))) return st;
            while (true)
            {
                var arg = new ExecArg();
                if (Peek() != null && Peek().Kind == TokKind.Var && Peek(1) != null && Peek(1).IsOp("="))
                {
                    arg.Name = Next().Text;
                    p++;
                }
                if (PeekIs("DEFAULT")) { p++; arg.Default = true; arg.Expr = new List<Tok>(); }
                else
                {
                    int s = p;
                    int depth = 0;
                    while (p < t.Count)
                    {
                        var x = Peek();
                        if (x.Kind == TokKind.LParen) depth++;
                        else if (x.Kind == TokKind.RParen) depth--;
                        else if (depth == 0 && (x.Kind == TokKind.Comma || x.Kind == TokKind.Semi)) break;
                        else if (depth == 0 && (x.Is("OUTPUT") || x.Is("OUT"))) break;
                        else if (depth == 0 && x.Kind == TokKind.Word && StatementWords.Contains(x.Text) && p > s) break;
                        else if (depth == 0 && p > s && IsAtom(t[p - 1]) && IsAtom(x)) break;
                        p++;
                    }
                    arg.Expr = t.GetRange(s, p - s);
                }
                if (PeekIs("OUTPUT") || PeekIs("OUT")) { p++; arg.Output = true; }
                st.Args.Add(arg);
                if (Peek() != null && Peek().Kind == TokKind.Comma) { p++; continue; }
                break;
            }
            if (PeekIs("WITH") && PeekIs("RECOMPILE", 1)) p += 2;
            return st;
        }

        private static bool IsAtom(Tok x)
        {
            return x.Kind == TokKind.Var || x.Kind == TokKind.Str || x.Kind == TokKind.Num || x.Kind == TokKind.Quoted || x.Kind == TokKind.Word || x.Kind == TokKind.Sys || x.Kind == TokKind.Hex;
        }

        private List<string> ReadMultiPartName()
        {
            var parts = new List<string>();
            while (true)
            {
                var x = Peek();
                if (x != null && x.IsName) { parts.Add(Next().Value); }
                else parts.Add("");
                if (Peek() != null && Peek().Kind == TokKind.Dot) { p++; continue; }
                break;
            }
            if (parts.Count == 0 || parts[parts.Count - 1] == "") throw Syntax();
            return parts;
        }

        private Stmt CreateOrAlter()
        {
            string verb = Next().Text.ToUpperInvariant();
            int createPos = t[p - 1].Pos;
            if (verb == "CREATE" && PeekIs("OR") && PeekIs("ALTER", 1)) { p += 2; verb = "CREATE OR ALTER"; }
            if (PeekIs("PROCEDURE") || PeekIs("PROC") || PeekIs("FUNCTION"))
            {
                bool isFunction = PeekIs("FUNCTION");
                p++;
                var name = ReadMultiPartName();
                string body = text.Substring(createPos);
                p = t.Count; // the rest of the batch is the routine
                return new RoutineStmt { Verb = verb, IsFunction = isFunction, Name = name, Text = body };
            }
            if (PeekIs("DATABASE"))
            {
                p++;
                var st = new DatabaseStmt { Verb = verb, Name = Next().Value };
                int s = p;
                ReadStatementTokens(true);
                st.Rest = t.GetRange(s, p - s);
                return st;
            }
            if (PeekIs("VIEW") || PeekIs("TRIGGER"))
            {
                int s = p - 1;
                p = t.Count;
                return new SqlStmt { Toks = t.GetRange(s, p - s) };
            }
            p--;
            if (verb == "CREATE OR ALTER") throw Syntax();
            int start = p;
            ReadStatementTokens();
            return new SqlStmt { Toks = t.GetRange(start, p - start) };
        }

        private Stmt Drop()
        {
            int start = p;
            p++;
            if (PeekIs("PROCEDURE") || PeekIs("PROC") || PeekIs("FUNCTION"))
            {
                var st = new DropRoutineStmt { IsFunction = PeekIs("FUNCTION") };
                p++;
                if (PeekIs("IF") && PeekIs("EXISTS", 1)) { p += 2; st.IfExists = true; }
                while (true)
                {
                    st.Names.Add(ReadMultiPartName());
                    if (Peek() != null && Peek().Kind == TokKind.Comma) { p++; continue; }
                    break;
                }
                return st;
            }
            if (PeekIs("DATABASE"))
            {
                p++;
                var st = new DatabaseStmt { Verb = "DROP" };
                if (PeekIs("IF") && PeekIs("EXISTS", 1)) { p += 2; st.IfExists = true; }
                st.Name = Next().Value;
                return st;
            }
            p = start;
            ReadStatementTokens();
            return new SqlStmt { Toks = t.GetRange(start, p - start) };
        }

        private ProcDef RoutineDef()
        {
            var def = new ProcDef();
            string verb = Next().Text;
            if (PeekIs("OR")) { p += 2; }
            def.IsFunction = PeekIs("FUNCTION");
            p++;
            def.Name = ReadMultiPartName();
            bool paren = Peek() != null && Peek().Kind == TokKind.LParen;
            if (paren) p++;
            while (Peek() != null && Peek().Kind == TokKind.Var)
            {
                var prm = new ProcParam { Name = Next().Text };
                if (PeekIs("AS")) p++;
                prm.Type = ReadType();
                if (PeekIs("READONLY")) p++;
                if (Peek() != null && Peek().IsOp("="))
                {
                    p++;
                    int s = p;
                    if (Peek() != null && Peek().IsOp("-")) p++;
                    p++;
                    prm.Default = t.GetRange(s, p - s);
                }
                if (PeekIs("OUTPUT") || PeekIs("OUT")) { p++; prm.Output = true; }
                if (PeekIs("READONLY")) p++;
                def.Params.Add(prm);
                if (Peek() != null && Peek().Kind == TokKind.Comma) { p++; continue; }
                break;
            }
            if (paren) { if (Peek() == null || Peek().Kind != TokKind.RParen) throw Syntax(); p++; }
            if (def.IsFunction)
            {
                Expect("RETURNS");
                // ReadType needs a name token, so a multi-statement table-valued function (RETURNS
                // @t TABLE (...)) throws a syntax error. A plain RETURNS TABLE is read as the type
                // named TABLE, which becomes nvarchar(max). SQL Server accepts both forms and
                // returns a table.
                def.Returns = ReadType();
            }
            // Routine options such as SCHEMABINDING or RECOMPILE are passed over and kept nowhere
            // in the ProcDef. SQL Server records and applies them.
            while (PeekIs("WITH"))
            {
                p++;
                while (Peek() != null && !PeekIs("AS")) p++;
            }
            Expect("AS");
            def.Body = new BlockStmt();
            while (true)
            {
                SkipSemis();
                if (p >= t.Count) break;
                def.Body.Body.Add(Statement());
            }
            return def;
        }

        /// <summary>Reads an expression (IF/WHILE condition, SET value): it ends where a new statement starts.</summary>
        private List<Tok> ReadExpression(bool condition, bool stopAtComma = false)
        {
            int s = p, depth = 0, caseDepth = 0;
            while (p < t.Count)
            {
                var x = t[p];
                if (x.Kind == TokKind.LParen) depth++;
                else if (x.Kind == TokKind.RParen) { if (depth == 0) break; depth--; }
                else if (depth == 0)
                {
                    if (x.Kind == TokKind.Semi) break;
                    if (stopAtComma && x.Kind == TokKind.Comma) break;
                    if (x.Is("CASE")) caseDepth++;
                    else if (x.Is("END") && caseDepth > 0) { caseDepth--; p++; continue; }
                    else if (caseDepth == 0 && x.Kind == TokKind.Word && StatementWords.Contains(x.Text) && p > s) break;
                    else if (caseDepth > 0 && x.Is("ELSE")) { p++; continue; }
                }
                p++;
            }
            if (p == s) throw Syntax();
            return t.GetRange(s, p - s);
        }

        /// <summary>Advances over one DML/DDL statement: it ends at the next statement word at depth 0.</summary>
        private void ReadStatementTokens(bool databaseStmt = false)
        {
            int s = p, depth = 0, caseDepth = 0;
            string first = p < t.Count ? t[p].Text.ToUpperInvariant() : "";
            bool seenSelectOrValues = false, seenSet = false;
            while (p < t.Count)
            {
                var x = t[p];
                if (x.Kind == TokKind.LParen) depth++;
                else if (x.Kind == TokKind.RParen) { if (depth == 0) break; depth--; }
                else if (depth == 0)
                {
                    if (x.Kind == TokKind.Semi) break;
                    if (x.Is("CASE")) caseDepth++;
                    else if (x.Is("END") && caseDepth > 0) { caseDepth--; }
                    else if (caseDepth == 0 && (p > s || databaseStmt) && x.Kind == TokKind.Word && StatementWords.Contains(x.Text))
                    {
                        var prev = t[p - 1];
                        string w = x.Text.ToUpperInvariant();
                        bool cont = false;
                        if (databaseStmt) cont = w == "SET" || (w == "ROLLBACK" && prev.Is("WITH"));
                        else if (w == "SELECT")
                            cont = prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT") || (first == "INSERT" && !seenSelectOrValues) || (first == "CREATE" && prev.Is("AS"));
                        else if (w == "SET")
                            cont = (first == "UPDATE" && !seenSet) || first == "ALTER";
                        else if (w == "DELETE" || w == "UPDATE")
                            cont = prev.Is("ON") || prev.Is("THEN");
                        else if (w == "INSERT")
                            cont = prev.Is("THEN");
                        else if (w == "EXEC" || w == "EXECUTE")
                            cont = first == "INSERT" && !seenSelectOrValues;
                        else if (w == "DROP" || w == "ALTER")
                            cont = first == "ALTER";
                        else if (w == "ELSE" || w == "END")
                            cont = false;
                        if (!cont) break;
                        if (w == "SELECT" || w == "EXEC" || w == "EXECUTE") seenSelectOrValues = true;
                        if (w == "SET") seenSet = true;
                    }
                    else if (x.Is("VALUES")) seenSelectOrValues = true;
                    else if (x.Is("SET")) seenSet = true;
                }
                p++;
            }
        }
    }

    internal sealed class ProcParam { public string Name; public TypeInfo Type; public List<Tok> Default; public bool Output; }

    internal sealed class ProcDef
    {
        public bool IsFunction;
        public List<string> Name;
        public List<ProcParam> Params = new List<ProcParam>();
        public TypeInfo Returns;
        public BlockStmt Body;
    }
}
