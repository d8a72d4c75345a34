// GalteMex.SoftTokens.Hosted.Sms: sends a soft-token provisioning link by SMS through an HTTP gateway. The gateway
// takes an XML document: a template file whose phone-number and message nodes (chosen by XPath) are filled in, POSTed
// to the gateway address. Settings: registry HKLM\SOFTWARE\GalteMex\Hosted SMS (see Utility.SmsConfig).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Win32;

namespace GalteMex.SoftTokens.Hosted.Sms
{
	/// <summary>How to reach the gateway.</summary>
	public class Config
	{
		public string address_m;
		/// <summary>Extra HTTP headers, each "Name: value".</summary>
		public string[] headers_m = new string[0];
		/// <summary>XPath namespace prefixes, each "prefix=uri".</summary>
		public string[] namespaces_m = new string[0];
		public string messageXPath_m;
		public string phoneNumberXPath_m;
		public string contentType_m = "text/xml; charset=utf-8";
		public bool keepAlive_m;
		/// <summary>Milliseconds.</summary>
		public int timeout_m = 30000;
		public string hostHeader_m;
	}

	public class HostedSoftTokenSms
	{
		public enum LogLevel { Info, Warning, Error }
		public delegate void LogDelegate(LogLevel level, string component, string function, string message);

		readonly XDocument template;
		readonly Config config;
		readonly LogDelegate log;

		public HostedSoftTokenSms(XDocument template, Config config, LogDelegate log)
		{
			this.template = template;
			this.config = config;
			this.log = log ?? delegate { };
		}

		/// <summary>
		/// Sends xmlMessage, with "[URL]" replaced by the link, to the phone. True when the gateway answered with a
		/// 2xx status.
		/// </summary>
		public bool Send(string phone, string url, string xmlMessage)
		{
			var doc = new XDocument(template);
			var ns = new XmlNamespaceManager(new NameTable());
			foreach (string n in config.namespaces_m ?? new string[0])
			{
				int eq = n.IndexOf('=');
				if (eq > 0)
					ns.AddNamespace(n.Substring(0, eq).Trim(), n.Substring(eq + 1).Trim());
			}
			SetNode(doc, config.phoneNumberXPath_m, phone, ns);
			SetNode(doc, config.messageXPath_m, (xmlMessage ?? "[URL]").Replace("[URL]", url), ns);

			var request = (HttpWebRequest)WebRequest.Create(config.address_m);
			request.Method = "POST";
			request.ContentType = config.contentType_m;
			request.KeepAlive = config.keepAlive_m;
			request.Timeout = config.timeout_m;
			if (!string.IsNullOrEmpty(config.hostHeader_m))
				request.Host = config.hostHeader_m;
			foreach (string h in config.headers_m ?? new string[0])
			{
				int colon = h.IndexOf(':');
				if (colon > 0)
					request.Headers[h.Substring(0, colon).Trim()] = h.Substring(colon + 1).Trim();
			}
			byte[] body = new UTF8Encoding(false).GetBytes(doc.Declaration == null ? doc.ToString(SaveOptions.DisableFormatting) : doc.Declaration + doc.ToString(SaveOptions.DisableFormatting));
			request.ContentLength = body.Length;
			try
			{
				using (Stream s = request.GetRequestStream())
					s.Write(body, 0, body.Length);
				using (var response = (HttpWebResponse)request.GetResponse())
				{
					log(LogLevel.Info, "HostedSoftTokenSms", "Send", string.Format("gateway answered {0} for {1}", (int)response.StatusCode, phone));
					return (int)response.StatusCode / 100 == 2;
				}
			}
			catch (WebException e)
			{
				log(LogLevel.Error, "HostedSoftTokenSms", "Send", "gateway request failed: " + e.Message);
				return false;
			}
		}

		static void SetNode(XDocument doc, string xpath, string value, XmlNamespaceManager ns)
		{
			object node = ((IEnumerable<object>)doc.XPathEvaluate(xpath, ns)).FirstOrDefault();
			if (node is XElement)
				((XElement)node).Value = value;
			else if (node is XAttribute)
				((XAttribute)node).Value = value;
			else
				throw new InvalidOperationException("The SMS template has no node " + xpath);
		}
	}

	/// <summary>Where the SMS settings live, and the log the SMS code writes to.</summary>
	public static class Utility
	{
		public enum LogLevel { Info, Warning, Error }

		const string KeyPath = @"SOFTWARE\GalteMex\Hosted SMS";
		static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Utility));

		public class Settings
		{
			public bool Valid;
			public string ServerAddress, MessageXPath, PhoneNumberXPath, ContentType, HostHeader, XmlTemplateFile, XmlMessage;
			public string[] Headers, Namespaces;
			public bool KeepAlive;
			/// <summary>Milliseconds; 0 = unset.</summary>
			public int Timeout;
		}

		public static bool HasSettings()
		{
			using (RegistryKey k = Registry.LocalMachine.OpenSubKey(KeyPath))
				return k != null;
		}

		/// <summary>
		/// Read from HKLM\SOFTWARE\GalteMex\Hosted SMS: ServerAddress (gateway URL), XmlTemplateFile, PhoneNumberXPath,
		/// MessageXPath, XmlMessage (text with [URL]), optional ContentType, Headers and Namespaces (multi-string),
		/// KeepAlive and Timeout (DWORD, ms), HostHeader. Valid when address, template file and both XPaths are set.
		/// </summary>
		public static Settings SmsConfig
		{
			get
			{
				using (RegistryKey k = Registry.LocalMachine.OpenSubKey(KeyPath))
				{
					Func<string, string> str = name => k == null ? null : k.GetValue(name) as string;
					var s = new Settings
					{
						ServerAddress = str("ServerAddress"), XmlTemplateFile = str("XmlTemplateFile"), PhoneNumberXPath = str("PhoneNumberXPath"),
						MessageXPath = str("MessageXPath"), XmlMessage = str("XmlMessage") ?? "[URL]", ContentType = str("ContentType") ?? "text/xml; charset=utf-8",
						HostHeader = str("HostHeader"),
						Headers = (k == null ? null : k.GetValue("Headers") as string[]) ?? new string[0],
						Namespaces = (k == null ? null : k.GetValue("Namespaces") as string[]) ?? new string[0],
						KeepAlive = k != null && Convert.ToInt32(k.GetValue("KeepAlive", 0)) != 0,
						Timeout = k == null ? 0 : Convert.ToInt32(k.GetValue("Timeout", 0)),
					};
					s.Valid = !string.IsNullOrEmpty(s.ServerAddress) && !string.IsNullOrEmpty(s.XmlTemplateFile) && !string.IsNullOrEmpty(s.PhoneNumberXPath) && !string.IsNullOrEmpty(s.MessageXPath);
					return s;
				}
			}
		}

		public static void Log(LogLevel level, string component, string function, string message)
		{
			string text = string.Format("{0}.{1}: {2}", component, function, message);
			if (level == LogLevel.Error) log.Error(text);
			else if (level == LogLevel.Warning) log.Warn(text);
			else log.Info(text);
		}
	}
}
