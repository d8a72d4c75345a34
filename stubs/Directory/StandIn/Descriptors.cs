// Directory stand-in: nTSecurityDescriptor values as the server keeps them (binary self-relative descriptors),
// the default descriptor of a new object, and the parts an SD-flags control selects for reads and writes.
// ACLs are stored, not enforced.
using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DirectoryStandIn
{
	internal static class Descriptors
	{
		public const int Owner = 1, Group = 2, Dacl = 4, Sacl = 8, All = 15;

		/// <summary>Owner of objects that have no descriptor stored (the seed's): BUILTIN\Administrators.</summary>
		public const string AdminsSid = "S-1-5-32-544";

		public static byte[] Default(string ownerSid)
		{
			var owner = new SecurityIdentifier(ownerSid);
			var sd = new RawSecurityDescriptor(ControlFlags.SelfRelative | ControlFlags.DiscretionaryAclPresent, owner, owner, null, new RawAcl(GenericAcl.AclRevisionDS, 0));
			return Bytes(sd);
		}

		/// <summary>The descriptor with only the parts named by flags (what a read with SD flags returns).</summary>
		public static byte[] Select(byte[] sd, int flags)
		{
			return (flags & All) == All ? (byte[])sd.Clone() : Merge(null, sd, flags);
		}

		/// <summary>Takes the parts named by flags from the written descriptor and the others from the old one.</summary>
		public static byte[] Merge(byte[] old, byte[] written, int flags)
		{
			var w = new RawSecurityDescriptor(written, 0);
			RawSecurityDescriptor o = old == null ? null : new RawSecurityDescriptor(old, 0);
			SecurityIdentifier owner = (flags & Owner) != 0 ? w.Owner : o?.Owner;
			SecurityIdentifier group = (flags & Group) != 0 ? w.Group : o?.Group;
			RawSecurityDescriptor daclFrom = (flags & Dacl) != 0 ? w : o, saclFrom = (flags & Sacl) != 0 ? w : o;
			ControlFlags cf = ControlFlags.SelfRelative;
			if (daclFrom != null) cf |= daclFrom.ControlFlags & (ControlFlags.DiscretionaryAclPresent | ControlFlags.DiscretionaryAclProtected | ControlFlags.DiscretionaryAclAutoInherited | ControlFlags.DiscretionaryAclDefaulted);
			if (saclFrom != null) cf |= saclFrom.ControlFlags & (ControlFlags.SystemAclPresent | ControlFlags.SystemAclProtected | ControlFlags.SystemAclAutoInherited | ControlFlags.SystemAclDefaulted);
			return Bytes(new RawSecurityDescriptor(cf, owner, group, saclFrom?.SystemAcl, daclFrom?.DiscretionaryAcl));
		}

		static byte[] Bytes(RawSecurityDescriptor sd)
		{
			var b = new byte[sd.BinaryLength];
			sd.GetBinaryForm(b, 0);
			return b;
		}

		/// <summary>Whether the DACL grants one of the SIDs write access to all properties (used for
		/// allowedAttributesEffective of non-administrators).</summary>
		public static bool GrantsWrite(byte[] sd, System.Collections.Generic.ICollection<string> sids)
		{
			if (sd == null) return false;
			RawAcl dacl = new RawSecurityDescriptor(sd, 0).DiscretionaryAcl;
			if (dacl == null) return true;
			foreach (GenericAce ace in dacl)
			{
				var k = ace as KnownAce;
				if (k == null || ace.AceType != AceType.AccessAllowed && ace.AceType != AceType.AccessAllowedObject) continue;
				var oa = ace as ObjectAce;
				if (oa != null && (oa.ObjectAceFlags & ObjectAceFlags.ObjectAceTypePresent) != 0) continue;
				if ((k.AccessMask & 0x20) != 0 && (ace.AceFlags & AceFlags.InheritOnly) == 0 && sids.Contains(k.SecurityIdentifier.Value))
					return true;
			}
			return false;
		}
	}
}
