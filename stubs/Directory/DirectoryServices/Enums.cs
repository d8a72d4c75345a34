// Stand-in for System.DirectoryServices (Mono's throws NotImplementedException for the parts the code uses):
// its enumerations.
using System;

namespace System.DirectoryServices
{
	[Flags]
	public enum AuthenticationTypes
	{
		/// <summary>
		/// Only two of the real flags are defined in this stub.
		/// </summary>
		Secure = 1, ServerBind = 512
	}

	public enum SearchScope { Base = 0, OneLevel = 1, Subtree = 2 }

	[Flags]
	public enum SecurityMasks { None = 0, Owner = 1, Group = 2, Dacl = 4, Sacl = 8 }

	[Flags]
	public enum ActiveDirectoryRights
	{
		/// <summary>
		/// GenericExecute, GenericWrite and Synchronize of the real enum are not defined in this
		/// stub.
		/// </summary>
		CreateChild = 1, DeleteChild = 2, ListChildren = 4, Self = 8, ReadProperty = 16, WriteProperty = 32, DeleteTree = 64,
		ListObject = 128, ExtendedRight = 256, Delete = 65536, ReadControl = 131072, GenericRead = 131220,
		WriteDacl = 262144, WriteOwner = 524288, GenericAll = 983551, AccessSystemSecurity = 16777216
	}

	public enum ActiveDirectorySecurityInheritance { None = 0, All = 1, Descendents = 2, SelfAndChildren = 3, Children = 4 }
}
