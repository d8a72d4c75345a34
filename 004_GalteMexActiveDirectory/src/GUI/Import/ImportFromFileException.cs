/*
 * Exception for failures while importing tokens from a file; each constructor either takes a ready
 * message or builds one with String.Format, and some also wrap the exception that caused the
 * failure.
 */
using System;
using System.Linq;
using GalteMex.ActiveDirectory.Library;

namespace GalteMex.ActiveDirectory.GUI.Import
{
	/// <summary>
	/// Error while importing tokens from a file.
	/// </summary>
	[Serializable]
	public class ImportFromFileException : System.ApplicationException
	{
		public ImportFromFileException(string formatString, params object[] args) : base(String.Format(formatString, args))
		{
		}
		
		public ImportFromFileException(string error) : base(error)
		{
		}
		
		public ImportFromFileException(Exception inner, string formatString, params object[] args) : base(String.Format(formatString, args), inner)
		{
		}
		
		public ImportFromFileException(Exception inner, string error) : base(error, inner)
		{
		}
		
		public ImportFromFileException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
		}
	}
}
