// Stand-in for SQL Server (stubs/SqlServer): the SQL engine. Each database is a SQLite file in the data
// folder (Mono.Data.Sqlite over libsqlite3); master keeps the catalog of databases and the server-role
// members. T-SQL is parsed (EngineParser.cs), rewritten (EngineTranslator.cs)
// and stepped through (EngineProcedures.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    internal sealed class DbInfo
    {
        public int Id;
        public string Name;
        public string File;
        public string Created;
    }

    internal sealed class SessionState
    {
        public SqliteConnection Conn;
        public DbInfo Db;
        public readonly Dictionary<string, string> Attached = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public int RowCount;
        public bool NoCount;
        public int TranCount;
        public bool Killed;
        public bool FmtOnly;
        public bool BrowseMode;
        public int Spid;
    }

    public sealed partial class Engine : ISqlEngine
    {
        public const string ProductVersion = "13.0.5026.0";
        private readonly string dataDirectory;
        private readonly object sync = new object();
        private readonly List<Session> sessions = new List<Session>();
        private int nextSpid = 51;

        static Engine()
        {
            EngineFunctions.Register();
        }

        public Engine(string dataDirectory) : this(dataDirectory, null) { }

        /// <param name="administrators">Logins that the server was started for (--admin): members of sysadmin and dbcreator.</param>
        public Engine(string dataDirectory, IEnumerable<string> administrators)
        {
            Directory.CreateDirectory(dataDirectory);
            this.dataDirectory = Path.GetFullPath(dataDirectory);
            using (var m = OpenFile(MasterFile))
            {
                Exec(m, "PRAGMA journal_mode = WAL");
                Exec(m, "CREATE TABLE IF NOT EXISTS __databases (database_id INTEGER PRIMARY KEY, name TEXT COLLATE NOCASE NOT NULL UNIQUE, file TEXT NOT NULL, create_date TEXT NOT NULL)");
                Exec(m, "CREATE TABLE IF NOT EXISTS __srvrolemembers (role TEXT COLLATE NOCASE NOT NULL, member TEXT COLLATE NOCASE NOT NULL, PRIMARY KEY (role, member))");
                Exec(m, "INSERT OR IGNORE INTO __databases (database_id, name, file, create_date) VALUES (1, 'master', @f, @d)", "@f", MasterFile, "@d", Now());
                EnsureMeta(m, "main");
            }
            if (administrators != null)
                foreach (var a in administrators) AddAdministrator(a);
        }

        /// <summary>Makes a login a member of sysadmin and dbcreator (the server's --admin logins).</summary>
        public void AddAdministrator(string login)
        {
            using (var m = OpenFile(MasterFile))
            {
                Exec(m, "INSERT OR IGNORE INTO __srvrolemembers (role, member) VALUES ('sysadmin', @n)", "@n", login);
                Exec(m, "INSERT OR IGNORE INTO __srvrolemembers (role, member) VALUES ('dbcreator', @n)", "@n", login);
            }
        }

        private string MasterFile { get { return Path.Combine(dataDirectory, "master.sqlite"); } }

        internal string DataDirectory { get { return dataDirectory; } }

        private static string Now() { return Values.FormatDate(DateTime.Now); }

        internal static SqliteConnection OpenFile(string file)
        {
            // Journal Mode: Mono.Data.Sqlite sets it on each open (DELETE unless named), so WAL is named here; in WAL a
            // session's read never holds off another session's write
            var c = new SqliteConnection("Data Source=" + file + ";Pooling=False;Journal Mode=Wal");
            c.Open();
            Exec(c, "PRAGMA busy_timeout = 30000");
            Exec(c, "PRAGMA foreign_keys = ON");
            Exec(c, "PRAGMA synchronous = NORMAL");
            return c;
        }

        internal static void EnsureMeta(SqliteConnection c, string schema)
        {
            string s = Translator.Quote(schema) + ".";
            Exec(c, "CREATE TABLE IF NOT EXISTS " + s + "__procedures (name TEXT COLLATE NOCASE PRIMARY KEY, type TEXT NOT NULL, definition TEXT NOT NULL, create_date TEXT NOT NULL, modify_date TEXT NOT NULL)");
            Exec(c, "CREATE TABLE IF NOT EXISTS " + s + "__identity (tbl TEXT COLLATE NOCASE PRIMARY KEY, col TEXT NOT NULL, type TEXT NOT NULL)");
        }

        internal static int Exec(SqliteConnection c, string sql, params object[] args)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = sql;
                for (int i = 0; i + 1 < args.Length; i += 2) cmd.Parameters.Add(new SqliteParameter((string)args[i], Values.ToSqlite(args[i + 1])));
                return cmd.ExecuteNonQuery();
            }
        }

        internal static List<object[]> Query(SqliteConnection c, string sql, params object[] args)
        {
            var rows = new List<object[]>();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = sql;
                for (int i = 0; i + 1 < args.Length; i += 2) cmd.Parameters.Add(new SqliteParameter((string)args[i], Values.ToSqlite(args[i + 1])));
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        var row = new object[r.FieldCount];
                        for (int i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        // ---------------- catalog ----------------

        internal DbInfo FindDatabase(string name)
        {
            if (name == null) return null;
            using (var m = OpenFile(MasterFile))
            {
                var rows = Query(m, "SELECT database_id, name, file, create_date FROM __databases WHERE name = @n", "@n", name);
                return rows.Count == 0 ? null : ToDb(rows[0]);
            }
        }

        private static DbInfo ToDb(object[] r)
        {
            return new DbInfo { Id = Convert.ToInt32(r[0]), Name = (string)r[1], File = (string)r[2], Created = Convert.ToString(r[3], CultureInfo.InvariantCulture) };
        }

        internal List<string[]> RoleMembers(string role)
        {
            using (var m = OpenFile(MasterFile))
                return Query(m, "SELECT role, member FROM __srvrolemembers WHERE (@r IS NULL OR role = @r) ORDER BY role, member", "@r", role)
                    .Select(r => new[] { (string)r[0], (string)r[1] }).ToList();
        }

        internal bool IsRoleMember(string login, string role)
        {
            var members = RoleMembers(null);
            return members.Any(m => string.Equals(m[1], login, StringComparison.OrdinalIgnoreCase) && (string.Equals(m[0], role, StringComparison.OrdinalIgnoreCase) || string.Equals(m[0], "sysadmin", StringComparison.OrdinalIgnoreCase)));
        }

        internal void CreateDatabase(Session session, string name)
        {
            lock (sync)
            {
                // In this stub any login may create a database while no server-role members are
                // recorded at all, for example when no --admin logins were given; SQL Server
                // always requires CREATE DATABASE permission.
                if (RoleMembers(null).Count > 0 && !IsRoleMember(session.Login, "dbcreator"))
                    throw new SqlError(262, "CREATE DATABASE permission denied in database 'master'.", 14);
                if (FindDatabase(name) != null)
                    throw new SqlError(1801, "Database '" + name + "' already exists. Choose a different database name.");
                var safe = new StringBuilder();
                foreach (char ch in name) safe.Append(char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' ? ch : '_');
                string file = Path.Combine(dataDirectory, safe + ".sqlite");
                for (int n = 2; File.Exists(file); n++) file = Path.Combine(dataDirectory, safe + "_" + n + ".sqlite");
                using (var c = OpenFile(file))
                {
                    Exec(c, "PRAGMA journal_mode = WAL");
                    EnsureMeta(c, "main");
                }
                using (var m = OpenFile(MasterFile))
                {
                    var max = Query(m, "SELECT MAX(database_id) FROM __databases")[0][0];
                    int id = Math.Max(4, Convert.ToInt32(max ?? 4)) + 1;
                    Exec(m, "INSERT INTO __databases (database_id, name, file, create_date) VALUES (@i, @n, @f, @d)", "@i", id, "@n", name, "@f", file, "@d", Now());
                }
            }
        }

        internal void DropDatabase(Session session, string name, bool ifExists)
        {
            lock (sync)
            {
                var db = FindDatabase(name);
                if (db == null)
                {
                    if (ifExists) return;
                    throw new SqlError(3701, "Cannot drop the database '" + name + "', because it does not exist or you do not have permission.", 11);
                }
                if (db.Id == 1) throw new SqlError(3708, "Cannot drop the database 'master' because it is a system database.");
                foreach (var s in sessions)
                {
                    var st = (SessionState)s.State;
                    if (st.Killed) continue;
                    if (st.Db.Id == db.Id)
                        throw new SqlError(3702, "Cannot drop database \"" + db.Name + "\" because it is currently in use.");
                }
                foreach (var s in sessions) Detach((SessionState)s.State, db.Name);
                SqliteConnection.ClearAllPools();
                using (var m = OpenFile(MasterFile))
                    Exec(m, "DELETE FROM __databases WHERE database_id = @i", "@i", db.Id);
                foreach (var suffix in new[] { "", "-wal", "-shm", "-journal" })
                    if (File.Exists(db.File + suffix)) File.Delete(db.File + suffix);
            }
        }

        /// <summary>ALTER DATABASE ... SET SINGLE_USER WITH ROLLBACK IMMEDIATE: the other sessions in it are ended.</summary>
        internal void KillOthers(Session session, string name)
        {
            lock (sync)
            {
                var db = FindDatabase(name);
                if (db == null) throw new SqlError(5011, "User does not have permission to alter database '" + name + "', the database does not exist, or the database is not in a state that allows access checks.", 14);
                // Only the sessions open now are ended: nothing marks the database as single-user,
                // so new sessions can still open it afterwards, where SQL Server refuses them
                // while SINGLE_USER holds.
                foreach (var s in sessions)
                {
                    if (s == session) continue;
                    var st = (SessionState)s.State;
                    if (st.Db.Id != db.Id) { Detach(st, db.Name); continue; }
                    st.Killed = true;
                    try { st.Conn.Close(); } catch (Exception) { }
                    if (s.Drop != null) s.Drop(); // SQL Server closes a killed session's connection
                }
            }
        }

        private static void Detach(SessionState st, string dbName)
        {
            string alias;
            if (st.Conn == null || !st.Attached.TryGetValue(dbName, out alias)) return;
            try { Exec(st.Conn, "DETACH DATABASE " + Translator.Quote(alias)); } catch (Exception) { }
            st.Attached.Remove(dbName);
        }

        // ---------------- sessions ----------------

        public Session Open(string login, string database)
        {
            if (string.IsNullOrEmpty(database)) database = "master";
            var db = FindDatabase(database);
            if (db == null)
                throw new SqlError(4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.", 11);
            var st = new SessionState { Db = db, Conn = OpenFile(db.File) };
            var session = new Session { Login = login ?? "", Database = db.Name, State = st };
            lock (sync)
            {
                st.Spid = nextSpid++;
                sessions.Add(session);
            }
            return session;
        }

        public void Close(Session session)
        {
            lock (sync) sessions.Remove(session);
            var st = (SessionState)session.State;
            if (st != null && st.Conn != null)
            {
                try { st.Conn.Close(); } catch (Exception) { }
                st.Conn = null;
            }
        }

        internal void Use(Session session, string name)
        {
            var st = (SessionState)session.State;
            var db = FindDatabase(name);
            if (db == null) throw new SqlError(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
            if (db.Id == st.Db.Id) return;
            // This stub raises an error for USE of another database while a transaction is open;
            // SQL Server allows it.
            if (st.TranCount > 0) throw new SqlError(3902, "USE of another database inside a transaction is not supported by this server.");
            lock (sync)
            {
                st.Conn.Close();
                st.Attached.Clear();
                st.Conn = OpenFile(db.File);
                st.Db = db;
                session.Database = db.Name;
            }
        }

        /// <summary>The SQLite schema of a database for this session: main, or an attached alias.</summary>
        internal string SchemaOf(Session session, string name)
        {
            var st = (SessionState)session.State;
            if (string.IsNullOrEmpty(name) || string.Equals(name, st.Db.Name, StringComparison.OrdinalIgnoreCase)) return "main";
            // In this stub tempdb is the connection's own SQLite temp schema, so objects in it are
            // seen only by this session, unlike SQL Server's tempdb, which all sessions share.
            if (name.Equals("tempdb", StringComparison.OrdinalIgnoreCase)) return "temp";
            string alias;
            if (st.Attached.TryGetValue(name, out alias)) return alias;
            var db = FindDatabase(name);
            if (db == null) throw new SqlError(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
            // This stub cannot reach a database for the first time inside a transaction, since it
            // must ATTACH it; SQL Server allows cross-database access in a transaction.
            if (st.TranCount > 0) throw new SqlError(3902, "A database cannot be opened for the first time inside a transaction here: '" + name + "'.");
            alias = "db_" + db.Id;
            Exec(st.Conn, "ATTACH DATABASE @f AS " + Translator.Quote(alias), "@f", db.File);
            st.Attached[db.Name] = alias;
            return alias;
        }

        // ---------------- transactions ----------------

        public void BeginTransaction(Session session)
        {
            var st = (SessionState)session.State;
            // IMMEDIATE: the write lock is taken at the start, so two sessions cannot deadlock upgrading it
            if (st.TranCount == 0) Exec(st.Conn, "BEGIN IMMEDIATE");
            st.TranCount++;
            session.InTransaction = true;
        }

        public void Commit(Session session)
        {
            var st = (SessionState)session.State;
            if (st.TranCount == 0) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            st.TranCount--;
            if (st.TranCount == 0) { Exec(st.Conn, "COMMIT"); session.InTransaction = false; }
        }

        public void Rollback(Session session)
        {
            var st = (SessionState)session.State;
            if (st.TranCount == 0) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            st.TranCount = 0;
            session.InTransaction = false;
            try { Exec(st.Conn, "ROLLBACK"); }
            catch (SqliteException) { } // SQLite already ended it
        }

        // ---------------- batches and calls ----------------

        public void ExecuteBatch(Session session, string sql, IResultSink sink)
        {
            var runner = Start(session, sink);
            var statements = Parser.ParseBatch(sql);
            runner.RunBatch(statements, new Frame());
        }

        public void ExecuteRpc(Session session, string procedure, IList<RpcParameter> parameters, IResultSink sink)
        {
            var runner = Start(session, sink);
            runner.Rpc(procedure, parameters);
        }

        private Runner Start(Session session, IResultSink sink)
        {
            var st = (SessionState)session.State;
            if (st.Killed || st.Conn == null)
                throw new SqlError(596, "Cannot continue the execution because the session is in the kill state.", 21);
            return new Runner(this, session, sink);
        }

        // ---------------- system views and server functions ----------------

        private static string ValuesTable(string[] columns, IEnumerable<object[]> rows)
        {
            var sb = new StringBuilder();
            bool any = false;
            foreach (var r in rows)
            {
                sb.Append(any ? " UNION ALL SELECT " : "SELECT ");
                for (int i = 0; i < columns.Length; i++)
                {
                    if (i > 0) sb.Append(", ");
                    sb.Append(Translator.Literal(r[i])).Append(" AS ").Append(Translator.Quote(columns[i]));
                }
                any = true;
            }
            if (!any)
            {
                sb.Append("SELECT ");
                for (int i = 0; i < columns.Length; i++) { if (i > 0) sb.Append(", "); sb.Append("NULL AS ").Append(Translator.Quote(columns[i])); }
                sb.Append(" WHERE 0");
            }
            return sb.ToString();
        }

        internal string SystemView(Session session, string schema, string database, string name)
        {
            string s = Translator.Quote(schema);
            string n = name.ToLowerInvariant();
            string userObjects = "m.type IN ('table','view') AND m.name NOT LIKE 'sqlite!_%' ESCAPE '!' AND m.name NOT LIKE '!_!_%' ESCAPE '!'";
            switch (n)
            {
                case "sysobjects":
                    // This stub gives tables and views a null crdate, every row uid 1 and
                    // parent_obj 0; SQL Server reports each object's real creation date, owner and
                    // parent.
                    return "SELECT m.name || '' AS name, TSQL_OBJID(m.name) AS id, CASE m.type WHEN 'table' THEN 'U' ELSE 'V' END AS type, " +
                           "CASE m.type WHEN 'table' THEN 'U' ELSE 'V' END AS xtype, 1 AS uid, 0 AS parent_obj, NULL AS crdate " +
                           "FROM " + s + ".sqlite_master m WHERE " + userObjects +
                           " UNION ALL SELECT p.name || '', TSQL_OBJID(p.name), p.type || '', p.type || '', 1, 0, p.create_date FROM " + s + ".__procedures p";
                case "sys.database_files":
                    {
                        var db = FindDatabase(database);
                        long size = File.Exists(db.File) ? new FileInfo(db.File).Length / 8192 : 0;
                        return ValuesTable(new[] { "file_id", "type", "type_desc", "name", "physical_name", "state", "state_desc", "size", "max_size", "growth" },
                            new[] { new object[] { 1, 0, "ROWS", db.Name, db.File, 0, "ONLINE", size, -1, 128 } });
                    }
            }
            return null;
        }

        internal static int ObjectId(string name)
        {
            unchecked
            {
                // In this stub an object id is a hash of the lowercased name, so a name gives the
                // same id in every database and after it is dropped and made again, where SQL
                // Server assigns ids. For "a": 23 * 31 + 97 = 810, and 810 | 0x10000 = 66346.
                int h = 23;
                foreach (char c in name.ToLowerInvariant()) h = h * 31 + c;
                return (h & 0x3fffffff) | 0x10000;
            }
        }
    }
}
