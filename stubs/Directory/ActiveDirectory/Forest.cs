// Stand-in for System.DirectoryServices.ActiveDirectory.Forest / GlobalCatalog (Mono's throw
// NotImplementedException): the forest of the stand-in directory and the locator's global catalogs.
using System.Collections;
using System.Linq;
using DirectoryStandIn;

namespace System.DirectoryServices.ActiveDirectory
{
	[Flags]
	public enum LocatorOptions : long { ForceRediscovery = 0x1 }

	public class Forest : IDisposable
	{
		Forest(string name) { Name = name; }

		public string Name { get; private set; }

		public static Forest GetCurrentForest()
		{
			string name = Store.Run(d => d.Topology.ForestName);
			if (name == null) throw new InvalidOperationException("Current security context is not associated with an Active Directory domain or forest.");
			return new Forest(name);
		}

		/// <summary>The locator's global catalog (the DIRECTORY_STANDIN_GC setting).</summary>
		public GlobalCatalog FindGlobalCatalog() { return new GlobalCatalog(Settings.GlobalCatalog); }

		/// <summary>
		/// This stub ignores the flag and returns the configured catalog, while the real class runs
		/// a new locator discovery for ForceRediscovery.
		/// </summary>
		public GlobalCatalog FindGlobalCatalog(LocatorOptions flag) { return FindGlobalCatalog(); }

		public GlobalCatalogCollection FindAllGlobalCatalogs()
		{
			return new GlobalCatalogCollection(Store.Run(d => d.Topology.Servers.Where(s => s.IsGc).Select(s => new GlobalCatalog(s.HostName)).ToArray()));
		}

		public void Dispose() { }
	}

	public class GlobalCatalog : IDisposable
	{
		internal GlobalCatalog(string name) { Name = name; }

		public string Name { get; private set; }

		public void Dispose() { }
	}

	public class GlobalCatalogCollection : ReadOnlyCollectionBase
	{
		internal GlobalCatalogCollection(GlobalCatalog[] gcs) { InnerList.AddRange(gcs); }
	}
}
