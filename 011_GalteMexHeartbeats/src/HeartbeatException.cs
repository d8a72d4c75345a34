using System;

namespace GalteMex.Heartbeats
{
	/// <summary>
	/// Exception class for Heartbeat class.
	/// </summary>
	[Serializable]
	public class HeartbeatException : ApplicationException
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="msg">message</param>
		public HeartbeatException(String msg)
			: base(msg)
		{
		}
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="msg">message</param>
		/// <param name="inner">inner exception</param>
		public HeartbeatException(String msg, Exception inner)
			: base(msg, inner)
		{
		}
	}
}
