// Stand-in for System.DirectoryServices.ActiveDirectorySecurity and its access/audit rules (Mono's editing
// methods throw NotImplementedException); built on mscorlib's DirectoryObjectSecurity, which works on Mono.
using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace System.DirectoryServices
{
	/// <summary>
	/// Of the real class's rule-editing methods, only AddAccessRule and RemoveAccess are public in
	/// this stub. SetAccessRule, RemoveAccessRule, ModifyAccessRule and the audit-rule methods are
	/// not defined, because the base class keeps its own versions protected.
	/// </summary>
	public class ActiveDirectorySecurity : DirectoryObjectSecurity
	{
		public ActiveDirectorySecurity() { }

		public override Type AccessRightType { get { return typeof(ActiveDirectoryRights); } }

		public override Type AccessRuleType { get { return typeof(ActiveDirectoryAccessRule); } }

		public override Type AuditRuleType { get { return typeof(ActiveDirectoryAuditRule); } }

		public void AddAccessRule(ActiveDirectoryAccessRule rule) { base.AddAccessRule(rule); }

		/// <summary>Removes every rule of the identity with this type, whatever its rights.</summary>
		public void RemoveAccess(IdentityReference identity, AccessControlType type)
		{
			RemoveAccessRuleAll(new ActiveDirectoryAccessRule(identity, ActiveDirectoryRights.GenericRead, type, ActiveDirectorySecurityInheritance.None));
		}

		/// <summary>As on Windows, SIDs that do not translate stay SIDs (Mono's translation throws for them); the
		/// stand-in domain's accounts translate to DOMAIN\name.</summary>
		public new AuthorizationRuleCollection GetAccessRules(bool includeExplicit, bool includeInherited, Type targetType)
		{
			AuthorizationRuleCollection rules = base.GetAccessRules(includeExplicit, includeInherited, typeof(SecurityIdentifier));
			if (targetType == typeof(SecurityIdentifier)) return rules;
			var result = new AuthorizationRuleCollection();
			foreach (ActiveDirectoryAccessRule r in rules)
				result.AddRule(new ActiveDirectoryAccessRule(Account((SecurityIdentifier)r.IdentityReference), (int)r.ActiveDirectoryRights, r.AccessControlType, r.ObjectType, r.IsInherited, r.InheritanceFlags, r.PropagationFlags, r.InheritedObjectType));
			return result;
		}

		static IdentityReference Account(SecurityIdentifier sid)
		{
			try { return sid.Translate(typeof(NTAccount)); }
			catch (Exception) { }
			string name = DirectoryStandIn.Store.Run(d => DirectoryStandIn.Identity.AccountName(d, sid.Value));
			return name != null ? new NTAccount(name) : (IdentityReference)sid;
		}

		public override AccessRule AccessRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
		{
			return new ActiveDirectoryAccessRule(identityReference, accessMask, type, Guid.Empty, isInherited, inheritanceFlags, propagationFlags, Guid.Empty);
		}

		public override AccessRule AccessRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type, Guid objectGuid, Guid inheritedObjectGuid)
		{
			return new ActiveDirectoryAccessRule(identityReference, accessMask, type, objectGuid, isInherited, inheritanceFlags, propagationFlags, inheritedObjectGuid);
		}

		public override AuditRule AuditRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags flags)
		{
			return new ActiveDirectoryAuditRule(identityReference, accessMask, flags, Guid.Empty, isInherited, inheritanceFlags, propagationFlags, Guid.Empty);
		}

		public override AuditRule AuditRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags flags, Guid objectGuid, Guid inheritedObjectGuid)
		{
			return new ActiveDirectoryAuditRule(identityReference, accessMask, flags, objectGuid, isInherited, inheritanceFlags, propagationFlags, inheritedObjectGuid);
		}

		internal static InheritanceFlags Flags(ActiveDirectorySecurityInheritance t)
		{
			return t == ActiveDirectorySecurityInheritance.None ? InheritanceFlags.None : InheritanceFlags.ContainerInherit;
		}

		internal static PropagationFlags Propagation(ActiveDirectorySecurityInheritance t)
		{
			switch (t)
			{
				case ActiveDirectorySecurityInheritance.Descendents: return PropagationFlags.InheritOnly;
				case ActiveDirectorySecurityInheritance.SelfAndChildren: return PropagationFlags.NoPropagateInherit;
				case ActiveDirectorySecurityInheritance.Children: return PropagationFlags.InheritOnly | PropagationFlags.NoPropagateInherit;
				default: return PropagationFlags.None;
			}
		}
	}

	public class ActiveDirectoryAccessRule : ObjectAccessRule
	{
		public ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights adRights, AccessControlType type, ActiveDirectorySecurityInheritance inheritanceType)
			: this(identity, adRights, type, Guid.Empty, inheritanceType, Guid.Empty) { }

		public ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights adRights, AccessControlType type, Guid objectType, ActiveDirectorySecurityInheritance inheritanceType)
			: this(identity, adRights, type, objectType, inheritanceType, Guid.Empty) { }

		public ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights adRights, AccessControlType type, Guid objectType, ActiveDirectorySecurityInheritance inheritanceType, Guid inheritedObjectType)
			: this(identity, (int)adRights, type, objectType, false, ActiveDirectorySecurity.Flags(inheritanceType), ActiveDirectorySecurity.Propagation(inheritanceType), inheritedObjectType) { }

		internal ActiveDirectoryAccessRule(IdentityReference identity, int accessMask, AccessControlType type, Guid objectType, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, Guid inheritedObjectType)
			: base(identity, accessMask, isInherited, inheritanceFlags, propagationFlags, objectType, inheritedObjectType, type) { }

		public ActiveDirectoryRights ActiveDirectoryRights { get { return (ActiveDirectoryRights)AccessMask; } }
	}

	public class ActiveDirectoryAuditRule : ObjectAuditRule
	{
		public ActiveDirectoryAuditRule(IdentityReference identity, ActiveDirectoryRights adRights, AuditFlags auditFlags, ActiveDirectorySecurityInheritance inheritanceType)
			: this(identity, (int)adRights, auditFlags, Guid.Empty, false, ActiveDirectorySecurity.Flags(inheritanceType), ActiveDirectorySecurity.Propagation(inheritanceType), Guid.Empty) { }

		internal ActiveDirectoryAuditRule(IdentityReference identity, int accessMask, AuditFlags auditFlags, Guid objectType, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, Guid inheritedObjectType)
			: base(identity, accessMask, isInherited, inheritanceFlags, propagationFlags, objectType, inheritedObjectType, auditFlags) { }
	}
}
