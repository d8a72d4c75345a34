// Stand-in for the System.DirectoryServices.Protocols exceptions: a non-success result is a
// DirectoryOperationException carrying the response; bind and connection failures are LdapExceptions.
namespace System.DirectoryServices.Protocols
{
	[Serializable]
	public class DirectoryException : Exception
	{
		public DirectoryException(string message) : base(message) { }
	}

	[Serializable]
	public class DirectoryOperationException : DirectoryException
	{
		[NonSerialized] readonly DirectoryResponse response;

		public DirectoryOperationException(DirectoryResponse response, string message) : base(message) { this.response = response; }

		public DirectoryResponse Response { get { return response; } }

		/// <summary>The message .NET gives for a result code.</summary>
		internal static string Text(int code)
		{
			switch (code)
			{
				case 2: return "A protocol error occurred.";
				case 4: return "The size limit was exceeded";
				case 16: return "The attribute does not exist.";
				case 20: return "The attribute exists or the value has been assigned.";
				case 32: return "The object does not exist.";
				case 34: return "The distinguished name contains invalid syntax.";
				case 49: return "The supplied credential is invalid.";
				case 53: return "The server is unwilling to process the request.";
				case 65: return "An object class violation occurred.";
				case 66: return "The operation is not allowed on a non-leaf object.";
				case 68: return "The object already exists.";
				case 81: return "The LDAP server is unavailable.";
				case 87: return "The search filter is invalid.";
				default: return "An unknown error occurred.";
			}
		}
	}

	[Serializable]
	public class LdapException : DirectoryException
	{
		/// <summary>
		/// This stub keeps no partial results; .NET's LdapException also carries them in
		/// PartialResults.
		/// </summary>
		public LdapException(int errorCode, string message, string serverErrorMessage) : base(message)
		{
			ErrorCode = errorCode;
			ServerErrorMessage = serverErrorMessage;
		}

		public int ErrorCode { get; private set; }

		public string ServerErrorMessage { get; private set; }
	}
}
