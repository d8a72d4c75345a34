/*
 * Serves a help page that embeds sample client configuration. html() scans the
 * HtmlHelp.ClientConfigHelp text for resource tokens and loads each XML resource from the
 * assembly. It fills the resource's placeholders from the ServiceConfigExtension registered on the
 * current host for the matching contract, HTML-encodes the result and splices it into the page.
 * getjs and getcss return script and style resources through the same GetResource lookup.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Collections.ObjectModel;
using GalteMex.ActiveDirectory.WCF.WindowsService.Resources;

namespace GalteMex.ActiveDirectory.WCF.WindowsService
{
    /// <summary>
    /// Carries per-contract values on a service host so html() can find them with FindAll; Attach
    /// and Detach do nothing.
    /// </summary>
    internal class ServiceConfigExtension : IExtension<ServiceHostBase>
    {
        public string Contract { get; set; }
        public string BaseAddress { get; set; }
        public string CertEncodedValue { get; set; }
        public string DefaultEndpointName { get; set; }

        public ServiceConfigExtension(Type contract, string address, string defaultEndpointName, string certValue)
        {
            // Stored as the full type name, which html() matches by suffix with EndsWith.
            Contract = contract.FullName;
            BaseAddress = address;
            CertEncodedValue = certValue;
            DefaultEndpointName = defaultEndpointName;
        }
        public void Attach(ServiceHostBase owner) { }
        public void Detach(ServiceHostBase owner) { }
    }

    public class ConfigHelperWebpage : IConfigHelperWebpage
    {
        public Stream html()
        {
            IExtensionCollection<ServiceHostBase> extensions = OperationContext.Current.Host.Extensions;
            Collection<ServiceConfigExtension> serverClients = extensions.FindAll<ServiceConfigExtension>();

            StringBuilder response = new StringBuilder(HtmlHelp.ClientConfigHelp);

            // Tokens look like "client.xml" or "client.xml-IFoo". Matches are replaced last to
            // first, so each replacement leaves the Index of earlier matches unchanged.
            foreach (Match m in Regex.Matches(response.ToString(), @"[\w ]+\.xml(-\w+)?").Cast<Match>().Reverse())
            {
                string[] toInclude = m.Value.Trim().Split('-');

                Stream stream = GetResource(toInclude[0], "xml", null);
                // A token with no matching resource stays in the page as written.
                if (stream != null)
                {
                    MemoryStream ms = new MemoryStream();

                    while (true)
                    {
                        int ch = stream.ReadByte();
                        if (ch < 0) { break; }
                        ms.WriteByte((byte)ch);
                    }

                    StringBuilder resourceContent = new StringBuilder(Encoding.UTF8.GetString(ms.ToArray()).Trim());
                    if (toInclude.Length >= 2)
                    {
                        // For "client.xml-IFoo" the suffix is "IFoo"; Single throws when no
                        // contract name, or more than one, ends with it.
                        ServiceConfigExtension extension = serverClients.Single(sc => sc.Contract.EndsWith(toInclude[1]));
                        resourceContent.Replace("BASE_ADDRESS/", extension.BaseAddress);
                        resourceContent.Replace("SERVER_CERT", extension.CertEncodedValue);
                        resourceContent.Replace("ENDPOINT_NAME", extension.DefaultEndpointName);
                        resourceContent.Replace("CONTRACT", extension.Contract);
                    }

                    // The replacement is limited to this match's own span, so identical text
                    // elsewhere is untouched.
                    response.Replace(m.Value, HttpUtility.HtmlEncode(resourceContent.ToString()), m.Index, m.Length);
                }
            }

            WebOperationContext.Current.OutgoingResponse.ContentType = "text/html";
            return new MemoryStream(Encoding.UTF8.GetBytes(response.ToString())) { Position = 0 };
        }

        public Stream getjs(string res) { return GetResource(res, "js", "text/javascript"); }
        public Stream getcss(string res) { return GetResource(res, "css", "text/css"); }
        private Stream GetResource(string name, string extension, string contentType)
        {
            // html() passes null, so its XML lookups leave the content type alone.
            if (contentType != null) { WebOperationContext.Current.OutgoingResponse.ContentType = contentType; }
            if (!name.EndsWith("." + extension)) { throw new ArgumentException("invalid name"); }
            name = Assembly.GetExecutingAssembly().GetName().Name + ".Resources." + name;
            // Returns null when the assembly has no resource with that name.
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        }
    }
}
