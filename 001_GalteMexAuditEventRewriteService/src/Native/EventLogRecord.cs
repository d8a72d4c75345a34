using System;
using System.Diagnostics;
using System.Xml.Serialization;


namespace GalteMex.EventCollectorService.Native
{
	/// <summary>
	/// One record of a classic event log: the fields of an EVENTLOGRECORD that the audit service reads.
	/// Public settable properties and a public constructor, since a failing record is XML serialised
	/// into the error event.
	/// </summary>
	public class EventLogRecord
	{
		public uint RecordNumber { get; set; }

		/// <summary>
		/// Seconds since 1970-01-01 UTC.
		/// </summary>
		public uint TimestampGenerated { get; set; }

		/// <summary>
		/// Local time.
		/// </summary>
		public DateTime TimeGenerated { get; set; }

		public long EventId { get; set; }

		public EventLogEntryType EventType { get; set; }

		/// <summary>
		/// Binary SID of the account the log names, or null when the record has none.
		/// </summary>
		public byte[] UserSID { get; set; }

		/// <summary>
		/// The insertion strings.
		/// </summary>
		public string[] Strings { get; set; }

		/// <summary>
		/// Insertion string i.
		/// </summary>
		[XmlIgnore]
		public string this[int i]
		{
			get { return Strings[i]; }
		}

		public EventLogRecord()
		{
			Strings = new string[0];
		}

		public override string ToString()
		{
			return string.Format("record {0} event {1} {2} at {3:yyyy-MM-dd HH:mm:ss} ({4}): [{5}]",
				RecordNumber, EventId, EventType, TimeGenerated, TimestampGenerated,
				string.Join("|", Strings ?? new string[0]));
		}
	}
}
