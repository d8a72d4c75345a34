/*
 * Numeric event identifiers; Windows service start errors use 1.
 */
namespace GalteMex.ActiveDirectory.WCF.WindowsService
{
    public static class EventIds
    {
        public const int GALTEMEX_AUTHENTICATION_WINDOWS_SERVICE_START_ERROR = 1;
    }
}
