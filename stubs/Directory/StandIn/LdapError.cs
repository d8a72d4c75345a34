// Directory stand-in: an LDAP error result of the server (result code plus AD's diagnostic text), which the
// API layers turn into the .NET exceptions of System.DirectoryServices(.Protocols).
using System;

namespace DirectoryStandIn
{
	internal sealed class LdapError : Exception
	{
		public const int ServerDown = 81, InvalidCredentials = 49;

		public readonly int Code;
		public readonly string ServerMessage;

		public LdapError(int code, string serverMessage) : base(serverMessage)
		{
			Code = code;
			ServerMessage = serverMessage;
		}

		public static LdapError NoSuchObject(string dn)
		{
			// The best-match text names the DN that was asked for; AD names the deepest ancestor
			// of it that exists.
			return new LdapError(32, "0000208D: NameErr: DSID-03100241, problem 2001 (NO_OBJECT), data 0, best match of:\n\t'" + dn + "'\n");
		}

		public static LdapError Exists(string dn)
		{
			return new LdapError(68, "00002071: UpdErr: DSID-030502F1, problem 6005 (ENTRY_EXISTS), data 0\n");
		}

		public static LdapError NonLeaf()
		{
			return new LdapError(66, "00002015: UpdErr: DSID-031A1254, problem 6003 (CANT_ON_NON_LEAF), data 0\n");
		}

		public static LdapError ValueExists(string attr)
		{
			return new LdapError(20, "00002083: AtrErr: DSID-03151904, #1:\n\t0: 00002083: DSID-03151904, problem 1006 (ATT_OR_VALUE_EXISTS), data 0, Att 0 (" + attr + ")\n");
		}

		public static LdapError NoSuchAttribute(string attr)
		{
			return new LdapError(16, "00002085: AtrErr: DSID-03152D2C, #1:\n\t0: 00002085: DSID-03152D2C, problem 1001 (NO_ATTRIBUTE_OR_VAL), data 0, Att 0 (" + attr + ")\n");
		}

		public static LdapError Unwilling(string why)
		{
			return new LdapError(53, "00000057: LdapErr: DSID-0C090D8A, comment: " + why + ", data 0, v4563\n");
		}

		public static LdapError BadDn(string dn)
		{
			return new LdapError(34, "00002081: NameErr: DSID-03050F42, problem 2003 (BAD_ATT_SYNTAX), data 0, best match of:\n\t'" + dn + "'\n");
		}
	}
}
