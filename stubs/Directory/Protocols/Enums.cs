// Stand-in for System.DirectoryServices.Protocols (Mono's throws NotImplementedException): its enumerations.
using System;

namespace System.DirectoryServices.Protocols
{
	public enum AuthType { Negotiate = 2 }

	public enum SearchScope { Base = 0, OneLevel = 1, Subtree = 2 }

	public enum DirectoryAttributeOperation { Add = 0, Delete = 1, Replace = 2 }

	public enum PartialResultProcessing { NoPartialResultSupport = 0 }

	[Flags]
	public enum ReferralChasingOptions { None = 0, All = 0x60 }

	[Flags]
	public enum SecurityMasks { None = 0, Owner = 1, Group = 2, Dacl = 4, Sacl = 8 }

	[Flags]
	public enum LocatorFlags : long { DirectoryServicesRequired = 0x10, GCRequired = 0x40, WriteableRequired = 0x1000 }

	// The codes the callers name, and those the stand-in directory answers with (005 logs their names).
	public enum ResultCode
	{
		Success = 0, ProtocolError = 2, SizeLimitExceeded = 4, NoSuchAttribute = 16, AttributeOrValueExists = 20, NoSuchObject = 32,
		InvalidDNSyntax = 34, UnwillingToPerform = 53, ObjectClassViolation = 65, NotAllowedOnNonLeaf = 66, EntryAlreadyExists = 68
	}
}
