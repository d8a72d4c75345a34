/*
 * Opens the registry keys under HKLM SOFTWARE\GalteMex\RADIUS plugin, creating any that are
 * absent; callers own the returned keys and must close them.
 */
using Microsoft.Win32;

namespace GalteMex.RADIUS.MMC
{
    static class Utils
    {
        public static RegistryKey GetPluginKey()
        {
            return Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GalteMex\RADIUS plugin", RegistryKeyPermissionCheck.ReadWriteSubTree);
        }

        public static RegistryKey GetStatusKey()
        {
            // Uses the ReadSubTree permission check, so the returned key is for reading.
            return Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GalteMex\RADIUS plugin\Status", RegistryKeyPermissionCheck.ReadSubTree);
        }

        public static RegistryKey GetPoliciesKey()
        {
            return Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GalteMex\RADIUS plugin\Policies", RegistryKeyPermissionCheck.ReadWriteSubTree);
        }
    }
}
