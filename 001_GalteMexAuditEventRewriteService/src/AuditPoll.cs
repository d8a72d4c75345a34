using System;
using System.Text;
using System.Security.AccessControl;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.Security.Principal;
using GalteMex.EventCollectorService.Native;
using EventLogRecord = GalteMex.EventCollectorService.Native.EventLogRecord;
using NativeLogCollector = GalteMex.EventCollectorService.Native.NativeLogCollector;


namespace GalteMex.AuditEventRewriteService
{
	internal class AuditPoll : IDisposable
	{
		private readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(AuditPoll));

		private static readonly EventInstance _heartbeatInstance = new EventInstance(850L, 1, EventLogEntryType.Information);

		private NativeLogCollector _nativeCollector;
		private RegistryKey _parametersKey;

		/// <summary>
		/// Seconds value from the event record; events older than this are skipped so records
		/// re-read after a seek are not written twice.
		/// </summary>
		private uint _lastReadTimestamp;

		/// <summary>
		/// Lowercased names of the directory service instances whose events are rewritten.
		/// </summary>
		private readonly string[] _instancesToMonitor;

		private readonly byte[] _versionInfo = new byte[] { 1 };

		internal AuditPoll()
		{
			// CreateSubKey opens or creates the key, so the first run needs no setup other than
			// the instance list.
			_parametersKey = Registry.LocalMachine.CreateSubKey(
				@"SOFTWARE\GalteMex\Audit Log Helper",
				RegistryKeyPermissionCheck.ReadWriteSubTree);
			if (_parametersKey == null)
				throw new Exception(@"Registry key could not be opened from writing: SOFTWARE\GalteMex\Audit Log Helper");

			_nativeCollector = new NativeLogCollector(".", null,null, "Security", AuditEvent.ExpectedEventIds);

			// Stored as DWORD, which the registry returns as int; the bytes are reinterpreted as
			// uint below so values above int.MaxValue survive the round trip.
			int? storedRecordNumber = _parametersKey.GetValue("Last_Event_Record_Number") as int?;
			int? storedTimestamp = _parametersKey.GetValue("Last_Event_Timestamp") as int?;
			_instancesToMonitor = _parametersKey.GetValue("Directory_Service_Instances_To_Monitor") as string[];
			if (_instancesToMonitor == null || _instancesToMonitor.Length == 0)
				throw new Exception("no Directory Service instances to monitor");
			for (int i=0;  i < _instancesToMonitor.Length;  ++i)
			{
				// Lowercased once here, so the per-event match can use ordinal comparison against
				// a lowercased instance name.
				_instancesToMonitor[i] = _instancesToMonitor[i].ToLowerInvariant();
			}

			if (storedRecordNumber.HasValue && storedTimestamp.HasValue)
			{
				uint number = BitConverter.ToUInt32(BitConverter.GetBytes(storedRecordNumber.Value), 0);
				_lastReadTimestamp = BitConverter.ToUInt32(BitConverter.GetBytes(storedTimestamp.Value), 0);
				CurrentEventLogPosition position = new CurrentEventLogPosition(number, _lastReadTimestamp);

				log.DebugFormat("seeking to record {0} ({1} {2})", position.LastRecordNumber, position.LastTimeGenerated, _lastReadTimestamp);
				try
				{
					_nativeCollector.SeekToPreviouslyReadRecord(position);
				}
				catch (NativeLogCollectorException ex)
				{
					// A failed seek is not fatal; reading restarts from the oldest record and the
					// timestamp check filters out old events.
					log.Warn("Failed to seek to previously read record so will re-read from the beginning", ex);
				}
			}
			else
			{
				log.Debug("no previous position recorded");
			}
		}	// end constructor

		public void Dispose()
		{
			if (_nativeCollector != null)
			{
				_nativeCollector.Dispose();
				_nativeCollector = null;
			}

			if (_parametersKey != null)
			{
				_parametersKey.Close();
				_parametersKey = null;
			}

			GC.SuppressFinalize(this);
		}


		internal void Poll()
		{
			try
			{
				_nativeCollector.CollectTillNewest(ProcessEventRecord);
			}
			catch (NativeLogCollectorException ex)
			{
				log.Error("Error retrieving events. Will re-read from the beginning.", ex);
				// A new collector starts from the oldest record; the stored timestamp stays, so
				// already handled events are still skipped.
				_nativeCollector.Dispose();
				_nativeCollector = new NativeLogCollector(".", null, null, "Security", AuditEvent.ExpectedEventIds);
			}
		}

