using System;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Text;
using GalteMex.ActiveDirectory.WCF.Server;

namespace Security.Tests.Server
{
    /// <summary>
    /// One HTTP reply as the client sees it.
    /// </summary>
    [Serializable]
    public class Reply
    {
        public int Status;
        public string Description;
        public string Body;
        public string ContentType;
    }

    /// <summary>
    /// The authentication service hosted as WCF hosts it (WebServiceHost, webHttpBinding,
    /// http://127.0.0.1:port/), in an AppDomain of its own: the switches the server, 003 and 009
    /// read once per AppDomain come from this fixture's registry values.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        private readonly AppDomain domain;
        public ServerSide Remote { get; private set; }
        public string BaseUrl { get; private set; }

        public ServerFixture()
        {
            TestEnvironment.Init();
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory };
            domain = AppDomain.CreateDomain("server-" + Guid.NewGuid().ToString("N"), null, setup);
            Remote = (ServerSide)domain.CreateInstanceAndUnwrap(typeof(ServerSide).Assembly.FullName, typeof(ServerSide).FullName);
            BaseUrl = Remote.Start(TestEnvironment.Root);
        }

        public void Dispose()
        {
            // The domain is not unloaded: Mono's WCF listener loop outlives host.Close(), and it
            // crashes the process when its domain is gone.
            Remote.Stop();
        }

        public Reply Get(string pathAndQuery)
        {
            return Send(WebRequest.CreateHttp(BaseUrl + pathAndQuery), null);
        }

        /// <summary>
        /// A POST entry point: the body is one XML element holding base64 of the form.
        /// </summary>
        public Reply Post(string path, string form)
        {
            var request = WebRequest.CreateHttp(BaseUrl + path);
            request.Method = "POST";
            request.ContentType = "application/xml";
            return Send(request, "<x>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(form)) + "</x>");
        }

        private static Reply Send(HttpWebRequest request, string body)
        {
            using (HttpWebResponse response = TestNet.Send(request, body == null ? null : Encoding.UTF8.GetBytes(body)))
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return new Reply { Status = (int)response.StatusCode, Description = response.StatusDescription, ContentType = response.ContentType, Body = reader.ReadToEnd() };
        }
    }

    /// <summary>
    /// The part of the fixture that lives in the server's AppDomain.
    /// </summary>
    public partial class ServerSide : MarshalByRefObject
    {
        private WebServiceHost host;

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public string Start(string root)
        {
            PrepareDirectory(root);
            string baseUrl = "http://127.0.0.1:" + TestNet.FreePort() + "/";
            host = new WebServiceHost(typeof(GalteMexAuthenticationServiceImpl), new Uri(baseUrl));
            host.AddServiceEndpoint(typeof(IGalteMexAuthenticationOverRawHttp), new WebHttpBinding(), "");
            host.Open();
            return baseUrl;
        }

        public void Stop()
        {
            if (host != null)
                host.Close();
            if (previousDirectory != null)
                Environment.CurrentDirectory = previousDirectory;
            RestoreDirectory();
        }
    }
}
