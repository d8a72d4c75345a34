using System;

namespace GalteMex.ActiveDirectory.Library
{
    /// <summary>
    /// groupType bits of a directory group (the ADS_GROUP_TYPE_ENUM values). Setup combines the
    /// two below for its roles; PermissionsHelper writes the same sum as the literal -2147483646.
    /// </summary>
    [Flags]
    public enum GroupTypeFlags
    {
        ADS_GROUP_TYPE_GLOBAL_GROUP = 0x00000002,
        ADS_GROUP_TYPE_SECURITY_ENABLED = unchecked((int)0x80000000)
    }
}
