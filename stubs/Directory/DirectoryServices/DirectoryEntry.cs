// Stand-in for System.DirectoryServices.DirectoryEntry: an object of the stand-in directory reached by an ADSI
// path, with ADSI's property cache (loaded on first use, written by CommitChanges) and ObjectSecurity read from
// and written to nTSecurityDescriptor with the SD flags of Options.SecurityMasks.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.AccessControl;
using DirectoryStandIn;

namespace System.DirectoryServices
{
	public class DirectoryEntryConfiguration
	{
		internal DirectoryEntryConfiguration() { SecurityMasks = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl; }

		public SecurityMasks SecurityMasks { get; set; }
	}

	public class DirectoryEntry : Component
	{
		string path;
		AdsPath ads;
		Session session;
		PropertyCollection properties;
		ActiveDirectorySecurity security;
		readonly DirectoryEntryConfiguration options = new DirectoryEntryConfiguration();
		internal bool isNew;

		public DirectoryEntry() : this(null) { }

		public DirectoryEntry(string path) : this(path, null, null, AuthenticationTypes.Secure) { }

		public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
		{
			Path = path;
			Username = username;
			Password = password;
			AuthenticationType = authenticationType;
		}

		public string Path
		{
			get { return path ?? ""; }
			// Changing Path keeps any session already opened, so a new host or port in the path
			// takes effect only after Close. The real class unbinds when its path changes.
			set { path = value; ads = null; properties = null; security = null; }
		}

		public string Username { get; set; }

		public string Password { get; set; }

		public AuthenticationTypes AuthenticationType { get; set; }

		public DirectoryEntryConfiguration Options { get { return options; } }

		internal AdsPath Ads
		{
			get
			{
				if (ads == null)
				{
					ads = AdsPath.Parse(path);
					if (path == null) ads.Dn = DefaultNamingContext();
				}
				return ads;
			}
		}

		string DefaultNamingContext()
		{
			var o = Open().Search(new SearchArgs { Base = "", Scope = 0, Attrs = new[] { "defaultNamingContext" } });
			return o.Entries[0].First("defaultNamingContext") ?? "";
		}

		internal Session Open()
		{
			// AuthenticationType is never passed on, so Secure, ServerBind and any other flag have
			// no effect in this stub, while the real class binds according to them.
			if (session == null) session = (ads ?? AdsPath.Parse(path)).Open(Username, Password);
			return session;
		}

		/// <summary>The object's DN as the directory has it (extended DNs resolved once bound).</summary>
		internal string Dn { get { return Ads.Dn; } }

		public string Name
		{
			get
			{
				if (Ads.IsRootDse || Dn.Length == 0) return Ads.IsRootDse ? "rootDSE" : Ads.Host ?? "";
				Load(null);
				return DN.FirstRdn(Dn);
			}
		}

		public PropertyCollection Properties
		{
			get
			{
				if (properties == null) properties = new PropertyCollection(this);
				return properties;
			}
		}

		public DirectoryEntries Children { get { return new DirectoryEntries(this); } }

		internal DirectoryEntry Related(string dn)
		{
			return new DirectoryEntry(Ads.PathOf(dn), Username, Password, AuthenticationType);
		}

		/// <summary>Reads the object into the property cache (all attributes, or the named ones).</summary>
		internal void Load(string[] names)
		{
			if (isNew || (properties != null && properties.loaded && names == null)) return;
			var a = new SearchArgs { Base = Dn, Scope = 0, Attrs = names ?? new[] { "*" } };
			if (Ads.IsRootDse) { a.Base = ""; a.Attrs = names; }
			else if (Dn.Length == 0) { Properties.loaded = true; return; }
			SearchOutcome o;
			try { o = Open().Search(a); }
			catch (LdapError e) { throw DirectoryServicesCOMException.From(e); }
			if (o.Entries.Count == 0) throw DirectoryServicesCOMException.From(LdapError.NoSuchObject(Dn));
			Entry e0 = o.Entries[0];
			if (!Ads.IsRootDse && e0.Dn != Dn) { string p = Ads.PathOf(e0.Dn); path = p; ads = AdsPath.Parse(p); }
			Properties.Fill(e0, names == null);
		}

		public void RefreshCache(string[] propertyNames) { Load(propertyNames); }

		public ActiveDirectorySecurity ObjectSecurity
		{
			get
			{
				if (security == null)
				{
					security = new ActiveDirectorySecurity();
					if (!isNew)
					{
						SearchOutcome o;
						try { o = Open().Search(new SearchArgs { Base = Dn, Scope = 0, Attrs = new[] { "nTSecurityDescriptor" }, SdFlags = (int)options.SecurityMasks }); }
						catch (LdapError e) { throw DirectoryServicesCOMException.From(e); }
						byte[] sd = o.Entries.Count == 0 ? null : o.Entries[0].FirstBytes("nTSecurityDescriptor");
						if (sd != null) security.SetSecurityDescriptorBinaryForm(sd, AccessControlSections.All);
					}
				}
				return security;
			}
			set { security = value; }
		}

		public void CommitChanges()
		{
			try
			{
				Session s = Open();
				if (isNew)
				{
					s.Add(Dn, Properties.Changed().Select(p => AdsPath.ToAttr(p.PropertyName, p)).ToList());
					isNew = false;
				}
				else
				{
					var mods = Properties.Changed().Select(p => { Attr a = AdsPath.ToAttr(p.PropertyName, p); return new Mod { Op = 2, Name = a.Name, Values = a.Values, Binary = a.Binary }; }).ToList();
					if (mods.Count > 0) s.Modify(Dn, mods, Descriptors.All);
				}
				if (security != null)
					s.Modify(Dn, new[] { new Mod { Op = 2, Name = "nTSecurityDescriptor", Values = { security.GetSecurityDescriptorBinaryForm() }, Binary = true } }, (int)options.SecurityMasks);
			}
			catch (LdapError e) { throw DirectoryServicesCOMException.From(e); }
			properties = null;
		}

		/// <summary>Renames at once, as ADSI does (newName is "CN=...").</summary>
		public void Rename(string newName)
		{
			Load(null);
			string parentDn = DN.Parent(Dn);
			try { Open().ModifyDn(Dn, parentDn, newName); }
			catch (LdapError e) { throw DirectoryServicesCOMException.From(e); }
			Path = Ads.PathOf(DN.Child(DN.Format(newName), parentDn));
		}

		public void Close() { session = null; }

		protected override void Dispose(bool disposing)
		{
			session = null;
			base.Dispose(disposing);
		}

		public static bool Exists(string path)
		{
			try
			{
				using (var e = new DirectoryEntry(path)) e.Load(null);
				return true;
			}
			catch (DirectoryServicesCOMException ex) when (ex.ErrorCode == unchecked((int)0x80072030))
			{
				return false;
			}
		}
	}
}
