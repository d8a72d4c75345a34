/*
 * Public constants for the four licensing web pages.
 */
namespace GalteMex.ActiveDirectory.Library.Licensing
{
    public static class LicenseWebsiteUrls
    {
        /// <summary>
        /// The LicensingStatus constructor sets ActionUrl from its own string literals, not from
        /// these constants.
        /// </summary>
        public const string ACTIVATION_PACK = "http://www.token-vendor.example/activation-pack";
        public const string DEMO_ACTIVATION_PACK = "http://www.token-vendor.example/demo-activation-pack";
        public const string RENEW_LICENSE = "http://www.token-vendor.example/renew-license";
        public const string UPGRADE_LICENSE = "http://www.token-vendor.example/order-form";
    }
}
