// Stand-in for xsp4 (Debian's mono-xsp4 4.2 does not start on Mono 6.8: the TLS types it loads are gone
// from Mono.Security). Serves an ASP.NET application folder through System.Web's own runtime over
// HttpListener. Same switches as xsp4: --root DIR --port N [--address 127.0.0.1] [--nonstop].
// A site that asks for <authentication mode="Windows" /> gets what IIS's integrated sign-in gives a browser
// on the host's own account: every request runs as the account that runs the host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Configuration;
using System.Web.Hosting;

namespace WebHost
{
    public static class Program
    {
        [System.Runtime.InteropServices.DllImport("libc")]
        private static extern int execv(string path, string[] argv);

        [System.Runtime.InteropServices.DllImport("libc")]
        private static extern int fcntl(int fd, int command, int argument);

        public static int Main(string[] args)
        {
            string root = ".", address = "127.0.0.1";
            int port = 8080;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
                else if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
                else if (args[i] == "--address" && i + 1 < args.Length) address = args[++i];
            }
            root = Path.GetFullPath(root).TrimEnd('/') + "/";
            // The application domain loads this host from the site's bin folder.
            string bin = Path.Combine(root, "bin");
            Directory.CreateDirectory(bin);
            string self = typeof(Program).Assembly.Location;
            string copy = Path.Combine(bin, Path.GetFileName(self));
            if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(copy), StringComparison.Ordinal))
                File.Copy(self, copy, true);

            string prefix = "http://" + address + ":" + port + "/";
            // ASP.NET unloads the application's domain when bin/ or web.config change; the listener
            // lives in that domain, so the host starts again whenever the old one is gone.
            while (true)
            {
                try
                {
                    var host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", root);
                    host.Start(prefix);
                    Console.WriteLine("Listening on " + prefix + " root " + root);
                    while (host.IsListening()) Thread.Sleep(500);
                }
                catch (Exception ex) when (!(ex is ThreadAbortException))
                {
                    // The old domain is gone, or still holds the port: try again.
                    Console.WriteLine("Restarting: " + ex.GetType().Name);
                    // Mono 6.8 does not run a site's WCF services in a second domain of one process: it never
                    // closes the service hosts that its .svc handler opened, so their threads are still waiting
                    // in the old domain while it unloads, and it keeps data that shared generic code (WCF's
                    // channel listener) made in the old domain's memory, which the next domain reads after it is
                    // freed (SIGSEGV). So the host starts afresh in the same process (same id and arguments).
                    if (ex is AppDomainUnloadedException)
                    {
                        var argv = File.ReadAllText("/proc/self/cmdline").TrimEnd('\0').Split('\0');
                        // The old domain's sockets (its listener among them) close at exec (F_SETFD, FD_CLOEXEC).
                        foreach (int fd in Directory.GetFileSystemEntries("/proc/self/fd").Select(f => int.Parse(Path.GetFileName(f))).Where(fd => fd > 2))
                            fcntl(fd, 2, 1);
                        Console.Out.Flush();
                        execv("/proc/self/exe", argv.Concat(new string[] { null }).ToArray());
                    }
                }
                Thread.Sleep(500);
            }
        }
    }

    /// <summary>Lives in the application's domain and hands every request to HttpRuntime.</summary>
    public class Host : MarshalByRefObject, IRegisteredObject
    {
        private HttpListener listener;

        public override object InitializeLifetimeService() { return null; }

        public bool IsListening() { return listener.IsListening; }

        /// <summary>The runtime is shutting the application down: free the port for the next domain.</summary>
        public void Stop(bool immediate)
        {
            listener.Close();
            HostingEnvironment.UnregisterObject(this);
        }

        public void Start(string prefix)
        {
            var authentication = (AuthenticationSection)WebConfigurationManager.GetSection("system.web/authentication");
            if (authentication.Mode == AuthenticationMode.Windows)
                HttpApplication.RegisterModule(typeof(WindowsSignIn));
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            HostingEnvironment.RegisterObject(this);
            new Thread(Loop) { IsBackground = true }.Start();
        }

        private void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    var wr = new ListenerWorkerRequest(ctx);
                    HttpRuntime.ProcessRequest(wr);
                    wr.Done.WaitOne(TimeSpan.FromMinutes(5));
                });
            }
        }
    }

    /// <summary>Windows sign-in: the request's user is the account that runs the host.</summary>
    public class WindowsSignIn : IHttpModule
    {
        public void Init(HttpApplication app)
        {
            app.AuthenticateRequest += (s, e) => app.Context.User = new WindowsPrincipal(WindowsIdentity.GetCurrent());
        }

        public void Dispose() { }
    }

    internal class ListenerWorkerRequest : HttpWorkerRequest
    {
        private readonly HttpListenerContext ctx;
        private readonly MemoryStream output = new MemoryStream();
        private readonly Dictionary<string, string> unknownHeaders = new Dictionary<string, string>();
        private bool headersSent;
        public readonly ManualResetEvent Done = new ManualResetEvent(false);

        public ListenerWorkerRequest(HttpListenerContext ctx) { this.ctx = ctx; }

        public override string GetUriPath() { return Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath); }
        public override string GetQueryString() { string q = ctx.Request.Url.Query; return q.Length > 0 ? q.Substring(1) : string.Empty; }
        public override string GetRawUrl() { return ctx.Request.RawUrl; }
        public override string GetHttpVerbName() { return ctx.Request.HttpMethod; }
        public override string GetHttpVersion() { return "HTTP/" + ctx.Request.ProtocolVersion; }
        public override string GetRemoteAddress() { return ctx.Request.RemoteEndPoint.Address.ToString(); }
        public override int GetRemotePort() { return ctx.Request.RemoteEndPoint.Port; }
        public override string GetLocalAddress() { return ctx.Request.LocalEndPoint.Address.ToString(); }
        public override int GetLocalPort() { return ctx.Request.LocalEndPoint.Port; }
        public override string GetServerName() { return ctx.Request.Url.Host; }
        public override string GetAppPath() { return HttpRuntime.AppDomainAppVirtualPath; }
        public override string GetAppPathTranslated() { return HttpRuntime.AppDomainAppPath; }
        public override string GetFilePath() { return SplitPath()[0]; }
        public override string GetFilePathTranslated() { return MapPath(GetFilePath()); }
        public override string GetPathInfo() { return SplitPath()[1]; }

        /// <summary>Splits /page.asmx/Method into the file's path and the path info after it.</summary>
        private string[] SplitPath()
        {
            string path = GetUriPath();
            for (int i = path.IndexOf('/', 1); i > 0; i = path.IndexOf('/', i + 1))
                if (File.Exists(MapPath(path.Substring(0, i))))
                    return new[] { path.Substring(0, i), path.Substring(i) };
            return new[] { path, string.Empty };
        }

        public override string MapPath(string virtualPath)
        {
            // IIS takes '\' as '/' (Server.MapPath("~\\Resource\\file")).
            string rel = (virtualPath ?? "/").Replace('\\', '/').TrimStart('/');
            string app = HttpRuntime.AppDomainAppVirtualPath.TrimStart('/');
            if (app.Length > 0 && rel.StartsWith(app)) rel = rel.Substring(app.Length).TrimStart('/');
            return Path.Combine(HttpRuntime.AppDomainAppPath, rel);
        }

        public override string GetKnownRequestHeader(int index)
        {
            return ctx.Request.Headers[GetKnownRequestHeaderName(index)];
        }

        public override string GetUnknownRequestHeader(string name) { return ctx.Request.Headers[name]; }

        public override string[][] GetUnknownRequestHeaders()
        {
            var list = new List<string[]>();
            foreach (string key in ctx.Request.Headers.AllKeys)
                if (GetKnownRequestHeaderIndex(key) < 0)
                    list.Add(new[] { key, ctx.Request.Headers[key] });
            return list.ToArray();
        }

        public override string GetServerVariable(string name)
        {
            switch (name)
            {
                case "HTTPS": return "off";
                case "SERVER_SOFTWARE": return "WebHost";
                // The host sends each response whole, with its length: ASP.NET then chunks no flushed response itself.
                case "GATEWAY_INTERFACE": return "CGI/1.1";
                case "AUTH_TYPE": case "LOGON_USER": case "REMOTE_USER": return string.Empty;
                default: return null;
            }
        }

        public override byte[] GetPreloadedEntityBody() { return null; }
        public override bool IsEntireEntityBodyIsPreloaded() { return false; }

        public override int ReadEntityBody(byte[] buffer, int size)
        {
            return ctx.Request.HasEntityBody ? ctx.Request.InputStream.Read(buffer, 0, size) : 0;
        }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            ctx.Response.StatusCode = statusCode;
            ctx.Response.StatusDescription = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            if (headersSent) return;
            if (string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase)) return;
            if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase)) ctx.Response.ContentType = value;
            else if (string.Equals(name, "Location", StringComparison.OrdinalIgnoreCase)) ctx.Response.RedirectLocation = value;
            else ctx.Response.AppendHeader(name, value);
        }

        public override void SendResponseFromMemory(byte[] data, int length) { output.Write(data, 0, length); }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var fs = File.OpenRead(filename)) SendResponseFromStream(fs, offset, length);
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length) { }

        private void SendResponseFromStream(Stream s, long offset, long length)
        {
            if (length < 0) length = s.Length - offset;
            s.Seek(offset, SeekOrigin.Begin);
            var buf = new byte[64 * 1024];
            int n;
            while (length > 0 && (n = s.Read(buf, 0, (int)Math.Min(buf.Length, length))) > 0)
            {
                output.Write(buf, 0, n);
                length -= n;
            }
        }

        public override void FlushResponse(bool finalFlush)
        {
            if (!finalFlush) return;
            headersSent = true;
            ctx.Response.ContentLength64 = output.Length;
            output.WriteTo(ctx.Response.OutputStream);
        }

        public override void EndOfRequest()
        {
            try { ctx.Response.OutputStream.Close(); } catch (Exception) { }
            Done.Set();
        }
    }
}
