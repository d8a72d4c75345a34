// Stand-in for System.DirectoryServices.Protocols (Mono's throws NotImplementedException): its enumerations.
using System;

namespace System.DirectoryServices.Protocols
{
	public enum AuthType { Anonymous = 0, Basic = 1, Negotiate = 2, Ntlm = 3, Digest = 4, Sicily = 5, Dpa = 6, Msn = 7, External = 8, Kerberos = 9 }

	public enum SearchScope { Base = 0, OneLevel = 1, Subtree = 2 }

	public enum DirectoryAttributeOperation { Add = 0, Delete = 1, Replace = 2 }

	public enum PartialResultProcessing { NoPartialResultSupport = 0, ReturnPartialResults = 1, ReturnPartialResultsAndNotifyCallback = 2 }

	[Flags]
	public enum ReferralChasingOptions { None = 0, Subordinate = 0x20, External = 0x40, All = 0x60 }

	[Flags]
	public enum SecurityMasks { None = 0, Owner = 1, Group = 2, Dacl = 4, Sacl = 8 }

	[Flags]
	public enum LocatorFlags : long
	{
		None = 0, ForceRediscovery = 0x1, DirectoryServicesRequired = 0x10, DirectoryServicesPreferred = 0x20, GCRequired = 0x40,
		PdcRequired = 0x80, IPRequired = 0x200, KdcRequired = 0x400, TimeServerRequired = 0x800, WriteableRequired = 0x1000,
		GoodTimeServerPreferred = 0x2000, AvoidSelf = 0x4000, OnlyLdapNeeded = 0x8000, IsFlatName = 0x10000, IsDnsName = 0x20000,
		ReturnDnsName = 0x40000000, ReturnFlatName = 0x80000000
	}

	public enum ResultCode
	{
		Success = 0, OperationsError = 1, ProtocolError = 2, TimeLimitExceeded = 3, SizeLimitExceeded = 4, CompareFalse = 5,
		CompareTrue = 6, AuthMethodNotSupported = 7, StrongAuthRequired = 8, ReferralV2 = 9, Referral = 10, AdminLimitExceeded = 11,
		UnavailableCriticalExtension = 12, ConfidentialityRequired = 13, SaslBindInProgress = 14, NoSuchAttribute = 16,
		UndefinedAttributeType = 17, InappropriateMatching = 18, ConstraintViolation = 19, AttributeOrValueExists = 20,
		InvalidAttributeSyntax = 21, NoSuchObject = 32, AliasProblem = 33, InvalidDNSyntax = 34, AliasDereferencingProblem = 36,
		InappropriateAuthentication = 48, InsufficientAccessRights = 50, Busy = 51, Unavailable = 52, UnwillingToPerform = 53,
		LoopDetect = 54, SortControlMissing = 60, OffsetRangeError = 61, NamingViolation = 64, ObjectClassViolation = 65,
		NotAllowedOnNonLeaf = 66, NotAllowedOnRdn = 67, EntryAlreadyExists = 68, ObjectClassModificationsProhibited = 69,
		ResultsTooLarge = 70, AffectsMultipleDsas = 71, VirtualListViewError = 76, Other = 80
	}
}
