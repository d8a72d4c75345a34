// Stand-in for System.DirectoryServices.Protocols.DirectoryAttribute and its collections. As in .NET, a value
// read from the server is held as bytes: the indexer gives a string when the bytes are valid UTF-8 (else the
// bytes), GetValues gives a real string[] or byte[][], and enumerating gives the raw values.
using System.Collections;
using System.Globalization;
using System.Text;

namespace System.DirectoryServices.Protocols
{
	public class DirectoryAttribute : CollectionBase
	{
		static readonly UTF8Encoding strict = new UTF8Encoding(false, true);
		internal bool isSearchResult;
		string name = "";

		public DirectoryAttribute() { }

		public DirectoryAttribute(string name, string value) { Name = name; Add(value); }

		public DirectoryAttribute(string name, byte[] value) { Name = name; Add(value); }

		public string Name
		{
			get { return name; }
			set { if (value == null) throw new ArgumentNullException("value"); name = value; }
		}

		public object this[int index]
		{
			get
			{
				object v = List[index];
				byte[] b = v as byte[];
				if (!isSearchResult || b == null) return v;
				try { return strict.GetString(b); } catch (ArgumentException) { return v; }
			}
			set { List[index] = value; }
		}

		public object[] GetValues(Type valuesType)
		{
			if (valuesType == typeof(byte[]))
			{
				var r = new byte[Count][];
				for (int i = 0; i < Count; i++)
					r[i] = List[i] as byte[] ?? Encoding.UTF8.GetBytes(List[i].ToString());
				return r;
			}
			if (valuesType == typeof(string))
			{
				var r = new string[Count];
				for (int i = 0; i < Count; i++)
					r[i] = List[i] is byte[] ? Encoding.UTF8.GetString((byte[])List[i]) : List[i].ToString();
				return r;
			}
			throw new ArgumentException("The value type is not valid.", "valuesType");
		}

		public int Add(byte[] value) { return Add((object)value); }

		public int Add(string value) { return Add((object)value); }

		internal int Add(object value)
		{
			if (value == null) throw new ArgumentNullException("value");
			// Only string and byte[] values pass here; .NET's DirectoryAttribute also takes Uri
			// values.
			if (!(value is string || value is byte[])) throw new ArgumentException("The value type is not valid.", "value");
			return List.Add(value);
		}

		/// <summary>The values as the stand-in server takes them (bytes; binary when given as byte[]).</summary>
		internal DirectoryStandIn.Attr ToAttr()
		{
			var a = new DirectoryStandIn.Attr { Name = Name };
			foreach (object v in List)
			{
				a.Values.Add(v is byte[] ? (byte[])((byte[])v).Clone() : Encoding.UTF8.GetBytes(v.ToString()));
				a.Binary |= v is byte[];
			}
			return a;
		}

		internal static DirectoryAttribute FromServer(DirectoryStandIn.Attr a)
		{
			var r = new DirectoryAttribute { Name = a.Name, isSearchResult = true };
			foreach (byte[] v in a.Values) r.List.Add((byte[])v.Clone());
			return r;
		}
	}

	public class DirectoryAttributeModification : DirectoryAttribute
	{
		public DirectoryAttributeModification() { Operation = DirectoryAttributeOperation.Replace; }

		public DirectoryAttributeOperation Operation { get; set; }
	}

	public class DirectoryAttributeCollection : CollectionBase
	{
		public DirectoryAttributeCollection() { }

		public int Add(DirectoryAttribute attribute) { return List.Add(attribute); }

		public void AddRange(DirectoryAttributeCollection attributeCollection) { foreach (DirectoryAttribute a in attributeCollection) Add(a); }

		public void Remove(DirectoryAttribute value) { List.Remove(value); }
	}

	public class DirectoryAttributeModificationCollection : CollectionBase
	{
		public DirectoryAttributeModificationCollection() { }

		public int Add(DirectoryAttributeModification attribute) { return List.Add(attribute); }
	}

	/// <summary>The attributes of a search result entry, looked up by name ignoring case.</summary>
	public class SearchResultAttributeCollection : DictionaryBase
	{
		internal SearchResultAttributeCollection() { }

		/// <summary>
		/// Only the indexer is offered here; .NET's collection also has AttributeNames, Values,
		/// Contains and CopyTo.
		/// </summary>
		public DirectoryAttribute this[string attributeName]
		{
			get { return (DirectoryAttribute)Dictionary[attributeName.ToLower(CultureInfo.InvariantCulture)]; }
		}

		internal void Add(DirectoryAttribute a) { Dictionary[a.Name.ToLower(CultureInfo.InvariantCulture)] = a; }
	}
}
