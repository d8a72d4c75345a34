/*
 * Enum choosing how a user is given: by GUID or by name.
 */
namespace GalteMex.ActiveDirectory.Library
{
    public enum UserDetailType { UD_GUID, UD_NAME }
}
