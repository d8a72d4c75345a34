using System.DirectoryServices;
using System.Runtime.InteropServices;


namespace GalteMex.ActiveDirectory.Library {


    /// <summary>
    /// Helpers on System.DirectoryServices entries, kept apart from the Protocols helpers because
    /// the two APIs don't mix easily.
    /// </summary>
    public static class DirectoryEntryExtensionMethods
    {

        // It seems to me that there normally be a simple FindOne method on DirectoryEntry that returns null if it
        // doesn't find anything instead of throwing exceptions, but despite extensive searching if there's some
        // way to get such a method I can't find it.
        //
        // Anyway, this provides an extension method that throws what may seem a weird range of exceptions, but which
        // is derived from what actually happens. In testing it turns out you get exceptions with different messages,
        // codes and stack traces in different contexts for different things - it was pretty chaotic to find out for
        // sure what really happened and what we could safely operate on. This is the way it is now, which at least
        // hopefully covers a reasonable set of cases. There could well be other cases and this may in time need more
        // tweaks.
        //
        // Right noww if anything surprising happens other than exceptions with these codes, those exceptions will
        // propagate up as they did before without this being in place.
        //
        // An alternative would have been to use SearchResultEntry which comes from LdapConnection but that sits on
        // System.DirectoryServices.Protocols not System.DirectoryServices and unfortunately the two APIs are disjoint
        // enough that using both at once is very awkward. So it's simpler to use this for now.

        public static DirectoryEntry FindOrReturnNull(this DirectoryEntry entry, string rdn)
        {
            try
            {
                return entry.Children.Find(rdn);
            }
            catch (COMException ex)
            {
                // The cast reinterprets the negative HRESULT as unsigned so it can be compared
                // against the hex constants below.
                uint uErr = (uint)ex.ErrorCode;
                // Only these three codes turn into null; any other COM error or non-COM exception
                // still propagates to the caller.
                if (uErr == 0x80072030 // means can't find that object - observed when trying to get particular user objects from a container
                    || uErr == 0x80070003 // path not found
                    || uErr == 0x800708AC) // group not found
                { return null; }
                else { throw; }
            }
        }
    }
}
