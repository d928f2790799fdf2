// Stand-in for SQL Server (stubs/SqlServer): the seam between the TDS protocol side (Tds*.cs) and the
// SQL engine side (Engine*.cs), which runs the T-SQL that the project sends on SQLite.
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
    /// <summary>SQL Server data types that the engine reports for columns, parameters and values.</summary>
    public enum SqlKind { Int, BigInt, SmallInt, TinyInt, Bit, Float, Real, Decimal, Money, NVarChar, VarChar, NChar, Char, NText, Text, VarBinary, Binary, Image, DateTime, Date, UniqueIdentifier, Xml }

    public sealed class ColumnInfo
    {
        public string Name;
        public SqlKind Kind;
        /// <summary>Declared length in characters or bytes; -1 for (max).</summary>
        public int Length = -1;
        public byte Precision = 38, Scale;
        public bool Nullable = true;
        /// <summary>Browse mode only (SET NO_BROWSETABLE ON, as SqlClient sends for CommandBehavior.KeyInfo): the base table and
        /// column the result column comes from, and whether it is part of that table's primary key or its identity column; null/false otherwise.</summary>
        public string BaseTable, BaseColumn;
        public bool IsKey, IsIdentity;
    }

    /// <summary>One parameter of an RPC call (a stored procedure or sp_executesql).</summary>
    public sealed class RpcParameter
    {
        /// <summary>"@name", or empty for a positional parameter.</summary>
        public string Name;
        public SqlKind Kind;
        public int Length = -1;
        public byte Precision = 38, Scale;
        public bool IsOutput;
        /// <summary>CLR value (int, long, short, byte, bool, double, float, decimal, string, byte[], DateTime, Guid) or null.</summary>
        public object Value;
    }

    /// <summary>What a batch or call answers, in order; the protocol side turns each into TDS tokens.</summary>
    public interface IResultSink
    {
        void BeginResultSet(IList<ColumnInfo> columns);
        void Row(object[] values);
        /// <summary>End of one statement; rowCount is null where the statement gives no count.</summary>
        void StatementDone(long? rowCount);
        void ReturnValue(RpcParameter outputParameter);
        void ReturnStatus(int status);
        void Info(int number, string message);
    }

    /// <summary>A SQL error that goes back to the client as an ERROR token (then the batch ends).</summary>
    public sealed class SqlError : Exception
    {
        public readonly int Number;
        public readonly byte Severity;
        public SqlError(int number, string message, byte severity = 16) : base(message) { Number = number; Severity = severity; }
    }

    /// <summary>One logged-in connection: its login name and current database.</summary>
    public sealed class Session
    {
        public string Login;
        public string Database;
        public bool InTransaction;
        /// <summary>Engine-owned state (open SQLite connection, @@IDENTITY, ...).</summary>
        public object State;
        /// <summary>Set by the protocol side: ends the client's connection, for a session that the engine killed.</summary>
        public Action Drop;
    }

    /// <summary>The engine contract; Engine.cs implements it over SQLite files in a data folder.</summary>
    public interface ISqlEngine
    {
        /// <summary>Opens a session; throws SqlError 4060 when the database does not exist.</summary>
        Session Open(string login, string database);
        void Close(Session session);
        /// <summary>Runs a SQL batch (one or more statements, no GO separators).</summary>
        void ExecuteBatch(Session session, string sql, IResultSink sink);
        /// <summary>Runs an RPC: a stored procedure by name, or sp_executesql / sp_prepexec style system procedures.</summary>
        void ExecuteRpc(Session session, string procedure, IList<RpcParameter> parameters, IResultSink sink);
        void BeginTransaction(Session session);
        void Commit(Session session);
        void Rollback(Session session);
    }
}
