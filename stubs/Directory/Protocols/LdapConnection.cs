// Stand-in for System.DirectoryServices.Protocols.LdapConnection: binds to one of the stand-in directory's
// servers (by host:port, or the locator's answer for no server) and carries out requests on it, in-process.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using DirectoryStandIn;

namespace System.DirectoryServices.Protocols
{
	public abstract class DirectoryConnection
	{
		internal NetworkCredential credential;

		public virtual NetworkCredential Credential { set { credential = value; } }

		public virtual TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);

		internal LdapDirectoryIdentifier identifier;

		public abstract DirectoryResponse SendRequest(DirectoryRequest request);
	}

	/// <summary>
	/// The options are only stored here and change nothing; .NET applies each one to the underlying
	/// connection when it is set.
	/// </summary>
	public class LdapSessionOptions
	{
		internal LdapSessionOptions() { ProtocolVersion = 3; ReferralChasing = ReferralChasingOptions.All; }

		public int ProtocolVersion { get; set; }

		public ReferralChasingOptions ReferralChasing { get; set; }

		public bool Sealing { get; set; }

		public bool Signing { get; set; }

		public LocatorFlags LocatorFlag { get; set; }
	}

	public class LdapConnection : DirectoryConnection, IDisposable
	{
		readonly LdapSessionOptions options = new LdapSessionOptions();
		Session session;

		public LdapConnection(string server) : this(new LdapDirectoryIdentifier(server, false, false), null, AuthType.Negotiate) { }

		public LdapConnection(LdapDirectoryIdentifier identifier, NetworkCredential credential, AuthType authType)
		{
			this.identifier = identifier ?? new LdapDirectoryIdentifier(null, false, false);
			this.credential = credential;
			AuthType = authType;
		}

		/// <summary>
		/// The authentication type is kept but never used when binding here; .NET binds with the
		/// method it names.
		/// </summary>
		public AuthType AuthType { get; set; }

		public LdapSessionOptions SessionOptions { get { return options; } }

		public void Bind()
		{
			string host = identifier.Servers.FirstOrDefault();
			int port = identifier.PortNumber;
			if (host != null && host.LastIndexOf(':') > 0 && host.IndexOf(':') == host.LastIndexOf(':'))
			{
				port = int.Parse(host.Substring(host.IndexOf(':') + 1));
				host = host.Substring(0, host.IndexOf(':'));
			}
			if (port == 389 && (options.LocatorFlag & LocatorFlags.GCRequired) != 0) port = 3268;
			try { session = Session.Open(host, port, credential); }
			catch (LdapError e) { throw new LdapException(e.Code, DirectoryOperationException.Text(e.Code), e.ServerMessage); }
		}

		public override DirectoryResponse SendRequest(DirectoryRequest request) { return SendRequest(request, Timeout); }

		/// <summary>
		/// The request timeout is not applied here; .NET fails the request once it runs out.
		/// </summary>
		DirectoryResponse SendRequest(DirectoryRequest request, TimeSpan requestTimeout)
		{
			if (request == null) throw new ArgumentNullException("request");
			if (session == null) Bind();
			DirectoryResponse r = Execute(request);
			if (r.ResultCode != ResultCode.Success)
				throw new DirectoryOperationException(r, DirectoryOperationException.Text((int)r.ResultCode));
			return r;
		}

		public IAsyncResult BeginSendRequest(DirectoryRequest request, PartialResultProcessing partialMode, AsyncCallback callback, object state)
		{
			return BeginSendRequest(request, Timeout, partialMode, callback, state);
		}

		public IAsyncResult BeginSendRequest(DirectoryRequest request, TimeSpan requestTimeout, PartialResultProcessing partialMode, AsyncCallback callback, object state)
		{
			Task<DirectoryResponse> t = Task.Factory.StartNew(_ => SendRequest(request, requestTimeout), state);
			if (callback != null) t.ContinueWith(x => callback(x));
			return t;
		}

		public DirectoryResponse EndSendRequest(IAsyncResult asyncResult)
		{
			var t = (Task<DirectoryResponse>)asyncResult;
			try { return t.Result; }
			catch (AggregateException ae)
			{
				ExceptionDispatchInfo.Capture(ae.InnerException).Throw();
				throw;
			}
		}

		public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }

		/// <summary>
		/// Disposing only drops the session here, so a later request binds again; .NET throws
		/// ObjectDisposedException after Dispose.
		/// </summary>
		protected virtual void Dispose(bool disposing) { session = null; }

		/// <summary>Runs a request on the bound server and builds the response .NET would give.</summary>
		DirectoryResponse Execute(DirectoryRequest request)
		{
			var search = request as SearchRequest;
			string dn = null;
			try
			{
				if (search != null) return Search(search);
				var add = request as AddRequest;
				if (add != null)
				{
					dn = add.DistinguishedName;
					session.Add(dn, add.Attributes.Cast<DirectoryAttribute>().Select(a => a.ToAttr()).ToList());
					return new AddResponse(ResultCode.Success, "");
				}
				var mod = request as ModifyRequest;
				if (mod != null)
				{
					dn = mod.DistinguishedName;
					var mods = mod.Modifications.Cast<DirectoryAttributeModification>().Select(m =>
					{
						Attr a = m.ToAttr();
						return new Mod { Op = (int)m.Operation, Name = a.Name, Values = a.Values, Binary = a.Binary };
					}).ToList();
					session.Modify(dn, mods, SdFlags(request));
					return new ModifyResponse(ResultCode.Success, "");
				}
				var del = request as DeleteRequest;
				if (del != null)
				{
					dn = del.DistinguishedName;
					session.Delete(dn, request.Controls.Cast<DirectoryControl>().Any(c => c.Type == "1.2.840.113556.1.4.805"));
					return new DeleteResponse(ResultCode.Success, "");
				}
				var mdn = request as ModifyDNRequest;
				if (mdn != null)
				{
					dn = mdn.DistinguishedName;
					// DeleteOldRdn is not passed on here; .NET sends it with the request.
					session.ModifyDn(dn, mdn.NewParentDistinguishedName, mdn.NewName);
					return new ModifyDNResponse(ResultCode.Success, "");
				}
				var ext = request as ExtendedRequest;
				if (ext != null)
				{
					if (ext.RequestName == "1.3.6.1.4.1.4203.1.11.3")
						return new ExtendedResponse(ResultCode.Success, "", System.Text.Encoding.UTF8.GetBytes(session.WhoAmI()));
					return new ExtendedResponse(ResultCode.ProtocolError, "00000057: LdapErr: DSID-0C090E5A, comment: Unsupported extended operation\n", null);
				}
				throw new NotSupportedException(request.GetType().Name);
			}
			catch (LdapError e)
			{
				if (e.Code == LdapError.ServerDown || e.Code == 87)
					throw new LdapException(e.Code, DirectoryOperationException.Text(e.Code), e.ServerMessage);
				var code = (ResultCode)e.Code;
				if (search != null) return new SearchResponse(code, e.ServerMessage, null, null);
				if (request is AddRequest) return new AddResponse(code, e.ServerMessage);
				if (request is ModifyRequest) return new ModifyResponse(code, e.ServerMessage);
				if (request is DeleteRequest) return new DeleteResponse(code, e.ServerMessage);
				return new ModifyDNResponse(code, e.ServerMessage);
			}
		}

		static int SdFlags(DirectoryRequest request)
		{
			var c = request.Controls.OfType<SecurityDescriptorFlagControl>().FirstOrDefault();
			return c == null ? Descriptors.All : (int)c.SecurityMasks;
		}

		SearchResponse Search(SearchRequest r)
		{
			var a = new SearchArgs
			{
				Base = r.DistinguishedName,
				Filter = r.Filter as string,
				Scope = (int)r.Scope,
				Attrs = r.Attributes.Cast<string>().ToArray(),
				ShowDeleted = r.Controls.OfType<ShowDeletedControl>().Any(),
				SdFlags = SdFlags(r),
				SizeLimit = r.SizeLimit,
			};
			SortRequestControl sort = r.Controls.OfType<SortRequestControl>().FirstOrDefault();
			if (sort != null) { a.SortAttr = sort.attribute; a.SortReverse = sort.reverse; }
			PageResultRequestControl page = r.Controls.OfType<PageResultRequestControl>().FirstOrDefault();
			if (page != null) { a.PageSize = page.pageSize; a.Cookie = page.Cookie; }
			SearchOutcome o = session.Search(a);
			var entries = new SearchResultEntryCollection();
			foreach (Entry e in o.Entries)
			{
				var sre = new SearchResultEntry(e.Dn);
				foreach (Attr at in e.Attrs) sre.Attributes.Add(DirectoryAttribute.FromServer(at));
				entries.Add(sre);
			}
			var controls = new List<DirectoryControl>();
			if (page != null) controls.Add(new PageResultResponseControl(o.Cookie));
			return new SearchResponse(o.SizeLimitExceeded ? ResultCode.SizeLimitExceeded : ResultCode.Success, "", controls.ToArray(), entries);
		}
	}
}
