/*
 * Holds the fixed identifiers the library uses to find its objects in Active Directory.
 * DomainContext.AdminInstance looks up a domain's SCP in otherWellKnownObjects by the current GUID
 * first and then by the older one, and its setter writes or removes only the current GUID.
 */
using System;

namespace GalteMex.ActiveDirectory.Library
{
    public static class Constants
    {
        public static Guid GALTEMEX_WKGUID_DOMAIN_TO_SCP = new Guid("{BCAA4153-F5A9-5176-E18B-28B61A54B532}");
        /// <summary>
        /// Checked only when the current SCP GUID has no entry, so domains set up under the older
        /// GUID still resolve their admin point.
        /// </summary>
        public static Guid OLD_GALTEMEX_WKGUID_DOMAIN_TO_SCP = new Guid("{F028E04E-9B24-4336-AA0E-4963E53F33F0}");
        public static Guid GALTEMEX_WKGUID_DOMAIN_TO_FIRST_PARTITION = new Guid("{D284F193-41F0-4c48-B023-F85B8A80F430}");
        public static Guid GALTEMEX_WKGUID_TOKENS_CONTAINER = new Guid("{D5089AD5-A5D2-41df-BE3B-1141DBC16007}");

        public static readonly string SoftTokenKek = "Soft Tokens KEK";
        public static readonly string SoftTokenKsk = "Soft Tokens KSK";
        public static readonly string SoftTokenCik = "Soft Tokens CID Keypair";

        /// <summary>
        /// Each DN built here ends in a comma, so it is a relative prefix and not a complete DN
        /// until a naming-context suffix is appended.
        /// </summary>
        public static readonly string SoftTokenKekDn = String.Format("CN={0},CN=Keys,CN=GalteMex,CN=Services,", SoftTokenKek);
        public static readonly string SoftTokenKskDn = String.Format("CN={0},CN=Keys,CN=GalteMex,CN=Services,", SoftTokenKsk);
        public static readonly string SoftTokenCikDn = String.Format("CN={0},CN=Keys,CN=GalteMex,CN=Services,", SoftTokenCik);

        public static readonly string SoftTokenEnc = "Soft Tokens ENC Keypair";
        public static readonly string SoftTokenSig = "Soft Tokens SIG Keypair";
        public static readonly string SoftTokenSvk = "Soft Tokens SVK";
        public static readonly string SoftTokenDek = "Soft Tokens DEK";

        public static readonly string SoftTokenEncDn = String.Format("CN={0},CN=Keys,CN=GalteMex,CN=Services,", SoftTokenEnc);
        public static readonly string SoftTokenSigDn = String.Format("CN={0},CN=Keys,CN=GalteMex,CN=Services,", SoftTokenSig);
        public static readonly string SoftTokenSvkDn = String.Format("CN={0},CN=Keys,CN=GalteMex,CN=Services,", SoftTokenSvk);
        public static readonly string SoftTokenDekDn = String.Format("CN={0},CN=Keys,CN=GalteMex,CN=Services,", SoftTokenDek);
    }
}
