/*
 * Shared small types: a delegate taking a security identifier, a struct bundling one access
 * entry's identity, allow-or-deny type, directory rights and a GUID, a domain-context interface,
 * and an enum of group actions.
 */
using GalteMex.ActiveDirectory.Library;
using GalteMex.ActiveDirectory.Library.Licensing;
using System;
using System.ComponentModel;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace GalteMex.ActiveDirectory.Library
{
    public delegate void AlterPermissionDelegate(SecurityIdentifier trustee);

    public struct PermissionHolder
    {
        public IdentityReference identity;
        public AccessControlType type;
        public ActiveDirectoryRights permissions;
        public Guid objectGUID;
    }

    /// <summary>
    /// Implementers raise PropertyChanged so that observers see changes, including changes to the
    /// settable AdminInstance.
    /// </summary>
    public interface IDomainContext
    {
        string DnsName { get; }
        Guid DomainGUID { get; }

        bool IsEnabledForGalteMex { get; }

        string NetbiosName { get; }

        GalteMexInstance AdminInstance { get; set; }        

        event PropertyChangedEventHandler PropertyChanged;
    }
        
    public enum GroupActionType { ALWAYS_ALLOW, ALWAYS_DENY, WINDOWS_AUTH, GALTEMEX, ALWAYS_PROXY, GALTEMEX_WA, WA_GALTEMEX};
}
