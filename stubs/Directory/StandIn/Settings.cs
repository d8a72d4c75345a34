// Directory stand-in: the machine settings Windows would supply (the logged-on user, the DC/GC locator, this
// machine's host names) and where the stand-in keeps its store, read from environment variables.
using System;
using System.IO;
using System.Linq;

namespace DirectoryStandIn
{
	internal static class Settings
	{
		static string Env(string name)
		{
			string v = Environment.GetEnvironmentVariable(name);
			return string.IsNullOrEmpty(v) ? null : v;
		}

		/// <summary>DIRECTORY_STANDIN_STORE: the store file (default: directory-standin-&lt;user&gt;.ldif in the temp folder).</summary>
		public static string StoreFile
		{
			get { return Env("DIRECTORY_STANDIN_STORE") ?? Path.Combine(Path.GetTempPath(), "directory-standin-" + Environment.UserName + ".ldif"); }
		}

		/// <summary>DIRECTORY_STANDIN_SEED: a seed file to use instead of the built-in seed.ldif.</summary>
		public static string SeedFile { get { return Env("DIRECTORY_STANDIN_SEED"); } }

		/// <summary>DIRECTORY_STANDIN_HOSTS: comma-separated host names that are this machine (besides the server
		/// and domain names held in the directory).</summary>
		public static string[] Hosts
		{
			get
			{
				string v = Env("DIRECTORY_STANDIN_HOSTS") ?? ("localhost,127.0.0.1,::1," + Environment.MachineName);
				return v.Split(',').Select(h => h.Trim()).Where(h => h.Length > 0).ToArray();
			}
		}

		/// <summary>DIRECTORY_STANDIN_DC: what the DC locator answers for "this computer's domain controller".</summary>
		public static string DomainController { get { return Env("DIRECTORY_STANDIN_DC") ?? "localhost"; } }

		/// <summary>DIRECTORY_STANDIN_GC: what the locator answers for a global catalog.</summary>
		public static string GlobalCatalog { get { return Env("DIRECTORY_STANDIN_GC") ?? "localhost"; } }

		/// <summary>DIRECTORY_STANDIN_USER: the logged-on user, whose identity binds without a credential
		/// (DOMAIN\name, name@upn-suffix, or NT AUTHORITY\SYSTEM / NETWORK SERVICE).</summary>
		public static string LoggedOnUser { get { return Env("DIRECTORY_STANDIN_USER") ?? @"GALTEMEX\Administrator"; } }
	}
}
