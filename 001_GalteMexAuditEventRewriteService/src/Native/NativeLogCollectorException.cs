using System;


namespace GalteMex.EventCollectorService.Native
{
	/// <summary>
	/// Thrown when the collector cannot seek to a record or read the log.
	/// </summary>
	public class NativeLogCollectorException : Exception
	{
		public NativeLogCollectorException(string message)
			: base(message)
		{
		}

		public NativeLogCollectorException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}
}
