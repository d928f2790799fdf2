using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests.Shared
{
    /// <summary>
    /// Starts the SQL Server stand-in (stubs/SqlServer) on a free port of 127.0.0.1 with a new, empty data folder,
    /// and gives the client the integrated-security credentials (gss-ntlmssp's NTLM_USER_FILE) that stand in for the
    /// domain account. Each test class that needs a database server takes one of these as its fixture.
    /// </summary>
    public sealed class SqlServerStandIn : IDisposable
    {
        public const string Login = @"STANDIN\tester";
        /// <summary>A SQL login of the server (in its dbcreator role), for connection strings with a user and password.</summary>
        public const string SqlLogin = "webadmin", SqlPassword = "Secret-1";
        public readonly int Port;
        public readonly string DataDirectory = Path.Combine(Path.GetTempPath(), "sql-" + Guid.NewGuid().ToString("N"));
        private readonly Process m_Process;

        public static string Repo => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../"));

        public SqlServerStandIn()
        {
            Directory.CreateDirectory(DataDirectory);
            // One credentials file for the whole test process: the variable is process-wide, and fixtures run side by side.
            lock (typeof(SqlServerStandIn))
            {
                string users = Path.Combine(Path.GetTempPath(), "standin-ntlm-users-" + Process.GetCurrentProcess().Id);
                if (!File.Exists(users)) File.WriteAllText(users, Login.Replace('\\', ':') + ":secret\n");
                Environment.SetEnvironmentVariable("NTLM_USER_FILE", users);
            }
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var info = new ProcessStartInfo("mono", $"\"{Repo}stubs/SqlServer/bin/Debug/net48/SqlServer.exe\" --port {Port} --data \"{DataDirectory}\" --admin \"{Login}\" --login \"{SqlLogin}:{SqlPassword}\" --admin {SqlLogin}")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            m_Process = Process.Start(info);
            m_Process.OutputDataReceived += (s, e) => { };
            m_Process.ErrorDataReceived += (s, e) => { };
            m_Process.BeginOutputReadLine();
            m_Process.BeginErrorReadLine();
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("The SQL Server stand-in did not start.");
        }

        /// <summary>The server part of a connection string, as a user writes it in the program's settings.</summary>
        public string DataSource => "127.0.0.1," + Port;

        public string ConnectionString(string database) =>
            $"Data Source={DataSource};Initial Catalog={database};Integrated Security=True;Connect Timeout=5";

        public void Dispose()
        {
            try { m_Process.Kill(); m_Process.WaitForExit(5000); } catch (InvalidOperationException) { }
            try { Directory.Delete(DataDirectory, true); } catch (IOException) { }
        }
    }
}
