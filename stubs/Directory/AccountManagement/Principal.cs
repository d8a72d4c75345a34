// Stand-in for System.DirectoryServices.AccountManagement principals: users and groups of the stand-in domain,
// found by identity (GroupPrincipal.FindByIdentity) or by example (PrincipalSearcher with a UserPrincipal).
using System.Text;
using DirectoryStandIn;

namespace System.DirectoryServices.AccountManagement
{
	public abstract partial class Principal : IDisposable
	{
		protected Principal() { }

		internal PrincipalContext Context;

		public Guid? Guid { get; internal set; }

		public string Name { get; set; }

		public string SamAccountName { get; set; }

		internal string Dn;

		internal void From(Entry e)
		{
			Dn = e.Dn;
			Name = e.First("name");
			SamAccountName = e.First("sAMAccountName");
			Guid = e.Has("objectGUID") ? new Guid(e.FirstBytes("objectGUID")) : (Guid?)null;
		}

		internal static string Escape(string v)
		{
			var sb = new StringBuilder();
			foreach (char c in v) sb.Append("*()\\\0".IndexOf(c) >= 0 ? "\\" + ((int)c).ToString("x2") : c.ToString());
			return sb.ToString();
		}

		internal static string Escape(byte[] v)
		{
			var sb = new StringBuilder();
			foreach (byte b in v) sb.Append('\\').Append(b.ToString("x2"));
			return sb.ToString();
		}

		/// <summary>
		/// An empty body here. The library's Principal.Dispose releases the directory objects the
		/// principal holds.
		/// </summary>
		public void Dispose() { }
	}

	public class UserPrincipal : Principal
	{
		public UserPrincipal(PrincipalContext context) { Context = context; }

		public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
		{
			Entry e = Find(context, "(&(objectCategory=person)(objectClass=user)", identityType, identityValue);
			if (e == null) return null;
			var u = new UserPrincipal(context);
			u.From(e);
			return u;
		}

		/// <summary>Sets the user's password (the one ValidateCredentials and binds check).</summary>
		public void SetPassword(string newPassword)
		{
			var mod = new Mod { Op = 2, Name = "unicodePwd", Values = { System.Text.Encoding.Unicode.GetBytes("\"" + newPassword + "\"") }, Binary = true };
			try { Context.Session.Modify(Dn, new[] { mod }, Descriptors.All); }
			catch (LdapError ex) { throw new PrincipalException(ex.ServerMessage, ex); }
		}
	}

	public class GroupPrincipal : Principal
	{
		public GroupPrincipal(PrincipalContext context) { Context = context; }

		public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
		{
			Entry e = Find(context, "(&(objectClass=group)", identityType, identityValue);
			if (e == null) return null;
			var g = new GroupPrincipal(context);
			g.From(e);
			return g;
		}
	}

	public abstract partial class Principal
	{
		internal static Entry Find(PrincipalContext context, string classFilter, IdentityType identityType, string identityValue)
		{
			string clause;
			switch (identityType)
			{
				case IdentityType.Guid: clause = "objectGUID=" + Escape(new Guid(identityValue).ToByteArray()); break;
				case IdentityType.Sid: clause = "objectSid=" + Escape(Codec.Sid(identityValue)); break;
				case IdentityType.DistinguishedName: clause = "distinguishedName=" + Escape(identityValue); break;
				case IdentityType.Name: clause = "name=" + Escape(identityValue); break;
				case IdentityType.UserPrincipalName: clause = "userPrincipalName=" + Escape(identityValue); break;
				default: clause = "sAMAccountName=" + Escape(identityValue); break;
			}
			return context.FindOne(classFilter + "(" + clause + "))");
		}
	}

	public class PrincipalSearcher : IDisposable
	{
		readonly Principal q;

		public PrincipalSearcher(Principal queryFilter) { q = queryFilter; }

		/// <summary>The first principal like QueryFilter (its set properties must match), or null.</summary>
		public Principal FindOne()
		{
			string cls = q is GroupPrincipal ? "(objectClass=group)" : "(&(objectCategory=person)(objectClass=user))";
			var f = new StringBuilder("(&" + cls);
			if (q.SamAccountName != null) f.Append("(sAMAccountName=").Append(Principal.Escape(q.SamAccountName)).Append(')');
			if (q.Name != null) f.Append("(name=").Append(Principal.Escape(q.Name)).Append(')');
			Entry e = q.Context.FindOne(f.Append(')').ToString());
			if (e == null) return null;
			Principal p = q is GroupPrincipal ? (Principal)new GroupPrincipal(q.Context) : new UserPrincipal(q.Context);
			p.From(e);
			return p;
		}

		public void Dispose() { }
	}
}
