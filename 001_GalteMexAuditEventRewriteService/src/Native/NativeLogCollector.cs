using System;
using System.Diagnostics;
using System.Security.Principal;


namespace GalteMex.EventCollectorService.Native
{
	/// <summary>
	/// Reads a classic event log record by record, oldest first, and remembers the last record read,
	/// so each call hands over only the records written since. Built on System.Diagnostics.EventLog,
	/// which reads the same classic log (and, under Mono, Mono's local event log).
	/// </summary>
	public class NativeLogCollector : IDisposable
	{
		internal static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		private EventLog _log;
		private readonly long[] _eventIds;

		/// <summary>
		/// Record number of the last record read; 0 before the first, so reading starts at the oldest.
		/// </summary>
		private uint _lastRecordNumber;

		public NativeLogCollector(string machine, string user, string password, string logName, long[] eventIds)
		{
			if (user != null || password != null)
				throw new NotSupportedException("reading an event log with other credentials is not supported");
			_log = new EventLog(logName, machine);
			_eventIds = eventIds;
		}

		/// <summary>
		/// Positions the collector after the given record. Throws if that record is no longer in the log
		/// or has another time generated (the log was cleared or replaced).
		/// </summary>
		public void SeekToPreviouslyReadRecord(CurrentEventLogPosition position)
		{
			EventLogEntry entry;
			try
			{
				EventLogEntryCollection entries = _log.Entries;
				long i = entries.Count == 0 ? -1 : position.LastRecordNumber - (long)(uint)entries[0].Index;
				entry = (i >= 0 && i < entries.Count) ? entries[(int)i] : null;
			}
			catch (Exception ex)
			{
				throw new NativeLogCollectorException("failed to read the " + _log.Log + " log", ex);
			}

			if (entry == null || (uint)entry.Index != position.LastRecordNumber)
				throw new NativeLogCollectorException("record " + position.LastRecordNumber + " is no longer in the " + _log.Log + " log");
			if (ToTimestamp(entry.TimeGenerated) != position.Timestamp)
				throw new NativeLogCollectorException("record " + position.LastRecordNumber + " in the " + _log.Log + " log has another time generated than the one read before");

			_lastRecordNumber = position.LastRecordNumber;
		}

		/// <summary>
		/// Hands every record after the current position whose event id is asked for to onRecord,
		/// oldest first, up to the newest record in the log.
		/// </summary>
		public void CollectTillNewest(Action<EventLogRecord> onRecord)
		{
			EventLogEntryCollection entries;
			int count;
			long start;
			try
			{
				entries = _log.Entries;
				count = entries.Count;
				start = count == 0 ? 0 : Math.Max(0L, _lastRecordNumber + 1L - (uint)entries[0].Index);
			}
			catch (Exception ex)
			{
				throw new NativeLogCollectorException("failed to read the " + _log.Log + " log", ex);
			}

			for (long i = start; i < count; i++)
			{
				EventLogRecord rec;
				try
				{
					EventLogEntry entry = entries[(int)i];
					uint number = (uint)entry.Index;
					if (number <= _lastRecordNumber)
						continue;
					_lastRecordNumber = number;
					if (Array.IndexOf(_eventIds, entry.InstanceId) < 0)
						continue;

					rec = new EventLogRecord();
					rec.RecordNumber = number;
					rec.TimeGenerated = entry.TimeGenerated;
					rec.TimestampGenerated = ToTimestamp(entry.TimeGenerated);
					rec.EventId = entry.InstanceId;
					rec.EventType = entry.EntryType;
					rec.Strings = entry.ReplacementStrings;
					rec.UserSID = ToBinarySid(entry.UserName);
				}
				catch (Exception ex)
				{
					throw new NativeLogCollectorException("failed to read record " + (_lastRecordNumber + 1) + " of the " + _log.Log + " log", ex);
				}

				onRecord(rec);
			}
		}

		public void Dispose()
		{
			if (_log != null)
			{
				_log.Dispose();
				_log = null;
			}
		}

		private static uint ToTimestamp(DateTime timeGenerated)
		{
			return (uint)(timeGenerated.ToUniversalTime() - Epoch).TotalSeconds;
		}

		private static byte[] ToBinarySid(string userName)
		{
			// The log keeps the account as a SID and EventLog gives it as a name.
			if (string.IsNullOrEmpty(userName))
				return null;
			try
			{
				SecurityIdentifier sid = (SecurityIdentifier)new NTAccount(userName).Translate(typeof(SecurityIdentifier));
				byte[] binary = new byte[sid.BinaryLength];
				sid.GetBinaryForm(binary, 0);
				return binary;
			}
			catch (IdentityNotMappedException)
			{
				return null;
			}
		}
	}
}
