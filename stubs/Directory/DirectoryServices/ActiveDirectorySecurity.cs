// Stand-in for System.DirectoryServices.ActiveDirectorySecurity and its access/audit rules (Mono's editing
// methods throw NotImplementedException); built on mscorlib's DirectoryObjectSecurity, which works on Mono.
using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace System.DirectoryServices
{
	public class ActiveDirectorySecurity : DirectoryObjectSecurity
	{
		public ActiveDirectorySecurity() { }

		public override Type AccessRightType { get { return typeof(ActiveDirectoryRights); } }

		public override Type AccessRuleType { get { return typeof(ActiveDirectoryAccessRule); } }

		public override Type AuditRuleType { get { return typeof(ActiveDirectoryAuditRule); } }

		public void AddAccessRule(ActiveDirectoryAccessRule rule) { base.AddAccessRule(rule); }

		public void SetAccessRule(ActiveDirectoryAccessRule rule) { base.SetAccessRule(rule); }

		public void ResetAccessRule(ActiveDirectoryAccessRule rule) { base.ResetAccessRule(rule); }

		public bool RemoveAccessRule(ActiveDirectoryAccessRule rule) { return base.RemoveAccessRule(rule); }

		public void RemoveAccessRuleSpecific(ActiveDirectoryAccessRule rule) { base.RemoveAccessRuleSpecific(rule); }

		/// <summary>Removes every rule of the identity with this type, whatever its rights.</summary>
		public void RemoveAccess(IdentityReference identity, AccessControlType type)
		{
			RemoveAccessRuleAll(new ActiveDirectoryAccessRule(identity, ActiveDirectoryRights.GenericRead, type, ActiveDirectorySecurityInheritance.None));
		}

		public void AddAuditRule(ActiveDirectoryAuditRule rule) { base.AddAuditRule(rule); }

		public void SetAuditRule(ActiveDirectoryAuditRule rule) { base.SetAuditRule(rule); }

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

		internal static ActiveDirectorySecurityInheritance Inheritance(InheritanceFlags f, PropagationFlags p)
		{
			if ((f & InheritanceFlags.ContainerInherit) == 0) return ActiveDirectorySecurityInheritance.None;
			bool only = (p & PropagationFlags.InheritOnly) != 0, noProp = (p & PropagationFlags.NoPropagateInherit) != 0;
			return only ? (noProp ? ActiveDirectorySecurityInheritance.Children : ActiveDirectorySecurityInheritance.Descendents)
				: (noProp ? ActiveDirectorySecurityInheritance.SelfAndChildren : ActiveDirectorySecurityInheritance.All);
		}
	}

	public class ActiveDirectoryAccessRule : ObjectAccessRule
	{
		public ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights adRights, AccessControlType type)
			: this(identity, adRights, type, Guid.Empty, ActiveDirectorySecurityInheritance.None, Guid.Empty) { }

		public ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights adRights, AccessControlType type, Guid objectType)
			: this(identity, adRights, type, objectType, ActiveDirectorySecurityInheritance.None, Guid.Empty) { }

		public ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights adRights, AccessControlType type, ActiveDirectorySecurityInheritance inheritanceType)
			: this(identity, adRights, type, Guid.Empty, inheritanceType, Guid.Empty) { }

		public ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights adRights, AccessControlType type, Guid objectType, ActiveDirectorySecurityInheritance inheritanceType)
			: this(identity, adRights, type, objectType, inheritanceType, Guid.Empty) { }

		public ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights adRights, AccessControlType type, ActiveDirectorySecurityInheritance inheritanceType, Guid inheritedObjectType)
			: this(identity, adRights, type, Guid.Empty, inheritanceType, inheritedObjectType) { }

		public ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights adRights, AccessControlType type, Guid objectType, ActiveDirectorySecurityInheritance inheritanceType, Guid inheritedObjectType)
			: this(identity, (int)adRights, type, objectType, false, ActiveDirectorySecurity.Flags(inheritanceType), ActiveDirectorySecurity.Propagation(inheritanceType), inheritedObjectType) { }

		internal ActiveDirectoryAccessRule(IdentityReference identity, int accessMask, AccessControlType type, Guid objectType, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, Guid inheritedObjectType)
			: base(identity, accessMask, isInherited, inheritanceFlags, propagationFlags, objectType, inheritedObjectType, type) { }

		public ActiveDirectoryRights ActiveDirectoryRights { get { return (ActiveDirectoryRights)AccessMask; } }

		public ActiveDirectorySecurityInheritance InheritanceType { get { return ActiveDirectorySecurity.Inheritance(InheritanceFlags, PropagationFlags); } }
	}

	public class ActiveDirectoryAuditRule : ObjectAuditRule
	{
		public ActiveDirectoryAuditRule(IdentityReference identity, ActiveDirectoryRights adRights, AuditFlags auditFlags)
			: this(identity, adRights, auditFlags, Guid.Empty, ActiveDirectorySecurityInheritance.None, Guid.Empty) { }

		public ActiveDirectoryAuditRule(IdentityReference identity, ActiveDirectoryRights adRights, AuditFlags auditFlags, ActiveDirectorySecurityInheritance inheritanceType)
			: this(identity, adRights, auditFlags, Guid.Empty, inheritanceType, Guid.Empty) { }

		public ActiveDirectoryAuditRule(IdentityReference identity, ActiveDirectoryRights adRights, AuditFlags auditFlags, Guid objectType, ActiveDirectorySecurityInheritance inheritanceType, Guid inheritedObjectType)
			: this(identity, (int)adRights, auditFlags, objectType, false, ActiveDirectorySecurity.Flags(inheritanceType), ActiveDirectorySecurity.Propagation(inheritanceType), inheritedObjectType) { }

		internal ActiveDirectoryAuditRule(IdentityReference identity, int accessMask, AuditFlags auditFlags, Guid objectType, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, Guid inheritedObjectType)
			: base(identity, accessMask, isInherited, inheritanceFlags, propagationFlags, objectType, inheritedObjectType, auditFlags) { }

		public ActiveDirectoryRights ActiveDirectoryRights { get { return (ActiveDirectoryRights)AccessMask; } }
	}
}
