// Stand-in for System.DirectoryServices.Protocols directory controls: show-deleted, SD flags, server-side sort,
// paged results (request and response).
using System.Collections;

namespace System.DirectoryServices.Protocols
{
	public class DirectoryControl
	{
		/// <summary>
		/// Only the type is kept here; .NET also keeps the value, IsCritical and ServerSide.
		/// </summary>
		public DirectoryControl(string type, byte[] value, bool isCritical, bool serverSide) { Type = type; }

		public string Type { get; private set; }
	}

	public class DirectoryControlCollection : CollectionBase
	{
		public DirectoryControlCollection() { }

		public int Add(DirectoryControl control) { return List.Add(control); }

		public void AddRange(DirectoryControlCollection controlCollection) { foreach (DirectoryControl c in controlCollection) Add(c); }
	}

	public class ShowDeletedControl : DirectoryControl
	{
		public ShowDeletedControl() : base("1.2.840.113556.1.4.417", null, true, true) { }
	}

	public class SecurityDescriptorFlagControl : DirectoryControl
	{
		public SecurityDescriptorFlagControl(SecurityMasks masks) : base("1.2.840.113556.1.4.801", null, true, true) { SecurityMasks = masks; }

		public SecurityMasks SecurityMasks { get; set; }
	}

	public class SortRequestControl : DirectoryControl
	{
		internal readonly string attribute;
		internal readonly bool reverse;

		public SortRequestControl(string attributeName, bool reverseOrder) : base("1.2.840.113556.1.4.473", null, true, true)
		{
			attribute = attributeName;
			reverse = reverseOrder;
		}
	}

	public class PageResultRequestControl : DirectoryControl
	{
		/// <summary>
		/// An internal field here; .NET exposes the page size as PageSize.
		/// </summary>
		internal readonly int pageSize;

		public PageResultRequestControl(int pageSize) : base("1.2.840.113556.1.4.319", null, true, true) { this.pageSize = pageSize; Cookie = new byte[0]; }

		public byte[] Cookie { get; set; }
	}

	public class PageResultResponseControl : DirectoryControl
	{
		internal PageResultResponseControl(byte[] cookie) : base("1.2.840.113556.1.4.319", null, true, true) { Cookie = cookie; }

		public byte[] Cookie { get; private set; }
	}
}
