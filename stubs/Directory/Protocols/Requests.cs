// Stand-in for the System.DirectoryServices.Protocols requests: search, add, modify, delete, modify DN, extended.
using System.Collections.Specialized;

namespace System.DirectoryServices.Protocols
{
	public abstract class DirectoryRequest
	{
		readonly DirectoryControlCollection controls = new DirectoryControlCollection();

		public DirectoryControlCollection Controls { get { return controls; } }
	}

	public class SearchRequest : DirectoryRequest
	{
		readonly StringCollection attributes = new StringCollection();

		public SearchRequest() { Scope = SearchScope.Subtree; }

		public SearchRequest(string distinguishedName, string ldapFilter, SearchScope searchScope, params string[] attributeList)
		{
			DistinguishedName = distinguishedName;
			Filter = ldapFilter;
			Scope = searchScope;
			if (attributeList != null) attributes.AddRange(attributeList);
		}

		public string DistinguishedName { get; set; }

		/// <summary>
		/// Any object is taken here; .NET's Filter accepts only a string or an XmlDocument and
		/// throws on others.
		/// </summary>
		public object Filter { get; set; }

		public SearchScope Scope { get; set; }

		public int SizeLimit { get; set; }

		public StringCollection Attributes { get { return attributes; } }
	}

	public class AddRequest : DirectoryRequest
	{
		readonly DirectoryAttributeCollection attributes = new DirectoryAttributeCollection();

		public AddRequest() { }

		public AddRequest(string distinguishedName, params DirectoryAttribute[] attributes)
		{
			DistinguishedName = distinguishedName;
			if (attributes != null) foreach (var a in attributes) this.attributes.Add(a);
		}

		public AddRequest(string distinguishedName, string objectClass)
		{
			DistinguishedName = distinguishedName;
			attributes.Add(new DirectoryAttribute("objectClass", objectClass));
		}

		public string DistinguishedName { get; set; }

		public DirectoryAttributeCollection Attributes { get { return attributes; } }
	}

	public class ModifyRequest : DirectoryRequest
	{
		readonly DirectoryAttributeModificationCollection modifications = new DirectoryAttributeModificationCollection();

		public ModifyRequest() { }

		public ModifyRequest(string distinguishedName, params DirectoryAttributeModification[] modifications)
		{
			DistinguishedName = distinguishedName;
			if (modifications != null) foreach (var m in modifications) this.modifications.Add(m);
		}

		public ModifyRequest(string distinguishedName, DirectoryAttributeOperation operation, string attributeName, params object[] values)
		{
			DistinguishedName = distinguishedName;
			var mod = new DirectoryAttributeModification { Name = attributeName, Operation = operation };
			if (values != null) foreach (object v in values) mod.Add(v);
			modifications.Add(mod);
		}

		public string DistinguishedName { get; set; }

		public DirectoryAttributeModificationCollection Modifications { get { return modifications; } }
	}

	public class DeleteRequest : DirectoryRequest
	{
		public DeleteRequest(string distinguishedName) { DistinguishedName = distinguishedName; }

		public string DistinguishedName { get; set; }
	}

	public class ModifyDNRequest : DirectoryRequest
	{
		public ModifyDNRequest(string distinguishedName, string newParentDistinguishedName, string newName)
		{
			DistinguishedName = distinguishedName;
			NewParentDistinguishedName = newParentDistinguishedName;
			NewName = newName;
			DeleteOldRdn = true;
		}

		public string DistinguishedName { get; set; }

		public string NewParentDistinguishedName { get; set; }

		public string NewName { get; set; }

		public bool DeleteOldRdn { get; set; }
	}

	public class ExtendedRequest : DirectoryRequest
	{
		/// <summary>
		/// .NET's ExtendedRequest also carries a RequestValue; this stub has no place for one.
		/// </summary>
		public ExtendedRequest(string requestName) { RequestName = requestName; }

		public string RequestName { get; set; }
	}
}
