// Stand-in for System.DirectoryServices.DirectoryServicesCOMException: the error ADSI reports, with the HRESULT
// of the LDAP failure (e.g. 0x80072030 for "There is no such object on the server.").
using System.Runtime.InteropServices;
using DirectoryStandIn;

namespace System.DirectoryServices
{
	[Serializable]
	public class DirectoryServicesCOMException : COMException
	{
		internal DirectoryServicesCOMException(string message, int hresult) : base(message, hresult) { }

		/// <summary>The ADSI error for a stand-in server error.</summary>
		internal static COMException From(LdapError e)
		{
			int win32;
			string text;
			switch (e.Code)
			{
				case 32: win32 = 0x2030; text = "There is no such object on the server."; break;
				case 68: win32 = 0x2071; text = "The object already exists."; break;
				case 66: win32 = 0x2015; text = "The directory service can perform the requested operation only on a leaf object."; break;
				case 20: win32 = 0x200D; text = "The specified directory service attribute or value already exists."; break;
				case 16: win32 = 0x200C; text = "The specified directory service attribute or value does not exist."; break;
				case 34: win32 = 0x2032; text = "An invalid dn syntax has been specified."; break;
				case 49: win32 = 0x52E; text = "The user name or password is incorrect."; break;
				case 81: win32 = 0x203A; text = "The server is not operational."; break;
				case 87: win32 = 0x203B; text = "The search filter is incorrect."; break;
				case 65: win32 = 0x2014; text = "An attempt was made to modify an object to include an illegal attribute."; break;
				default: win32 = 0x2035; text = "The server is unwilling to process the request."; break;
			}
			return new DirectoryServicesCOMException(text, unchecked((int)0x80070000) | win32);
		}
	}
}
