using System;


namespace GalteMex.EventCollectorService.Native
{
	/// <summary>
	/// A record the collector has read: its record number and its time generated (seconds since 1970 UTC).
	/// </summary>
	public class CurrentEventLogPosition
	{
		internal readonly uint Timestamp;

		public uint LastRecordNumber { get; private set; }

		public DateTime LastTimeGenerated
		{
			get { return NativeLogCollector.Epoch.AddSeconds(Timestamp).ToLocalTime(); }
		}

		public CurrentEventLogPosition(uint recordNumber, uint timestamp)
		{
			LastRecordNumber = recordNumber;
			Timestamp = timestamp;
		}
	}
}
