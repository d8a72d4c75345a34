// Stand-in for System.DirectoryServices.PropertyCollection / PropertyValueCollection: ADSI's property cache of
// a DirectoryEntry (names ignore case; a changed property is written whole by CommitChanges).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DirectoryStandIn;

namespace System.DirectoryServices
{
	/// <summary>
	/// Only the indexer is public in this stub, while the real class is also a dictionary with
	/// Count, Contains, Keys, Values and PropertyNames.
	/// </summary>
	public class PropertyCollection
	{
		readonly DirectoryEntry entry;
		readonly Dictionary<string, PropertyValueCollection> values = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);
		internal bool loaded;

		internal PropertyCollection(DirectoryEntry entry) { this.entry = entry; }

		public PropertyValueCollection this[string propertyName]
		{
			get
			{
				PropertyValueCollection v;
				if (!values.TryGetValue(propertyName, out v))
				{
					if (!loaded && !entry.isNew) entry.Load(null);
					if (!values.TryGetValue(propertyName, out v)) values[propertyName] = v = new PropertyValueCollection(propertyName);
				}
				return v;
			}
		}

		internal void Fill(Entry e, bool complete)
		{
			foreach (Attr a in e.Attrs)
			{
				PropertyValueCollection v;
				if (values.TryGetValue(a.Name, out v) && v.changed) continue;
				values[a.Name] = v = new PropertyValueCollection(a.Name);
				foreach (byte[] b in a.Values) v.Load(AdsPath.Value(a, b));
			}
			if (complete) loaded = true;
		}

		internal IEnumerable<PropertyValueCollection> Changed() { return values.Values.Where(v => v.changed).ToList(); }
	}

	public class PropertyValueCollection : CollectionBase
	{
		internal bool changed;
		bool loading;

		internal PropertyValueCollection(string name) { PropertyName = name; }

		public string PropertyName { get; private set; }

		/// <summary>null for no value, the value itself for one, an object[] for several.</summary>
		public object Value
		{
			get { return Count == 0 ? null : Count == 1 ? List[0] : InnerList.ToArray(); }
			set
			{
				Clear();
				if (value == null) return;
				if (value is Array && !(value is byte[])) foreach (object o in (Array)value) Add(o);
				else Add(value);
			}
		}

		public int Add(object value) { return List.Add(value); }

		public void Remove(object value) { List.Remove(value); }

		internal void Load(object v) { loading = true; List.Add(v); loading = false; }

		protected override void OnClearComplete() { changed = true; }

		protected override void OnInsertComplete(int index, object value) { if (!loading) changed = true; }

		protected override void OnRemoveComplete(int index, object value) { changed = true; }

		protected override void OnSetComplete(int index, object oldValue, object newValue) { changed = true; }
	}
}
