// Stand-in for System.DirectoryServices.DirectoryEntries: the children of a DirectoryEntry (add, find, remove,
// enumerate), one level below it in the stand-in directory.
using System.Collections;
using System.Linq;
using DirectoryStandIn;

namespace System.DirectoryServices
{
	public class DirectoryEntries : IEnumerable
	{
		readonly DirectoryEntry parent;

		internal DirectoryEntries(DirectoryEntry parent) { this.parent = parent; }

		/// <summary>A new child, created in the directory by its CommitChanges.</summary>
		public DirectoryEntry Add(string name, string schemaClassName)
		{
			parent.Load(null);
			DirectoryEntry child = parent.Related(DN.Child(name, parent.Dn));
			child.isNew = true;
			child.Properties["objectClass"].Value = schemaClassName;
			return child;
		}

		public DirectoryEntry Find(string name)
		{
			parent.Load(null);
			DirectoryEntry child = parent.Related(DN.Child(name, parent.Dn));
			child.Load(null);
			return child;
		}

		public void Remove(DirectoryEntry entry)
		{
			try { parent.Open().Delete(entry.Dn, false); }
			catch (LdapError e) { throw DirectoryServicesCOMException.From(e); }
		}

		public IEnumerator GetEnumerator()
		{
			parent.Load(null);
			SearchOutcome o;
			try { o = parent.Open().Search(new SearchArgs { Base = parent.Dn, Scope = 1, Attrs = new[] { "1.1" } }); }
			catch (LdapError e) { throw DirectoryServicesCOMException.From(e); }
			return o.Entries.Select(e => parent.Related(e.Dn)).ToList().GetEnumerator();
		}
	}
}
