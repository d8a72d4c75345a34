// Stand-in for System.DirectoryServices (Mono's throws NotImplementedException for the parts the code uses):
// its enumerations.
using System;

namespace System.DirectoryServices
{
	[Flags]
	public enum AuthenticationTypes
	{
		None = 0, Secure = 1, Encryption = 2, SecureSocketsLayer = 2, ReadonlyServer = 4, Anonymous = 16, FastBind = 32,
		Signing = 64, Sealing = 128, Delegation = 256, ServerBind = 512
	}

	public enum SearchScope { Base = 0, OneLevel = 1, Subtree = 2 }

	[Flags]
	public enum SecurityMasks { None = 0, Owner = 1, Group = 2, Dacl = 4, Sacl = 8 }

	[Flags]
	public enum ActiveDirectoryRights
	{
		CreateChild = 1, DeleteChild = 2, ListChildren = 4, Self = 8, ReadProperty = 16, WriteProperty = 32, DeleteTree = 64,
		ListObject = 128, ExtendedRight = 256, Delete = 65536, ReadControl = 131072, GenericExecute = 131076, GenericWrite = 131112,
		GenericRead = 131220, WriteDacl = 262144, WriteOwner = 524288, GenericAll = 983551, Synchronize = 1048576,
		AccessSystemSecurity = 16777216
	}

	public enum ActiveDirectorySecurityInheritance { None = 0, All = 1, Descendents = 2, SelfAndChildren = 3, Children = 4 }
}
