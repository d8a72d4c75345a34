using GalteMex.ActiveDirectory.Library;
using log4net;

namespace GalteMex.ActiveDirectory.GUI
{
    /// <summary>
    /// What the current user may do, from the GalteMex roles the user is in. Full control implies
    /// every other permission.
    /// </summary>
    public class MTPermissions
    {
        public bool hasFullPermission;
        public bool hasImportPermission;
        public bool hasModifyContainerPermission;
        public bool hasModifyRolePermission;
        public bool hasSoftTokenPermission;
        public bool hasSetResetPINPermission;
    }

    public static class MTPerms
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(MTPerms));

        /// <summary>
        /// ORs the permissions of every role of the configuration set that the current user is a
        /// member of.
        /// </summary>
        public static MTPermissions get(GalteMexConfigurationSet configSet)
        {
            string adamPrefix = "LDAP://" + configSet.HostAndPort + "/";
            var granted = new bool[PermissionsHelper.strAvailablePermissions.Length];

            foreach (string role in configSet.Connection.GetAllRolesForCurrentUser(configSet))
            {
                bool[] rolePermissions = PermissionsHelper.GetPermissionsByRole(log, adamPrefix, role);
                for (int i = 0; i < granted.Length; i++)
                    granted[i] |= rolePermissions[i];
            }

            bool full = granted[(int)PermissionsHelper.AvailablePermissions.Full_Control];
            return new MTPermissions
            {
                hasFullPermission = full,
                hasImportPermission = full || granted[(int)PermissionsHelper.AvailablePermissions.Import],
                hasModifyContainerPermission = full || granted[(int)PermissionsHelper.AvailablePermissions.Modify_Containers],
                hasModifyRolePermission = full || granted[(int)PermissionsHelper.AvailablePermissions.Modify_RolesPermissions],
                hasSoftTokenPermission = full || granted[(int)PermissionsHelper.AvailablePermissions.Generate_Soft_Tokens],
                hasSetResetPINPermission = full || granted[(int)PermissionsHelper.AvailablePermissions.SetRemove_PIN],
            };
        }
    }
}
