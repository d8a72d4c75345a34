// Stand-in for the System.DirectoryServices.Protocols responses and search result entries.
using System.Collections;

namespace System.DirectoryServices.Protocols
{
	/// <summary>
	/// This stub keeps no matched DN, referrals or request ID, which .NET's responses also carry.
	/// </summary>
	public abstract class DirectoryResponse
	{
		readonly DirectoryControl[] controls;

		internal DirectoryResponse(ResultCode code, string errorMessage, DirectoryControl[] controls)
		{
			ResultCode = code;
			ErrorMessage = errorMessage;
			this.controls = controls ?? new DirectoryControl[0];
		}

		public virtual DirectoryControl[] Controls { get { return (DirectoryControl[])controls.Clone(); } }

		public virtual ResultCode ResultCode { get; private set; }

		public virtual string ErrorMessage { get; private set; }
	}

	/// <summary>
	/// Search references, which .NET lists in References, are not kept here.
	/// </summary>
	public class SearchResponse : DirectoryResponse
	{
		internal SearchResponse(ResultCode code, string errorMessage, DirectoryControl[] controls, SearchResultEntryCollection entries)
			: base(code, errorMessage, controls)
		{
			Entries = entries ?? new SearchResultEntryCollection();
		}

		public SearchResultEntryCollection Entries { get; private set; }
	}

	public class AddResponse : DirectoryResponse
	{
		internal AddResponse(ResultCode code, string errorMessage) : base(code, errorMessage, null) { }
	}

	public class ModifyResponse : DirectoryResponse
	{
		internal ModifyResponse(ResultCode code, string errorMessage) : base(code, errorMessage, null) { }
	}

	public class DeleteResponse : DirectoryResponse
	{
		internal DeleteResponse(ResultCode code, string errorMessage) : base(code, errorMessage, null) { }
	}

	public class ModifyDNResponse : DirectoryResponse
	{
		internal ModifyDNResponse(ResultCode code, string errorMessage) : base(code, errorMessage, null) { }
	}

	public class ExtendedResponse : DirectoryResponse
	{
		readonly byte[] value;

		internal ExtendedResponse(ResultCode code, string errorMessage, byte[] value) : base(code, errorMessage, null) { this.value = value; }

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
	}

	public class SearchResultEntryCollection : ReadOnlyCollectionBase
	{
		internal SearchResultEntryCollection() { }

		public SearchResultEntry this[int index] { get { return (SearchResultEntry)InnerList[index]; } }

		internal void Add(SearchResultEntry e) { InnerList.Add(e); }
	}
}
