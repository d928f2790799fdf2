// Stand-in for SQL Server (stubs/SqlServer): the TDS 7.4 server side. A TCP listener on 127.0.0.1 with a thread
// per connection: PRELOGIN (no encryption, MARS off), LOGIN7 (SQL login checked against its password, or
// integrated security through SspiAuthenticator), then SQL batches, RPC calls, transaction-manager requests
// and Attention, each handed on to the engine and its answer sent back as tokens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public sealed class TdsServer
    {
        private readonly ISqlEngine engine;
        private readonly TcpListener listener;
        private readonly IDictionary<string, string> sqlLogins;
        private int nextSpid = 51;

        /// <summary>The version that PRELOGIN and LOGINACK report (the engine's @@VERSION).</summary>
        public static Version ServerVersion = new Version(13, 0, 5026, 0);

        /// <param name="sqlLogins">The SQL logins and their passwords.</param>
        public TdsServer(ISqlEngine engine, IPAddress address, int port, IDictionary<string, string> sqlLogins)
        {
            this.engine = engine;
            this.sqlLogins = sqlLogins;
            listener = new TcpListener(address, port);
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "TDS listener" }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Accept()
        {
            while (true)
            {
                Socket socket;
                try { socket = listener.AcceptSocket(); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                socket.NoDelay = true;
                var connection = new TdsConnection(engine, socket, Interlocked.Increment(ref nextSpid), sqlLogins);
                new Thread(connection.Run) { IsBackground = true, Name = "TDS connection" }.Start();
            }
        }
    }

    /// <summary>One client connection, from PRELOGIN to close.</summary>
    public sealed class TdsConnection
    {
        private const byte EnvDatabase = 1, EnvLanguage = 2, EnvPacketSize = 4, EnvCollation = 7, EnvBeginTransaction = 8,
            EnvCommitTransaction = 9, EnvRollbackTransaction = 10, EnvResetAck = 18;
        private const byte LoginAck = 0xAD, SspiToken = 0xED, Done = 0xFD;

        private static readonly string[] ProcedureIds =
        {
            null, "sp_cursor", "sp_cursoropen", "sp_cursorprepare", "sp_cursorexecute", "sp_cursorprepexec", "sp_cursorunprepare",
            "sp_cursorfetch", "sp_cursoroption", "sp_cursorclose", "sp_executesql", "sp_prepare", "sp_execute", "sp_prepexec",
            "sp_prepexecrpc", "sp_unprepare"
        };

        private static long nextTransaction;

        private readonly ISqlEngine engine;
        private readonly IDictionary<string, string> sqlLogins;
        private readonly Socket socket;
        private readonly TdsStream stream;
        private Session session;
        private string login;
        private string loginDatabase;
        private byte[] transaction = new byte[8];

        public TdsConnection(ISqlEngine engine, Socket socket, int spid, IDictionary<string, string> sqlLogins)
        {
            this.engine = engine;
            this.sqlLogins = sqlLogins;
            this.socket = socket;
            stream = new TdsStream(socket) { Spid = spid };
        }

        public void Run()
        {
            try
            {
                TdsMessage message;
                while ((message = stream.ReadMessage()) != null)
                {
                    switch (message.Type)
                    {
                        case TdsPacketType.PreLogin:
                            AnswerPreLogin();
                            break;
                        case TdsPacketType.Login7:
                            if (!Login(message.Data)) return;
                            break;
                        case TdsPacketType.SqlBatch:
                        case TdsPacketType.Rpc:
                        case TdsPacketType.TransactionManager:
                            if (session == null) return;
                            if (message.ResetConnection) ResetConnection((message.Status & 0x08) != 0);
                            if (message.Type == TdsPacketType.SqlBatch) RunBatch(message.Data);
                            else if (message.Type == TdsPacketType.Rpc) RunRpc(message.Data);
                            else RunTransactionRequest(message.Data);
                            break;
                        case TdsPacketType.Attention:
                            // The reply was already sent whole: acknowledge the cancel.
                            TdsResults.WriteDone(stream, Done, TdsResults.DoneAttention, 0, 0);
                            stream.EndMessage();
                            break;
                        default:
                            Console.Error.WriteLine("TDS: unexpected packet type " + message.Type + "; closing the connection");
                            return;
                    }
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (Exception e)
            {
                Console.Error.WriteLine("TDS: " + e);
            }
            finally
            {
                if (session != null)
                {
                    try { engine.Close(session); }
                    catch (Exception e) { Console.Error.WriteLine("TDS: closing the session: " + e.Message); }
                }
                socket.Close();
            }
        }

        /// <summary>PRELOGIN answer: the server's version, encryption not supported, no instance name, MARS off.</summary>
        private void AnswerPreLogin()
        {
            var version = TdsServer.ServerVersion;
            // Whatever the client asks for, this stub always answers ENCRYPT_NOT_SUP and MARS off,
            // and leaves THREADID empty. A real SQL Server can offer TLS encryption and supports
            // MARS, so a client that requires encryption or MARS fails here but not against SQL
            // Server.
            var options = new[]
            {
                new byte[] { (byte)version.Major, (byte)version.Minor, (byte)(version.Build >> 8), (byte)version.Build, 0, 0 }, // VERSION
                new byte[] { 2 },                       // ENCRYPTION: ENCRYPT_NOT_SUP
                new byte[] { 0 },                       // INSTOPT: the default instance
                new byte[0],                            // THREADID
                new byte[] { 0 },                       // MARS: off
            };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                stream.WriteByte((byte)i);
                stream.WriteByte((byte)(offset >> 8));
                stream.WriteByte((byte)offset);
                stream.WriteByte((byte)(options[i].Length >> 8));
                stream.WriteByte((byte)options[i].Length);
                offset += options[i].Length;
            }
            stream.WriteByte(0xFF);
            foreach (var option in options) stream.WriteBytes(option);
            stream.EndMessage();
        }

        /// <summary>LOGIN7: reads the login, authenticates it (SQL login or SSPI), opens the session and acknowledges.</summary>
        private bool Login(byte[] data)
        {
            var reader = new TdsReader(data);
            reader.Position = 8;
            int packetSize = reader.ReadInt32();
            byte optionFlags2 = data[25];
            string user = LoginString(data, 40);
            string password = DecodePassword(data, 44);
            string database = LoginString(data, 68);
            login = user;

            if ((optionFlags2 & 0x80) != 0)
            {
                int sspiOffset = data[78] | (data[79] << 8);
                int sspiLength = data[80] | (data[81] << 8);
                if (sspiLength == 0xFFFF) sspiLength = BitConverter.ToInt32(data, 90);
                var token = new byte[sspiLength];
                Buffer.BlockCopy(data, sspiOffset, token, 0, sspiLength);
                login = Authenticate(token);
                if (login == null) return false;
            }
            else
            {
                string expected;
                if (!sqlLogins.TryGetValue(user, out expected) || expected != password)
                    return RefuseLogin(new SqlError(18456, "Login failed for user '" + user + "'.", 14));
            }

            loginDatabase = string.IsNullOrEmpty(database) ? "master" : database;
            try
            {
                session = OpenSession();
            }
            catch (SqlError e)
            {
                return RefuseLogin(e);
            }

            stream.PacketSize = packetSize == 0 ? 4096 : packetSize;
            TdsResults.WriteEnvChange(stream, EnvDatabase, session.Database, "master");
            TdsResults.WriteInfo(stream, 5701, "Changed database context to '" + session.Database + "'.");
            TdsResults.WriteEnvChange(stream, EnvCollation, TdsTypes.Collation, new byte[0]);
            TdsResults.WriteEnvChange(stream, EnvLanguage, "us_english", "");
            TdsResults.WriteInfo(stream, 5703, "Changed language setting to us_english.");
            const string program = "Microsoft SQL Server";
            stream.WriteByte(LoginAck);
            stream.WriteUInt16(1 + 4 + 1 + program.Length * 2 + 4);
            stream.WriteByte(1); // SQL interface
            // This stub acknowledges TDS 7.4 without reading the TDS version in the client's
            // LOGIN7. SQL Server instead answers with a version that both it and the client
            // support.
            stream.WriteBytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
            stream.WriteBVarChar(program);
            var version = TdsServer.ServerVersion;
            stream.WriteBytes(new byte[] { (byte)version.Major, (byte)version.Minor, (byte)(version.Build >> 8), (byte)version.Build });
            TdsResults.WriteEnvChange(stream, EnvPacketSize, stream.PacketSize.ToString(), stream.PacketSize.ToString());
            TdsResults.WriteDone(stream, Done, 0, 0, 0);
            stream.EndMessage();
            return true;
        }

        private bool RefuseLogin(SqlError error)
        {
            TdsResults.WriteError(stream, error.Number, error.Severity, error.Message);
            if (error.Number != 18456) TdsResults.WriteError(stream, 18456, 14, "Login failed for user '" + login + "'.");
            TdsResults.WriteDone(stream, Done, TdsResults.DoneError, 0, 0);
            stream.EndMessage();
            return false;
        }

        /// <summary>
        /// The SSPI exchange: each server token goes out as an SSPI token, each client answer comes as an SSPI
        /// message (type 17), until the authenticator is done and names the account. Null when it is refused.
        /// </summary>
        private string Authenticate(byte[] token)
        {
            var authenticator = new SspiAuthenticator();
            try
            {
                while (true)
                {
                    byte[] serverToken;
                    string account;
                    if (authenticator.Step(token, out serverToken, out account)) return account;
                    stream.WriteByte(SspiToken);
                    stream.WriteUInt16(serverToken.Length);
                    stream.WriteBytes(serverToken);
                    stream.EndMessage();
                    var answer = stream.ReadMessage();
                    if (answer == null || answer.Type != TdsPacketType.Sspi) return null;
                    token = answer.Data;
                }
            }
            catch (SqlError e)
            {
                RefuseLogin(e);
                return null;
            }
        }

        private static string LoginString(byte[] data, int at)
        {
            int offset = data[at] | (data[at + 1] << 8);
            int length = data[at + 2] | (data[at + 3] << 8);
            return Encoding.Unicode.GetString(data, offset, length * 2);
        }

        /// <summary>LOGIN7 passwords are sent with each byte's nibbles swapped and XORed with 0xA5.</summary>
        private static string DecodePassword(byte[] data, int at)
        {
            int offset = data[at] | (data[at + 1] << 8);
            int length = (data[at + 2] | (data[at + 3] << 8)) * 2;
            var bytes = new byte[length];
            for (int i = 0; i < length; i++)
            {
                int b = data[offset + i] ^ 0xA5;
                bytes[i] = (byte)((b >> 4) | ((b & 0x0F) << 4));
            }
            return Encoding.Unicode.GetString(bytes);
        }

        /// <summary>A pooled connection taken again: back to the login's database, with no transaction unless kept.</summary>
        private void ResetConnection(bool full)
        {
            if (full || !session.InTransaction)
            {
                engine.Close(session);
                session = null;
                session = OpenSession();
            }
            TdsResults.WriteEnvChange(stream, EnvResetAck, new byte[0], new byte[0]);
        }

        /// <summary>Opens the engine's session for this connection; when the engine kills it, the connection ends.</summary>
        private Session OpenSession()
        {
            var opened = engine.Open(login, loginDatabase);
            opened.Drop = () =>
            {
                try { socket.Shutdown(SocketShutdown.Both); } catch (SocketException) { } catch (ObjectDisposedException) { }
            };
            return opened;
        }

        private void RunBatch(byte[] data)
        {
            var reader = new TdsReader(data);
            reader.SkipAllHeaders();
            string sql = Encoding.Unicode.GetString(data, reader.Position, data.Length - reader.Position);
            var results = new TdsResults(stream, false, new RpcParameter[0]);
            string database = session.Database;
            bool inTransaction = session.InTransaction;
            if (Execute(results, () => engine.ExecuteBatch(session, sql, results))) return;
            WriteStateChanges(database, inTransaction, results.Failed);
            results.Finish(false);
            stream.EndMessage();
        }

        private void RunRpc(byte[] data)
        {
            var reader = new TdsReader(data);
            reader.SkipAllHeaders();
            while (!reader.AtEnd)
            {
                int nameLength = reader.ReadUInt16();
                string procedure;
                if (nameLength == 0xFFFF)
                {
                    int id = reader.ReadUInt16();
                    procedure = id < ProcedureIds.Length && id > 0 ? ProcedureIds[id] : "sp_procid" + id;
                }
                else procedure = reader.ReadUnicode(nameLength);
                reader.ReadUInt16(); // option flags

                var parameters = new List<RpcParameter>();
                var results = new TdsResults(stream, true, parameters) { ProcedureName = procedure == "sp_executesql" ? "" : procedure };
                try
                {
                    while (!reader.AtEnd && reader.Data[reader.Position] < 0x80) parameters.Add(TdsTypes.ReadParameter(reader));
                }
                catch (SqlError e)
                {
                    results.Error(e);
                    results.Finish(false);
                    stream.EndMessage();
                    return;
                }
                if (!reader.AtEnd) reader.Position++; // the batch flag between calls

                string database = session.Database;
                bool inTransaction = session.InTransaction;
                if (Execute(results, () => engine.ExecuteRpc(session, procedure, parameters, results))) return;
                WriteStateChanges(database, inTransaction, results.Failed);
                results.Finish(!reader.AtEnd);
            }
            stream.EndMessage();
        }

        /// <summary>Transaction-manager requests: begin, commit and rollback (with the ENVCHANGE descriptor), save.</summary>
        private void RunTransactionRequest(byte[] data)
        {
            var reader = new TdsReader(data);
            reader.SkipAllHeaders();
            int request = reader.ReadUInt16();
            var results = new TdsResults(stream, false, new RpcParameter[0]);
            bool inTransaction = session.InTransaction;
            Execute(results, () =>
            {
                switch (request)
                {
                    case 5: // TM_BEGIN_XACT: isolation level, name
                        reader.ReadByte();
                        engine.BeginTransaction(session);
                        break;
                    case 7: // TM_COMMIT_XACT: name, flags (1: begin a new transaction)
                    case 8: // TM_ROLLBACK_XACT: name (a save point's, when it is one), flags
                        string name = reader.ReadBVarChar();
                        bool beginAgain = !reader.AtEnd && (reader.ReadByte() & 0x01) != 0;
                        if (request == 7) engine.Commit(session);
                        else if (name.Length > 0 && inTransaction) engine.ExecuteBatch(session, "ROLLBACK TRANSACTION " + name, results);
                        else engine.Rollback(session);
                        if (!session.InTransaction && inTransaction)
                        {
                            TdsResults.WriteEnvChange(stream, request == 7 ? EnvCommitTransaction : EnvRollbackTransaction, new byte[0], transaction);
                            inTransaction = false;
                        }
                        if (beginAgain) engine.BeginTransaction(session);
                        break;
                    case 9: // TM_SAVE_XACT: name
                        engine.ExecuteBatch(session, "SAVE TRANSACTION " + reader.ReadBVarChar(), results);
                        break;
                    default:
                        // This stub handles only begin, commit, rollback and save. Other
                        // transaction-manager requests that SQL Server accepts, such as getting
                        // the DTC address or propagating or promoting a distributed transaction,
                        // get error 8009 here.
                        throw new SqlError(8009, "The transaction manager request " + request + " is not supported.");
                }
            });
            if (!inTransaction && session.InTransaction) BeginDescriptor();
            results.Finish(false);
            stream.EndMessage();
        }

        /// <summary>
        /// Runs one engine call, turning its SqlError (or any other failure) into an ERROR token.
        /// True when Attention stopped it; the reply is then already ended with the DONE that acknowledges it.
        /// </summary>
        private bool Execute(TdsResults results, Action call)
        {
            try
            {
                call();
            }
            catch (TdsAttention)
            {
            }
            catch (SqlError e) when (!results.Cancelled)
            {
                results.Error(e);
            }
            catch (Exception e) when (!results.Cancelled)
            {
                Console.Error.WriteLine("TDS: " + e);
                results.Error(new SqlError(50000, e.Message));
            }
            catch (Exception)
            {
            }
            if (!results.Cancelled) return false;
            TdsResults.WriteDone(stream, Done, TdsResults.DoneAttention, 0, 0);
            stream.EndMessage();
            return true;
        }

        /// <summary>ENVCHANGE for a database or transaction change that a batch or call made.</summary>
        private void WriteStateChanges(string database, bool inTransaction, bool failed)
        {
            if (session.Database != database)
            {
                TdsResults.WriteEnvChange(stream, EnvDatabase, session.Database, database);
                TdsResults.WriteInfo(stream, 5701, "Changed database context to '" + session.Database + "'.");
            }
            if (!inTransaction && session.InTransaction) BeginDescriptor();
            else if (inTransaction && !session.InTransaction)
                TdsResults.WriteEnvChange(stream, failed ? EnvRollbackTransaction : EnvCommitTransaction, new byte[0], transaction);
        }

        private void BeginDescriptor()
        {
            transaction = BitConverter.GetBytes(Interlocked.Increment(ref nextTransaction));
            TdsResults.WriteEnvChange(stream, EnvBeginTransaction, transaction, new byte[0]);
        }
    }
}
