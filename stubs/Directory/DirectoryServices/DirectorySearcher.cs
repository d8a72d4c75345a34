// Stand-in for System.DirectoryServices.DirectorySearcher and its results: a search of the stand-in directory
// from SearchRoot (its server, credentials and DN; GC://forest searches every domain).
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using DirectoryStandIn;

namespace System.DirectoryServices
{
	/// <summary>
	/// PageSize, SizeLimit, Sort, ReferralChasing and the other search options of the real class
	/// are not defined in this stub.
	/// </summary>
	public class DirectorySearcher : Component
	{
		readonly StringCollection propertiesToLoad = new StringCollection();

		public DirectorySearcher() : this(null, "(objectClass=*)", null, SearchScope.Subtree) { }

		public DirectorySearcher(DirectoryEntry searchRoot, string filter, string[] propertiesToLoad, SearchScope scope)
		{
			SearchRoot = searchRoot;
			Filter = filter;
			if (propertiesToLoad != null) this.propertiesToLoad.AddRange(propertiesToLoad);
			SearchScope = scope;
		}

		public DirectoryEntry SearchRoot { get; set; }

		public string Filter { get; set; }

		public StringCollection PropertiesToLoad { get { return propertiesToLoad; } }

		public SearchScope SearchScope { get; set; }

		public SearchResult FindOne() { return Find(1).Cast<SearchResult>().FirstOrDefault(); }

		public SearchResultCollection FindAll() { return Find(0); }

		SearchResultCollection Find(int sizeLimit)
		{
			DirectoryEntry root = SearchRoot ?? new DirectoryEntry();
			string[] attrs = propertiesToLoad.Cast<string>().ToArray();
			SearchOutcome o;
			try
			{
				o = root.Open().Search(new SearchArgs
				{
					Base = root.Dn, Filter = Filter, Scope = (int)SearchScope, Attrs = attrs.Length == 0 ? null : attrs,
					SizeLimit = sizeLimit,
				});
			}
			catch (LdapError e) { throw DirectoryServicesCOMException.From(e); }
			return new SearchResultCollection(o.Entries.Select(e => new SearchResult(root, e)).ToArray());
		}
	}

	public class SearchResultCollection : MarshalByRefObject, ICollection, IDisposable
	{
		readonly SearchResult[] results;

		internal SearchResultCollection(SearchResult[] results) { this.results = results; }

		public int Count { get { return results.Length; } }

		public IEnumerator GetEnumerator() { return results.GetEnumerator(); }

		/// <summary>
		/// Does nothing in this stub, while the real collection releases its search handle here.
		/// </summary>
		public void Dispose() { }

		void ICollection.CopyTo(Array array, int index) { results.CopyTo(array, index); }
		bool ICollection.IsSynchronized { get { return false; } }
		object ICollection.SyncRoot { get { return this; } }
	}

	public class SearchResult
	{
		readonly DirectoryEntry root;

		internal SearchResult(DirectoryEntry root, Entry e)
		{
			this.root = root;
			Path = root.Ads.PathOf(e.Dn);
			Properties = new ResultPropertyCollection();
			foreach (Attr a in e.Attrs)
				Properties.Add(a.Name, a.Values.Select(v => AdsPath.Value(a, v)).ToArray());
			Properties.Add("adspath", new object[] { Path });
		}

		public string Path { get; private set; }

		public ResultPropertyCollection Properties { get; private set; }

		public DirectoryEntry GetDirectoryEntry() { return new DirectoryEntry(Path, root.Username, root.Password, root.AuthenticationType); }
	}

	/// <summary>Result properties by lower-cased name; a missing one is an empty collection.</summary>
	public class ResultPropertyCollection : DictionaryBase
	{
		internal ResultPropertyCollection() { }

		public ResultPropertyValueCollection this[string name]
		{
			get
			{
				object v = InnerHashtable[name.ToLowerInvariant()];
				return (ResultPropertyValueCollection)v ?? new ResultPropertyValueCollection(new object[0]);
			}
		}

		public bool Contains(string propertyName) { return InnerHashtable.Contains(propertyName.ToLowerInvariant()); }

		internal void Add(string name, object[] values) { InnerHashtable[name.ToLowerInvariant()] = new ResultPropertyValueCollection(values); }
	}

	public class ResultPropertyValueCollection : ReadOnlyCollectionBase
	{
		internal ResultPropertyValueCollection(object[] values) { InnerList.AddRange(values); }

		public object this[int index] { get { return InnerList[index]; } }
	}
}
