/*
 * Runs a Node storage emulator from the nearest emulators folder above the test binaries for the
 * length of a test. The constructor installs the npm packages once if the tool is missing,
 * reserves the requested number of loopback ports, starts the tool with arguments built from those
 * ports, and returns only when every port accepts a connection; Dispose kills the process if it is
 * still running. TestLogManager is a LogManager named for this test project, passed to the storage
 * classes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RallaRen.Longitude.Logging;

namespace Storage.Tests
{
    /// <summary>
    /// Starts an npm storage emulator from emulators/ (npm install runs there first if needed) on
    /// 127.0.0.1 and stops it on dispose.
    /// </summary>
    internal sealed class Emulator : IDisposable
    {
        /// <summary>
        /// Static, so emulators started side by side in one process never run npm install at the
        /// same time.
        /// </summary>
        private static readonly object InstallLock = new object();
        private readonly Process _process;

        public Emulator(string tool, Func<int[], string> arguments, int portCount = 1)
        {
            string dir = FindEmulatorsDir();
            string bin = Path.Combine(dir, "node_modules", ".bin", tool);
            lock (InstallLock)
            {
                // The tool's link under node_modules/.bin exists after the first install, so later
                // emulators skip npm.
                if (!File.Exists(bin))
                {
                    Run("npm", "install --no-audit --no-fund", dir);
                }
            }

            // Each port comes from binding to port 0 and reading the port the system chose; with
            // portCount 3 the callback gets three of them, in order.
            Ports = new int[portCount];
            for (int i = 0; i < portCount; i++)
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Ports[i] = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
            }

            // Both output streams are redirected and drained by empty handlers below, so the pipes
            // cannot fill and stall the tool.
            _process = Process.Start(new ProcessStartInfo(bin, arguments(Ports)) { UseShellExecute = false, WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true });
            _process.OutputDataReceived += (s, e) => { };
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Every port must answer, not just the first, before the emulator counts as started.
            foreach (int port in Ports)
            {
                WaitForPort(port);
            }
        }

        public int[] Ports { get; }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
            }
        }

        private void WaitForPort(int port)
        {
            // 300 tries at 100 ms give each port about 30 seconds.
            for (int attempt = 0; attempt < 300; attempt++)
            {
                // Checked before each try, so a tool that dies reports its exit code at once
                // instead of waiting out the timeout.
                if (_process.HasExited)
                {
                    throw new InvalidOperationException($"The emulator exited with code {_process.ExitCode}.");
                }
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException($"The emulator did not listen on port {port}.");
        }

        private static string FindEmulatorsDir()
        {
            // Walks from the test binaries' folder up to the root, taking the first emulators
            // folder with a package.json.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "emulators");
                if (File.Exists(Path.Combine(candidate, "package.json")))
                {
                    return candidate;
                }
            }
            throw new DirectoryNotFoundException("emulators/package.json not found above the test folder.");
        }

        private static void Run(string file, string arguments, string dir)
        {
            // npm's output is not redirected, and the call waits with no time limit for the
            // install to end.
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = dir }))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException($"{file} {arguments} failed with code {process.ExitCode}.");
                }
            }
        }
    }

    /// <summary>
    /// Gives the storage classes a LogManager with this project's name.
    /// </summary>
    internal class TestLogManager : LogManager
    {
        public TestLogManager() : base("Storage.Tests")
        {
        }
    }
}
