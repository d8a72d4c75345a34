using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace GalteMex.RADIUS.SDO
{
    /// <summary>
    /// The local NPS/IAS server's configuration, read from NPS's own configuration file (ias.xml, the form that
    /// "netsh nps export" writes) instead of the SDO COM API. The file's path is the environment variable
    /// GALTEMEX_NPS_CONFIG, by default %windir%\System32\ias\ias.xml.
    /// </summary>
    class LocalMachineSDO : IDisposable
    {
        internal const string ConfigFileVariable = "GALTEMEX_NPS_CONFIG";

        private readonly XDocument config;

        public LocalMachineSDO()
        {
            string path = Environment.GetEnvironmentVariable(ConfigFileVariable);
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "ias", "ias.xml");
            }
            this.config = XDocument.Load(path);
        }

        /// <summary>
        /// Names of the connection request policies (NPS stores them as "Proxy Policies"), in stored order.
        /// </summary>
        public IEnumerable<string> ConnectionRequestPolicies
        {
            get
            {
                return this.config.Descendants("Proxy_Policies").Elements("Children").Elements()
                    .Select(policy => (string)policy.Attribute("name")).ToList();
            }
        }

        public void Dispose()
        {
        }
    }
}
