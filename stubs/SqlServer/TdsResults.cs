// Stand-in for SQL Server (stubs/SqlServer): turns what the engine answers into TDS tokens: COLMETADATA (with
// TABNAME/COLINFO in browse mode), ROW, DONE/DONEINPROC/DONEPROC with row counts, RETURNSTATUS, RETURNVALUE,
// INFO, ERROR and ENVCHANGE.
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
    /// <summary>Thrown out of the engine's call when the client sends Attention (cancel) while rows go out.</summary>
    public sealed class TdsAttention : Exception { }

    public sealed class TdsResults : IResultSink
    {
        private const byte ColMetadata = 0x81, RowToken = 0xD1, Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF, ReturnStatusToken = 0x79,
            ReturnValueToken = 0xAC, InfoToken = 0xAB, ErrorToken = 0xAA, EnvChangeToken = 0xE3, TabName = 0xA4, ColInfo = 0xA5;
        public const int DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        private const int CommandSelect = 0xC1;

        private readonly TdsStream stream;
        private readonly bool inProcedure;
        private readonly IList<RpcParameter> requestParameters;
        private IList<ColumnInfo> columns;
        private long rowsSent;
        private bool hadResultSet;
        private bool donePending;
        private int pendingStatus;
        private int pendingCommand;
        private long pendingCount;
        private bool failed;

        /// <summary>Server and procedure names that ERROR and INFO tokens carry.</summary>
        public static string ServerName = Environment.MachineName;
        public string ProcedureName = "";

        /// <param name="inProcedure">true for an RPC: statements end with DONEINPROC and the call with DONEPROC.</param>
        public TdsResults(TdsStream stream, bool inProcedure, IList<RpcParameter> requestParameters)
        {
            this.stream = stream;
            this.inProcedure = inProcedure;
            this.requestParameters = requestParameters;
        }

        public bool Failed { get { return failed; } }

        /// <summary>True once the client's Attention arrived: the reply ends with the DONE that acknowledges it.</summary>
        public bool Cancelled;

        public void BeginResultSet(IList<ColumnInfo> columns)
        {
            if (this.columns != null) StatementDone(rowsSent);
            FlushPending();
            this.columns = columns;
            rowsSent = 0;
            hadResultSet = true;
            bool browseMode = false;
            foreach (var column in columns) browseMode |= column.BaseTable != null;
            stream.WriteByte(ColMetadata);
            stream.WriteUInt16(columns.Count);
            foreach (var column in columns)
            {
                stream.WriteInt32(0); // user type
                // nullable; updatable "unknown" (2), or in browse mode read/write (1) for a base column and read-only (0)
                // for an expression or an identity column, which also has the identity flag
                int updatable = !browseMode ? 0x0008 : column.BaseTable == null || column.IsIdentity ? 0 : 0x0008;
                stream.WriteUInt16((column.Nullable ? 0x0001 : 0) | updatable | (column.IsIdentity ? 0x0010 : 0));
                // a NOT NULL column of a fixed-length type goes as that type, as SqlClient then reads it
                byte fixedType = column.Nullable ? (byte)0 : TdsTypes.FixedType(column.Kind);
                if (fixedType != 0) stream.WriteByte(fixedType);
                else TdsTypes.WriteTypeInfo(stream, column.Kind, column.Length, column.Precision, column.Scale, true);
                stream.WriteBVarChar(column.Name);
            }
            WriteBrowseInfo(columns);
        }

        /// <summary>Browse mode (the engine names base tables): TABNAME lists them, COLINFO maps each column to one.</summary>
        private void WriteBrowseInfo(IList<ColumnInfo> columns)
        {
            var tables = new List<string>();
            foreach (var column in columns)
                if (column.BaseTable != null && !tables.Contains(column.BaseTable)) tables.Add(column.BaseTable);
            if (tables.Count == 0) return;

            int length = 0;
            foreach (var table in tables) length += 1 + 2 + table.Length * 2;
            stream.WriteByte(TabName);
            stream.WriteUInt16(length);
            foreach (var table in tables)
            {
                stream.WriteByte(1); // one name part
                stream.WriteUsVarChar(table);
            }

            length = 0;
            foreach (var column in columns) length += 3 + (DifferentName(column) ? 1 + column.BaseColumn.Length * 2 : 0);
            stream.WriteByte(ColInfo);
            stream.WriteUInt16(length);
            for (int i = 0; i < columns.Count; i++)
            {
                var column = columns[i];
                stream.WriteByte((byte)(i + 1));
                stream.WriteByte((byte)(column.BaseTable == null ? 0 : tables.IndexOf(column.BaseTable) + 1));
                stream.WriteByte((byte)((column.BaseTable == null ? 0x04 : 0) | (column.IsKey ? 0x08 : 0) | (DifferentName(column) ? 0x20 : 0)));
                if (DifferentName(column)) stream.WriteBVarChar(column.BaseColumn);
            }
        }

        private static bool DifferentName(ColumnInfo column)
        {
            return column.BaseTable != null && column.BaseColumn != null && column.BaseColumn != column.Name;
        }

        public void Row(object[] values)
        {
            if (columns == null) throw new InvalidOperationException("A row came before its result set's columns");
            if (Cancelled || stream.AttentionWaiting())
            {
                Cancelled = true;
                throw new TdsAttention();
            }
            stream.WriteByte(RowToken);
            for (int i = 0; i < columns.Count; i++)
            {
                var column = columns[i];
                TdsTypes.WriteValue(stream, column.Kind, column.Length, column.Precision, column.Scale, true, i < values.Length ? values[i] : null,
                    !column.Nullable && TdsTypes.FixedType(column.Kind) != 0);
            }
            rowsSent++;
        }

        public void StatementDone(long? rowCount)
        {
            FlushPending();
            donePending = true;
            pendingStatus = rowCount.HasValue ? DoneCount : 0;
            pendingCount = rowCount ?? 0;
            pendingCommand = hadResultSet ? CommandSelect : 0;
            columns = null;
            hadResultSet = false;
        }

        public void ReturnValue(RpcParameter outputParameter)
        {
            if (columns != null) StatementDone(rowsSent);
            FlushPending();
            string name = outputParameter.Name ?? "";
            if (name.Length > 0 && !name.StartsWith("@")) name = "@" + name;
            int ordinal = 0;
            for (int i = 0; i < requestParameters.Count; i++)
                if (string.Equals(requestParameters[i].Name, name, StringComparison.OrdinalIgnoreCase)) ordinal = i;
            stream.WriteByte(ReturnValueToken);
            stream.WriteUInt16(ordinal);
            stream.WriteBVarChar(name);
            stream.WriteByte(0x01); // output parameter
            stream.WriteInt32(0); // user type
            stream.WriteUInt16(0x0001); // nullable
            TdsTypes.WriteTypeInfo(stream, outputParameter.Kind, outputParameter.Length, outputParameter.Precision, outputParameter.Scale, false);
            TdsTypes.WriteValue(stream, outputParameter.Kind, outputParameter.Length, outputParameter.Precision, outputParameter.Scale, false, outputParameter.Value);
        }

        public void ReturnStatus(int status)
        {
            if (columns != null) StatementDone(rowsSent);
            FlushPending();
            stream.WriteByte(ReturnStatusToken);
            stream.WriteInt32(status);
        }

        public void Info(int number, string message)
        {
            FlushPending();
            WriteMessage(InfoToken, number, 0, message, ProcedureName);
        }

        /// <summary>An ERROR token; the request ends after it with the error flag on its last DONE.</summary>
        public void Error(SqlError error)
        {
            if (columns != null) StatementDone(rowsSent);
            FlushPending();
            WriteMessage(ErrorToken, error.Number, error.Severity, error.Message, ProcedureName);
            failed = true;
        }

        private void WriteMessage(byte token, int number, byte severity, string message, string procedure)
        {
            WriteMessage(stream, token, number, severity, message, procedure);
        }

        public static void WriteMessage(TdsStream stream, byte token, int number, byte severity, string message, string procedure)
        {
            message = message ?? "";
            if (message.Length > 0xFFFF) message = message.Substring(0, 0xFFFF);
            string server = ServerName.Length > 128 ? ServerName.Substring(0, 128) : ServerName;
            procedure = procedure ?? "";
            stream.WriteByte(token);
            stream.WriteUInt16(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + procedure.Length * 2 + 4);
            stream.WriteInt32(number);
            stream.WriteByte(1); // state
            stream.WriteByte(severity);
            stream.WriteUsVarChar(message);
            stream.WriteBVarChar(server);
            stream.WriteBVarChar(procedure);
            stream.WriteInt32(1); // line
        }

        public static void WriteError(TdsStream stream, int number, byte severity, string message)
        {
            WriteMessage(stream, ErrorToken, number, severity, message, "");
        }

        public static void WriteInfo(TdsStream stream, int number, string message)
        {
            WriteMessage(stream, InfoToken, number, 0, message, "");
        }

        /// <summary>ENVCHANGE with string values (database 1, language 2, packet size 4).</summary>
        public static void WriteEnvChange(TdsStream stream, byte type, string newValue, string oldValue)
        {
            stream.WriteByte(EnvChangeToken);
            stream.WriteUInt16(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2);
            stream.WriteByte(type);
            stream.WriteBVarChar(newValue);
            stream.WriteBVarChar(oldValue);
        }

        /// <summary>ENVCHANGE with binary values (collation 7, transaction begin 8 / commit 9 / rollback 10, reset 18).</summary>
        public static void WriteEnvChange(TdsStream stream, byte type, byte[] newValue, byte[] oldValue)
        {
            stream.WriteByte(EnvChangeToken);
            stream.WriteUInt16(1 + 1 + newValue.Length + 1 + oldValue.Length);
            stream.WriteByte(type);
            stream.WriteByte((byte)newValue.Length);
            stream.WriteBytes(newValue);
            stream.WriteByte((byte)oldValue.Length);
            stream.WriteBytes(oldValue);
        }

        public static void WriteDone(TdsStream stream, byte token, int status, int command, long count)
        {
            stream.WriteByte(token);
            stream.WriteUInt16(status);
            stream.WriteUInt16(command);
            stream.WriteInt64(count);
        }

        /// <summary>Writes the DONE of the statement before, now that more tokens follow.</summary>
        private void FlushPending()
        {
            if (!donePending) return;
            WriteDone(stream, inProcedure ? DoneInProc : Done, pendingStatus | DoneMore, pendingCommand, pendingCount);
            donePending = false;
        }

        /// <summary>
        /// Ends the batch or call: the last statement's DONE (or DONEPROC for a call) carries the final status.
        /// Tokens written by the caller just before this (ENVCHANGE) stay ahead of it.
        /// </summary>
        public void Finish(bool moreFollows)
        {
            if (columns != null) StatementDone(rowsSent);
            int status = (failed ? DoneError : 0) | (moreFollows ? DoneMore : 0);
            if (inProcedure)
            {
                FlushPending();
                WriteDone(stream, DoneProc, status, 0, 0);
            }
            else if (donePending)
            {
                WriteDone(stream, Done, pendingStatus | status, pendingCommand, pendingCount);
                donePending = false;
            }
            else WriteDone(stream, Done, status, 0, 0);
        }
    }
}
