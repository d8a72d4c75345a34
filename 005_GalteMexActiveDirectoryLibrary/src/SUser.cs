/*
 * Holds a Windows user's SID together with a set of group SIDs. getCurrentUser fills it from the
 * current Windows identity and returns null instead of throwing when that fails.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace GalteMex.ActiveDirectory.Library
{
	public class SUser
	{
		public SecurityIdentifier userSID;
        public HashSet<SecurityIdentifier> groupSIDs;

        public SUser(SecurityIdentifier securityIdentifier, IdentityReferenceCollection identityReferenceCollection)
        {
            this.userSID = securityIdentifier;
            this.groupSIDs = new HashSet<SecurityIdentifier>();
            // Each reference is rebuilt by parsing its Value as SID text, so SID references work
            // but an account-name reference makes the constructor throw; duplicate groups collapse
            // in the set.
            foreach (var reference in identityReferenceCollection)
                groupSIDs.Add(new SecurityIdentifier(reference.Value));
        }

        /// <summary>
        /// Creates an SUser representing the current user under the security context
        /// </summary>
        /// <returns>The SUser representing the current user</returns>
        public static SUser getCurrentUser()
        {
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                SUser user = new SUser(identity.User, identity.Groups);
                return user;
            }
            catch (Exception)
            {
                return null;
            }            
        }
	}
}