		private void ProcessEventRecord(EventLogRecord rec)
		{
			try
			{
				// Uses >= so events sharing the last second are not lost; the same-second ones
				// already handled may be written again.
				if (rec.TimestampGenerated >= _lastReadTimestamp)
				{
					if (log.IsDebugEnabled)
						log.DebugFormat("read {0}", rec.ToString());

					// Ensure it's our ADAM server/ADAM partition with the new diffs
					string dsInstance = AuditEvent.GetInstanceName(rec).ToLowerInvariant();
					bool wantThis = Array.Exists<string>(
						_instancesToMonitor,
						delegate(string toMonitor)
						{
							return toMonitor.Equals(dsInstance, StringComparison.Ordinal);
						});

					if (wantThis)
					{
						AuditEvent audited = new AuditEvent(rec);
						foreach (AuditableChange change in audited.Changes)
						{
							if (change.IsHeartbeat)
							{
								// Heartbeats older than an hour are dropped, so a backlog after
								// downtime does not flood the heartbeat log.
								TimeSpan heartbeatAge = DateTime.UtcNow - rec.TimeGenerated.ToUniversalTime();

								// don't log heartbeat removals, or old heartbeats when the service has been down for a while
								if (change.ChangeType != ChangeType.VALUE_REMOVED
										&& heartbeatAge.TotalHours < 1.0)
								{
									EventLog.WriteEvent(
											"GalteMex RADIUS heartbeats",
											_heartbeatInstance,
											_versionInfo,
											new string[] { change.Value });
									log.Debug("wrote heartbeat event");
								}
							}
							else
							{
								// all events written with version 1 data
								EventLog.WriteEvent(
										"GalteMex Audit Helper",
										audited.EventInstance,
										_versionInfo,
										new string[] {
												audited.ObjectDN,				// %1
												audited.ObjectGUID,				
												audited.Changer,				// the domain (or local machine)\account name of the person making the change
												audited.ChangerSid.ToString(),	
												ChangeTypes.ToString(change.ChangeType),// types: created/moved/deleted/property write
												change.Property,				// name of the property that changed
												change.Value,					// new value
												change.AssignedUsername,		// these two are rarely used
												change.AssignedSID
										});
							}	// end if is heartbeat else not heartbeat
						}	// end for each change in audited
					}	// end if wantThis
					else
					{
						log.Debug("skipped - not our ADAM server");
					}	// end if (ds instance) else
					log.Debug("");
					log.Debug("");
				}	// end if event was newer than last one
				else
				{
					log.Debug("skipped event since _lastReadTimestamp > event timestamp");
				}	// end if event was newer than last one ... else

				// The position is saved after every record, including skipped and filtered ones,
				// so a restart resumes here; a record that throws is not saved and is read again
				// after a restart.
				_lastReadTimestamp = rec.TimestampGenerated;

				// store our current position
				int iRecordNum = BitConverter.ToInt32(BitConverter.GetBytes(rec.RecordNumber), 0);
				int iLastReadTimestamp = BitConverter.ToInt32(BitConverter.GetBytes(_lastReadTimestamp), 0);
				_parametersKey.SetValue("Last_Event_Record_Number", iRecordNum, RegistryValueKind.DWord);
				_parametersKey.SetValue("Last_Event_Timestamp", iLastReadTimestamp, RegistryValueKind.DWord);
			}	// end try
			catch (System.DirectoryServices.DirectoryServicesCOMException dsEx)
			{
				// The last bind path is added to the message since the COM error alone does not
				// say what was being bound.
				string dsExMessage = DirectoryBinder.LastAttemptedBindPath ?? "";
				if (dsExMessage.Length > 0)
					dsExMessage += ": ";
				dsExMessage += dsEx.Message;
				AddError(rec, new ApplicationException(dsExMessage, dsEx));

				// note the error, but don't rethrow: it is an error with this event, not with the service
			}
			catch (Exception ex)
			{
				AddError(rec, ex);
			}
		}	// end ProcessEventRecord

		private void AddError(EventLogRecord rec, Exception e)
		{
			log.Error("error processing event: " + rec.ToString(), e);

			/* 
			 * log a Windows event log error and the serialised version of the 
			 *	record we're currently working with and note the error that 
			 *	occured, but don't rethrow...
			 */

			MemoryStream ms = new MemoryStream();
			try
			{
				// The record is serialized to XML and attached as the event's binary data, so the
				// failing input can be examined later.
				XmlSerializer xmlWriter = new XmlSerializer(typeof(EventLogRecord));
				xmlWriter.Serialize(ms, rec);

				ms.Seek(0L, SeekOrigin.Begin);
				byte[] serialisedRec = ms.ToArray();

				LogError(serialisedRec, e);
			}
			catch (Exception ex)
			{
				// just incase
				log.Error("error serialising event to XML", ex);
				// If serialization fails the error event is still written, just with no attached
				// data.
				LogError(null, new ApplicationException(ex.Message, e));
			}
			finally
			{
				ms.Dispose();
			}
		}

		private void LogError(byte[] dumpedRec, Exception e)
		{
			EventInstance instanceError = new EventInstance(1001L, 5, EventLogEntryType.Error);
			EventLog.WriteEvent(
					"GalteMex Audit Helper",
					instanceError,
					dumpedRec,
					new string[] { e.Message, e.ToString() });
		}
	}
}
