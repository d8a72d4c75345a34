/*
 * Turns one Security-log record into the data rewritten to the helper's log: who made the change,
 * the object's DN and GUID, and a list of AuditableChange, plus an EventInstance chosen by success
 * or failure. Id 566 is handed to Event566. Id 4662 only feeds the CachedLUIDS logon cache. Ids
 * 5136–5141 read fixed insertion-string positions and take the changer from the record or from
 * that cache. A 5136–5141 record with a null subject SID therefore needs its 4662 to have been
 * processed first, or construction throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;

using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml.Schema;

using GalteMex.EventCollectorService.Native;


namespace GalteMex.AuditEventRewriteService
{
	/// <summary>
	/// Wrapper for the changes made in an audit event along with other bits of related data.
	/// </summary>
	internal class AuditEvent
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(AuditEvent));

		private readonly SecurityIdentifier changerSid;
		private readonly string changer;
		private readonly string objDN;
		private readonly string objGUID;
		/// <summary>
		/// Stays null for 4662 records, which yield no changes; the Changes getter returns an empty
		/// list in that case.
		/// </summary>
		private readonly List<AuditableChange> changes;

		private readonly System.Diagnostics.EventInstance eventInstance;
		/// <summary>
		/// Success and failure share event id 1000 and category 5; only the entry type differs.
		/// </summary>
		private static readonly System.Diagnostics.EventInstance _successAuditInstance = new EventInstance(1000L, 5, EventLogEntryType.SuccessAudit);
		private static readonly System.Diagnostics.EventInstance _failureAuditInstance = new EventInstance(1000L, 5, EventLogEntryType.FailureAudit);
		private static readonly System.Diagnostics.EventInstance _errorEventInstance = new EventInstance(1001L, 5, EventLogEntryType.Error);

		public SecurityIdentifier ChangerSid
		{
			get { return changerSid; }
		}

		public string Changer
		{
			get { return changer; }
		}

		public string ObjectDN
		{
			get { return objDN; }
		}

		public string ObjectGUID
		{
			get { return objGUID; }
		}

		public IEnumerable<AuditableChange> Changes
		{
			get { return changes ?? new List<AuditableChange>(0); }
		}

		public EventInstance EventInstance
		{
			get { return eventInstance; }
		}

		/// <summary>
		/// Lists the ids that GetInstanceName and the constructor handle; any other id makes both
		/// throw.
		/// </summary>
		public static long[] ExpectedEventIds
		{
			get
			{
				return new long[]
				{
					566L,

					// Directory Service Access events (when a specific thing happens)
					4662L,
					5136L,
					5137L,
					5138L,
					5139L,
					5141L
				};
			}
		}

		/// <summary>
		/// returns the full DN of the instance
		/// </summary>
		/// <param name="rec"></param>
		/// <returns></returns>
		public static string GetInstanceName(EventLogRecord rec)
		{
			// The instance name sits at a different position per id: string 0 for 566, 4 for 4662,
			// 6 for 5136–5141.
			switch (rec.EventId)
			{
				case 566:
					return rec[0];

				case 4662:
					return rec[4];
				case 5136:
				case 5137:
				case 5138:
				case 5139:
				case 5141:
					return rec[6];

				default:
					throw new ArgumentException("internal bug: receiving an unasked for event: " + rec.EventId.ToString());
			}
		}

		public AuditEvent(EventLogRecord rec)
		{
			if (rec.EventId == 566)
			{
				changerSid = new SecurityIdentifier(rec.UserSID, 0);
				changer = string.Concat(rec[9], '\\', rec[8]);
				Event566 evt566 = new Event566(rec);
				objDN = evt566.ObjectDN;
				objGUID = evt566.ObjectGUID;
				changes = evt566.Changes;
			}
			else if (rec.EventId == 4662)
			{
				// Records LUID rec[3] mapped to SID rec[0], user rec[1] and domain rec[2], so
				// later events with a null SID can be attributed. Identity, DN and GUID stay null.
				CachedLUIDS.Cache4662(rec[3], rec[0], rec[1], rec[2]);
			}
			else
			{
				changes = new List<AuditableChange>(1);
				// "S-1-0-0" is the null SID. The changer then comes only from the cache entry for
				// the LUID in rec[5], and a cache miss fails this record.
				if (rec[2] == "S-1-0-0")
				{
					string luid = rec[5];
					string sid, username, domain;
					// Remember to enable 4662 to get the LUID cache populated properly.
					if (!CachedLUIDS.LookupLUID(luid, out sid, out username, out domain))
					{
						throw new ApplicationException("Please ensure Directory Service Access auditing is enabled: got a NULL SID and don't have cached logon details for the LUID from a 4662 event.");
					}

					log.DebugFormat("got info for previously NULL sid: {0} {1}/{2} ({3})", new object[] { luid, domain, username, sid });
					changerSid = new SecurityIdentifier(sid);
					changer = string.Concat(domain, '\\', username);
				}
				else
				{
					// Here the event's own SID is used, and the cache only cross-checks it. A miss
					// is tolerated, but a different cached SID throws.
					changerSid = new SecurityIdentifier(rec[2]);
					changer = string.Concat(rec[4], '\\', rec[3]);

					string luid = rec[5];
					string sid, username, domain;
					// Remember to enable 4662 to get the LUID cache populated properly.
					if (!CachedLUIDS.LookupLUID(luid, out sid, out username, out domain))
					{
						log.Debug("don't have cached logon details for the LUID...maybe the 4662 happened before we started auditing..");
					}
					else if (changerSid.ToString() != sid)
					{
						throw new ApplicationException(string.Format("event and cached SIDs don't agree: event={0} cached={1}", changerSid.ToString(), sid));
					}
				}

				switch (rec.EventId)
				{
					case 5136:
						objDN = rec[8];
						objGUID = rec[9];

						ChangeType changeType;
						// The operation code in rec[14] chooses between value added and value
						// removed; any other code throws.
						if (rec[14] == "%%14674")
							changeType = ChangeType.VALUE_ADDED;
						else if (rec[14] == "%%14675")
							changeType = ChangeType.VALUE_REMOVED;
						else
							throw new ArgumentException("unrecognized operation type in 5136 event: " + rec[14]);

						string attrLDAPDisplayName = rec[11];
						string value = rec[13];
						string username = "";
						string sidToAssign = "";
						// galtemexBlob values are masked before logging. A galtemexUserID value is
						// treated as a GUID and resolved to a username and SID, which stay empty
						// if the lookup fails before assigning them.
						if (attrLDAPDisplayName.Equals("galtemexBlob", StringComparison.OrdinalIgnoreCase))
						{
							// Hide changes to client secret for security reasons.
							value = "(sensitive)";
						}
						else if (attrLDAPDisplayName.Equals("galtemexUserID", StringComparison.OrdinalIgnoreCase))
						{
							// Lookup the user info from GlobalCatalog
							AdditionalInfoLookup.LookupUserFromGUID(value, ref username, ref sidToAssign);
						}
						changes.Add(new AuditableChange(changeType, attrLDAPDisplayName, value, username, sidToAssign));
						break;

					case 5137:
						objDN = rec[8];
						objGUID = rec[9];
						changes.Add(new AuditableChange(ChangeType.CREATED, "new DN", objDN));
						break;

					// 5138 and 5139 read DN and GUID from strings 9 and 10, one slot later than
					// 5136, 5137 and 5141. Both are recorded as MOVED.
					case 5138:
						//Microsoft-Windows-Security-Auditing 5138 - Undelete Object
						//  include undelete so it can be spotted later
						objDN = rec[9];
						objGUID = rec[10];
						changes.Add(new AuditableChange(ChangeType.MOVED, "new DN", objDN));
						break;

					case 5139:
						objDN = rec[9];
						objGUID = rec[10];
						changes.Add(new AuditableChange(ChangeType.MOVED, "new DN", objDN));
						break;

					case 5141:
						objDN = rec[8];
						objGUID = rec[9];
						// "%%14678" marks a tree delete. Such a 5141 adds no change, so nothing is
						// written for it.
						if (rec[11] == "%%14678")
						{
							log.Debug("skipping a Tree Delete");
						}
						else
						{
							changes.Add(new AuditableChange(ChangeType.DELETED));
						}
						break;

					default:
						throw new ArgumentException("internal bug: AuditEvent received unasked for event");
				}
			}

			// Runs for every id, including 4662, after the cache has already been updated. Any
			// entry type other than success or failure audit throws.
			if (rec.EventType == EventLogEntryType.SuccessAudit)
			{
				eventInstance = _successAuditInstance;
			}
			else if (rec.EventType == EventLogEntryType.FailureAudit)
			{
				eventInstance = _failureAuditInstance;
			}
			else
			{
				throw new System.ArgumentException("internal bug: AuditEvent received a non-audit EventType");
			}
		}	// end constructor

		public static string GetGalteMexPartitionDN(string objDN)
		{
			// LastIndexOf picks the outermost partition component, so a DN like "CN=a,CN=GalteMex
			// Partition,DC=x" yields "CN=GalteMex Partition,DC=x"; null means the DN is outside
			// it.
			int i = objDN.LastIndexOf("CN=GalteMex Partition,", StringComparison.OrdinalIgnoreCase);
			return (i >= 0) ? objDN.Substring(i) : null;
		}

	} // end class AuditEvent
}
