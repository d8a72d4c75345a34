/*
 * Holds a fixed table of directory schema identifiers as public string constants, one per
 * attribute or property set, on a class with no fields, methods or instance state. Each value is a
 * GUID in its hyphenated 36-character text form, so callers that need a System.Guid can pass it to
 * Guid.Parse. The table falls into two groups: galtemex-prefixed entries, and unprefixed entries
 * named after standard directory attributes. Nothing here runs or changes at run time; callers
 * read a value by its constant name.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.DirectoryServices.ActiveDirectory;
using System.Security.Principal;

namespace GalteMex.ActiveDirectory.Library
{
    /// <summary>
    /// Every member is const, so the compiler copies each value into any assembly that references
    /// it. Changing a value here reaches a caller only after that caller is rebuilt against this
    /// class.
    /// </summary>
    public class SetupHelper
    {
        #region Constants

        #region LDAP Schema Attribute Identifier (GUID) constants

        /// <summary>
        /// Each constant is named after an attribute, followed by the _GUID suffix. Keep every
        /// value unique across the whole table, because two names sharing one identifier could not
        /// be told apart by GUID.
        /// </summary>
        public const string galtemexLastUsedCounter_GUID   = "ffeae6de-2639-de47-bbb3-23041b731b0e";
        public const string galtemexLastUsedCounter64_GUID = "5b4f89dc-2927-6044-a1ee-9dd606390f56";
        public const string galtemexDriftSteps_GUID        = "ca946999-11ff-104f-a1c4-ceaead46ade7";
        public const string galtemexTimeLastAuthenticated_GUID = "2c5eec62-32c3-f447-8818-ae2e49f958e3";
        public const string galtemexBlob_GUID              = "afeef501-e8c1-b047-a2c5-53b655e01d43";
        public const string galtemexReasonDisabled_GUID    = "c34e9667-2b31-e44b-87e4-05e126fd88ef";
        public const string galtemexInstallationResult_GUID = "7b9f9664-417c-4a4d-ac00-4a634b626720";
        public const string galtemexPIN_GUID = "82cbce3f-8a1d-764c-a8ef-9281797c15ba";
        public const string galtemexAutoAssignment_GUID     = "6aa729f5-9722-4647-8780-486d30e6fb95";
        public const string galtemexIsSample_GUID           = "6bb75df3-194e-a940-8481-4d303b029529";
        public const string galtemexCustomerId_GUID         = "f0d11992-df08-854a-b6b6-a4259c115f46";
        public const string galtemexCryptoType_GUID = "a100c54a-9ead-f24e-bb24-d7c82955a6f2";
        public const string galtemexKeyLength_GUID  = "b7066d59-e930-5347-9219-d4ce9a458b9e";
        public const string galtemexMultiUserID_GUID = "3f646bce-5f1e-0441-a599-566eb6f48172";
        public const string galtemexLicensingStatus_GUID = "e9653c43-9c22-8d43-a0a8-ac5b05495405";
        /// <summary>
        /// uSNChanged sits among the galtemex entries but has no prefix, like the names in the
        /// group further down.
        /// </summary>
        public const string uSNChanged_GUID         = "bf967a6f-0de6-11d0-a285-00aa003049e2";
        public const string galtemexLatestHeartbeatInfo_GUID = "26d4321f-ee9c-c34e-804a-05931791a3bc";
        /// <summary>
        /// These two entries are named as property sets rather than single attributes, so each
        /// identifier covers a set instead of one field.
        /// </summary>
        public const string propsetTokenInformation_GUID = "12032779-9e81-435a-b2f3-121ab2467055";
        public const string propsetOperatorWritable_GUID = "97138b55-9868-455f-b457-f630f909225b";
        public const string galtemexUserID_GUID = "bc457a93-a4fd-144a-a8ec-14e258514dd7";
        public const string galtemexAssignmentTime_GUID = "ee1abb36-8ca3-e740-96b6-04f636b4773b";
        public const string galtemexYubiKeyToken_GUID = "19199728-ae90-2d4b-92d5-dc85f01a7552";
        public const string galtemexSAEToken_GUID = "9b4a3e75-a0e9-1d46-88f4-c3e5d6515722";
        public const string galtemexActivatedMobileSoftToken_GUID = "e66a7ab1-4e78-ad47-b568-8e9b063d7ae9";
        public const string mobileSoftToken_GUID  = "19ca1f19-c9d5-b443-ae17-a3243e5b3013";
        public const string galtemexExtraData_GUID = "747b6c25-00c2-584d-a6b0-4d1a68910383";
        public const string galtemexPublicKey_GUID = "62b4956a-4c9f-714d-b9a6-672086996785";
        public const string galtemexDescription_GUID = "0f8d66c1-63d3-4042-9df7-b8b55ca58321";
        public const string galtemexNote_GUID = "6cb2de29-328d-4447-8d85-fba1b587c610";
        public const string galtemexTOTPToken_GUID = "b15c0bc9-1953-0f47-aece-5d46b0b83a98";
        public const string galtemexMutualMutator_GUID = "1adf37c6-b47a-6643-aff4-fdd407b44a4d";
        public const string galtemexMutualMutatorEnabled_GUID = "d987f8be-9e16-314b-8431-a7088875a44b";
        public const string galtemexMutalMutatorExpiry_GUID = "5c6b5310-0e44-9343-a67e-3918643b3146";
        public const string galtemexTimeStep_GUID = "5979bfa3-9255-064c-b3e4-5cf69fe592a3";
        public const string galtemexEpoch_GUID = "998338e2-85fb-d04f-a684-44f902f988f1";
        public const string galtemexSerialNumber_GUID = "88d24edd-bd8a-1c48-a1b3-f8b567a7c4b3";
        public const string galtemexPasswordProtected_GUID = "d37c4811-f6ed-d548-90aa-b232a569e947";

        /// <summary>
        /// This group names standard directory attributes, such as name, objectClass and member,
        /// rather than galtemex-specific ones.
        /// </summary>
        public const string name_GUID         = "bf967a0e-0de6-11d0-a285-00aa003049e2";
        public const string objectClass_GUID  = "bf9679e5-0de6-11d0-a285-00aa003049e2";
        public const string objectCategory_GUID = "26d97369-6070-11d1-a9c6-0000f80367c1";
        public const string objectGUID_GUID   = "bf9679e7-0de6-11d0-a285-00aa003049e2";
        public const string distinguishedName_GUID = "bf9679e4-0de6-11d0-a285-00aa003049e2";
        public const string otherWellKnownObjects_GUID = "1ea64e5d-ac0f-11d2-90df-00c04fd91ab1";
        public const string whenChanged_GUID = "bf967a77-0de6-11d0-a285-00aa003049e2";
        public const string systemFlags_GUID = "e0fa1e62-9b45-11d0-afdd-00c04fd930c9";
        public const string ncName_GUID = "bf9679d6-0de6-11d0-a285-00aa003049e2";
        public const string objectSid_GUID = "bf9679e8-0de6-11d0-a285-00aa003049e2";
        /// <summary>
        /// All values are lower-case hyphenated text, the same as Guid.ToString() in its default D
        /// format. For example, comparing Guid.Parse(member_GUID).ToString() with member_GUID works
        /// as a plain ordinal string compare.
        /// </summary>
        public const string member_GUID = "bf9679c0-0de6-11d0-a285-00aa003049e2";

        #endregion
        #endregion
    }
}
