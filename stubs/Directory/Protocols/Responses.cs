// Stand-in for the System.DirectoryServices.Protocols responses and search result entries.
using System.Collections;

namespace System.DirectoryServices.Protocols
{
	public abstract class DirectoryResponse
	{
		internal DirectoryResponse(ResultCode code, string errorMessage, string matchedDN, DirectoryControl[] controls)
		{
			ResultCode = code;
			ErrorMessage = errorMessage;
			MatchedDN = matchedDN;
			this.controls = controls ?? new DirectoryControl[0];
		}

		readonly DirectoryControl[] controls;

		public virtual DirectoryControl[] Controls { get { return (DirectoryControl[])controls.Clone(); } }

		public virtual ResultCode ResultCode { get; private set; }

		public virtual string ErrorMessage { get; private set; }

		public virtual string MatchedDN { get; private set; }

		public virtual Uri[] Referral { get { return new Uri[0]; } }

		public string RequestId { get; internal set; }
	}

	public class SearchResponse : DirectoryResponse
	{
		internal SearchResponse(ResultCode code, string errorMessage, string matchedDN, DirectoryControl[] controls, SearchResultEntryCollection entries)
			: base(code, errorMessage, matchedDN, controls)
		{
			Entries = entries ?? new SearchResultEntryCollection();
		}

		public SearchResultEntryCollection Entries { get; private set; }
	}

	public class AddResponse : DirectoryResponse
	{
		internal AddResponse(ResultCode code, string errorMessage, string matchedDN) : base(code, errorMessage, matchedDN, null) { }
	}

	public class ModifyResponse : DirectoryResponse
	{
		internal ModifyResponse(ResultCode code, string errorMessage, string matchedDN) : base(code, errorMessage, matchedDN, null) { }
	}

	public class DeleteResponse : DirectoryResponse
	{
		internal DeleteResponse(ResultCode code, string errorMessage, string matchedDN) : base(code, errorMessage, matchedDN, null) { }
	}

	public class ModifyDNResponse : DirectoryResponse
	{
		internal ModifyDNResponse(ResultCode code, string errorMessage, string matchedDN) : base(code, errorMessage, matchedDN, null) { }
	}

	public class ExtendedResponse : DirectoryResponse
	{
		internal ExtendedResponse(ResultCode code, string errorMessage, string name, byte[] value) : base(code, errorMessage, null, null)
		{
			ResponseName = name;
			this.value = value;
		}

		readonly byte[] value;

		public string ResponseName { get; private set; }

		public byte[] ResponseValue { get { return value == null ? null : (byte[])value.Clone(); } }
	}

	public class SearchResultEntry
	{
		internal SearchResultEntry(string dn)
		{
			DistinguishedName = dn;
			Attributes = new SearchResultAttributeCollection();
		}

		public string DistinguishedName { get; private set; }

		public SearchResultAttributeCollection Attributes { get; private set; }

		public DirectoryControl[] Controls { get { return new DirectoryControl[0]; } }
	}

	public class SearchResultEntryCollection : ReadOnlyCollectionBase
	{
		internal SearchResultEntryCollection() { }

		public SearchResultEntry this[int index] { get { return (SearchResultEntry)InnerList[index]; } }

		public bool Contains(SearchResultEntry value) { return InnerList.Contains(value); }

		public int IndexOf(SearchResultEntry value) { return InnerList.IndexOf(value); }

		public void CopyTo(SearchResultEntry[] values, int index) { InnerList.CopyTo(values, index); }

		internal void Add(SearchResultEntry e) { InnerList.Add(e); }
	}
}
