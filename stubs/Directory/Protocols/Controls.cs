// Stand-in for System.DirectoryServices.Protocols directory controls: show-deleted, SD flags, server-side sort,
// paged results (request and response).
using System.Collections;

namespace System.DirectoryServices.Protocols
{
	public class DirectoryControl
	{
		readonly byte[] value;

		public DirectoryControl(string type, byte[] value, bool isCritical, bool serverSide)
		{
			Type = type;
			this.value = value;
			IsCritical = isCritical;
			ServerSide = serverSide;
		}

		public string Type { get; private set; }

		public bool IsCritical { get; set; }

		public bool ServerSide { get; set; }

		public virtual byte[] GetValue() { return value == null ? new byte[0] : (byte[])value.Clone(); }
	}

	public class DirectoryControlCollection : CollectionBase
	{
		public DirectoryControlCollection() { }

		public DirectoryControl this[int index] { get { return (DirectoryControl)List[index]; } set { List[index] = value; } }

		public int Add(DirectoryControl control) { return List.Add(control); }

		public void AddRange(DirectoryControl[] controls) { foreach (var c in controls) Add(c); }

		public void AddRange(DirectoryControlCollection controlCollection) { foreach (DirectoryControl c in controlCollection) Add(c); }

		public bool Contains(DirectoryControl value) { return List.Contains(value); }

		public int IndexOf(DirectoryControl value) { return List.IndexOf(value); }

		public void Remove(DirectoryControl value) { List.Remove(value); }
	}

	public class ShowDeletedControl : DirectoryControl
	{
		public ShowDeletedControl() : base("1.2.840.113556.1.4.417", null, true, true) { }
	}

	public class SecurityDescriptorFlagControl : DirectoryControl
	{
		public SecurityDescriptorFlagControl() : this(SecurityMasks.None) { }

		public SecurityDescriptorFlagControl(SecurityMasks masks) : base("1.2.840.113556.1.4.801", null, true, true) { SecurityMasks = masks; }

		public SecurityMasks SecurityMasks { get; set; }
	}

	public class SortKey
	{
		public SortKey() { }

		public SortKey(string attributeName, string matchingRule, bool reverseOrder)
		{
			AttributeName = attributeName;
			MatchingRule = matchingRule;
			ReverseOrder = reverseOrder;
		}

		public string AttributeName { get; set; }

		public string MatchingRule { get; set; }

		public bool ReverseOrder { get; set; }
	}

	public class SortRequestControl : DirectoryControl
	{
		public SortRequestControl(params SortKey[] sortKeys) : base("1.2.840.113556.1.4.473", null, true, true) { SortKeys = sortKeys; }

		public SortRequestControl(string attributeName, bool reverseOrder) : this(attributeName, null, reverseOrder) { }

		public SortRequestControl(string attributeName, string matchingRule, bool reverseOrder)
			: this(new SortKey(attributeName, matchingRule, reverseOrder)) { }

		public SortKey[] SortKeys { get; set; }
	}

	public class PageResultRequestControl : DirectoryControl
	{
		public PageResultRequestControl() : this(512) { }

		public PageResultRequestControl(int pageSize) : base("1.2.840.113556.1.4.319", null, true, true) { PageSize = pageSize; Cookie = new byte[0]; }

		public PageResultRequestControl(byte[] cookie) : this(512) { Cookie = cookie; }

		public int PageSize { get; set; }

		public byte[] Cookie { get; set; }
	}

	public class PageResultResponseControl : DirectoryControl
	{
		internal PageResultResponseControl(int count, byte[] cookie) : base("1.2.840.113556.1.4.319", null, true, true)
		{
			TotalCount = count;
			Cookie = cookie;
		}

		public byte[] Cookie { get; private set; }

		public int TotalCount { get; private set; }
	}
}
