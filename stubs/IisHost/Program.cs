// Stands in for IIS with Exchange's OWA site, which Mono cannot give (Debian's xsp4 does not start
// on Mono 6.8): an HttpListener feeds Mono's ASP.NET HttpRuntime, which loads the site's web.config
// (the OTP module of 012, a stand-in for OWA's auth.owa handler) from the site folder, by default
// this program's own folder. It also does the one step of the OWA integration's installer that the
// module needs: the settings folder where the module looks for it.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace IisHost
{
    public static class Program
    {
        /// <summary>
        /// IisHost.exe [prefix] [site folder]; prefix default http://127.0.0.1:8080/.
        /// </summary>
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
            string exeFolder = AppDomain.CurrentDomain.BaseDirectory;
            string site = Path.GetFullPath(args.Length > 1 ? args[1] : exeFolder);

            // The module's base directory: <Program Files>\GalteMex\Exchange 2013 OWA Integration, on
            // Mono (no Program Files) that one name relative to the working directory.
            string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"GalteMex\Exchange 2013 OWA Integration");
            if (!Directory.Exists(settings))
            {
                Directory.CreateDirectory(Path.Combine(settings, "Log"));
                foreach (string file in Directory.GetFiles(Path.Combine(exeFolder, "settings"), "*.config"))
                    File.Copy(file, Path.Combine(settings, Path.GetFileName(file)));
            }

            var host = CreateHost(site);
            host.Serve(prefix);
            Console.WriteLine("Serving {0} at {1}, module settings in {2}", site, prefix, Path.GetFullPath(settings));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// What ApplicationHost.CreateApplicationHost does, except that the assemblies are loaded
        /// from this program's folder (Mono's version probes only the site's bin folder).
        /// </summary>
        private static Host CreateHost(string site)
        {
            string id = "site-" + ((uint)site.GetHashCode()).ToString("x");
            var setup = new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ApplicationName = id,
                ConfigurationFile = Path.Combine(site, "web.config"),
                DynamicBase = Path.Combine(Path.GetTempPath(), Environment.UserName + "-temp-aspnet-iishost"),
            };
            Directory.CreateDirectory(setup.DynamicBase);
            AppDomain domain = AppDomain.CreateDomain(id, null, setup);
            domain.SetData(".appDomain", "*");
            domain.SetData(".appPath", site.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            domain.SetData(".appVPath", "/");
            domain.SetData(".appId", id);
            domain.SetData(".domainId", id);
            domain.SetData(".hostingVirtualPath", "/");
            domain.SetData(".hostingInstallDir", Path.GetDirectoryName(typeof(object).Assembly.Location));
            domain.SetData(".:!MonoAspNetHostedApp!:.", "yes");
            return (Host)domain.CreateInstanceAndUnwrap(typeof(Host).Assembly.FullName, typeof(Host).FullName);
        }
    }

    /// <summary>
    /// Lives in the site's AppDomain and hands every request to HttpRuntime, as IIS does. Editing
    /// web.config unloads that AppDomain, and with it the listener: restart the host then.
    /// </summary>
    public class Host : MarshalByRefObject
    {
        private HttpListener listener;

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Serve(string prefix)
        {
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => HttpRuntime.ProcessRequest(new Worker(context)));
                }
            }) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// One listener request as HttpRuntime reads it: the body preloaded, the answer buffered and
    /// sent at the end.
    /// </summary>
    internal class Worker : SimpleWorkerRequest
    {
        private static readonly string[] listenerHeaders = { "Content-Length", "Transfer-Encoding", "Connection", "Keep-Alive" };
        private readonly HttpListenerContext context;
        private readonly byte[] body;
        private readonly MemoryStream output = new MemoryStream();

        internal Worker(HttpListenerContext context)
            : base(Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'), context.Request.Url.Query.TrimStart('?'), TextWriter.Null)
        {
            this.context = context;
            var buffer = new MemoryStream();
            context.Request.InputStream.CopyTo(buffer);
            body = buffer.ToArray();
        }

        private HttpListenerRequest Request
        {
            get { return context.Request; }
        }

        // The whole path is the file path (Mono's SimpleWorkerRequest would cut it at a folder).
        public override string GetFilePath() { return GetUriPath(); }
        public override string GetFilePathTranslated() { return MapPath(GetUriPath()); }
        public override string GetPathInfo() { return string.Empty; }
        public override string GetHttpVerbName() { return Request.HttpMethod; }
        public override string GetHttpVersion() { return "HTTP/" + Request.ProtocolVersion; }
        public override string GetRawUrl() { return Request.RawUrl; }
        public override string GetServerName() { return Request.Url.Host; }
        public override string GetRemoteAddress() { return Request.RemoteEndPoint.Address.ToString(); }
        public override int GetRemotePort() { return Request.RemoteEndPoint.Port; }
        public override string GetLocalAddress() { return Request.LocalEndPoint.Address.ToString(); }
        public override int GetLocalPort() { return Request.LocalEndPoint.Port; }
        public override string GetKnownRequestHeader(int index) { return Request.Headers[GetKnownRequestHeaderName(index)]; }
        public override string GetUnknownRequestHeader(string name) { return Request.Headers[name]; }
        public override byte[] GetPreloadedEntityBody() { return body; }
        public override int GetPreloadedEntityBodyLength() { return body.Length; }
        public override int GetTotalEntityBodyLength() { return body.Length; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }

        public override string[][] GetUnknownRequestHeaders()
        {
            return Request.Headers.AllKeys.Where(name => GetKnownRequestHeaderIndex(name) < 0)
                .Select(name => new[] { name, Request.Headers[name] }).ToArray();
        }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            context.Response.StatusCode = statusCode;
            context.Response.StatusDescription = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            // The listener writes these itself.
            if (!listenerHeaders.Contains(name, StringComparer.OrdinalIgnoreCase))
                context.Response.AppendHeader(name, value);
        }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            output.Write(data, 0, length);
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            byte[] data = File.ReadAllBytes(filename);
            output.Write(data, (int)offset, (int)(length < 0 ? data.Length - offset : length));
        }

        public override void FlushResponse(bool finalFlush)
        {
        }

        public override void EndOfRequest()
        {
            context.Response.ContentLength64 = output.Length;
            output.WriteTo(context.Response.OutputStream);
            context.Response.Close();
        }
    }

    /// <summary>
    /// Stands in for OWA's forms-logon handler (auth.owa): a logon post that reaches it is accepted.
    /// </summary>
    public class OwaAuthHandler : IHttpHandler
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain";
            context.Response.Write("logon accepted for " + context.Request.Form["username"]);
        }
    }
}
