// Stand-in for SQL Server (stubs/SqlServer): the program. Listens for TDS clients on 127.0.0.1 (or --address)
// at --port, and keeps each database as a SQLite file under --data. Each --admin login is a member of the
// sysadmin and dbcreator server roles; each --login NAME:PASSWORD is a SQL login (no other SQL login gets in).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        /// <summary>
        /// Usage: SqlServer.exe --port N --data DIR [--address 127.0.0.1] [--admin LOGIN]... [--login NAME:PASSWORD]...
        /// </summary>
        public static int Main(string[] args)
        {
            int port = 1433;
            string data = null;
            var address = IPAddress.Loopback;
            var administrators = new List<string>();
            var sqlLogins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            bool valid = args.Length % 2 == 0;
            for (int i = 0; valid && i < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--data": data = args[i + 1]; break;
                    case "--address": address = IPAddress.Parse(args[i + 1]); break;
                    case "--admin": administrators.Add(args[i + 1]); break;
                    case "--login":
                        int colon = args[i + 1].IndexOf(':');
                        valid = colon > 0;
                        if (valid) sqlLogins[args[i + 1].Substring(0, colon)] = args[i + 1].Substring(colon + 1);
                        break;
                    default: valid = false; break;
                }
            }
            if (!valid || data == null)
            {
                Console.Error.WriteLine("Usage: SqlServer.exe --port N --data DIR [--address 127.0.0.1] [--admin LOGIN]... [--login NAME:PASSWORD]...");
                return 2;
            }

            TdsServer.ServerVersion = new Version(Engine.ProductVersion);
            var server = new TdsServer(new Engine(Path.GetFullPath(data), administrators), address, port, sqlLogins);
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on " + address + ":" + server.Port + ", data in " + Path.GetFullPath(data));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
