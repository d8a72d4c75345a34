using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Security;
using System.Security.Principal;

using EventLogRecord = GalteMex.EventCollectorService.Native.EventLogRecord;


namespace GalteMex.AuditEventRewriteService
{
	internal abstract class EventInfo
	{
		protected EventInfo()
		{
		}
	}   // end class EventInfo


	internal class Event566 : EventInfo
	{
		private readonly List<AuditableChange> changes = new List<AuditableChange>();

		public string ObjectServer
		{
			get;
			private set;
		}

		public string ObjectDN
		{
			get;
			private set;
		}

		public string ObjectGUID
		{
			get;
			private set;
		}

		public List<AuditableChange> Changes
		{
			get { return changes; }
		}

		/// <summary>
		/// Turns one 566 record into a change per access reason it lists, in the order they appear.
		/// </summary>
		public Event566(EventLogRecord rec)
		{
			ObjectServer = rec[0];
			ObjectDN = rec[3];
			ObjectGUID = rec[4];

			string objType = rec[2];

			string rawAccesses = rec[11];
			string accessList = rec[12];
			string childDN = rec[13];
			string childGUID = rec[14];

			StringIds[] accessReasons = ParseAccesses(rawAccesses);
			foreach (StringIds accessReason in accessReasons)
			{
				if (accessReason == StringIds.CREATE_CHILD)
				{
					// A create with no child DN ends the loop, so any reasons listed after it are
					// ignored.
					if (childDN == "-")
						break;
					ObjectDN = childDN;
					ObjectGUID = childGUID;
					changes.Add(new AuditableChange(ChangeType.CREATED, "new DN", ObjectDN));
				}
				else if (accessReason == StringIds.Unknown || accessReason == StringIds.DELETE_CHILD)
				{
					changes.Add(new AuditableChange(ChangeType.DELETED));
				}
				else if (accessReason == StringIds.WRITE_PROPERTY)
				{
					// A child DN on a property write means the object was renamed or moved, so the
					// new DN replaces the object's DN.
					if (childDN != "-")
					{
						// rename or move
						ObjectDN = childDN;
						changes.Add(new AuditableChange(ChangeType.MOVED, "new DN", ObjectDN));
					}

					// a move is also a property write op!...will log both as per what's happening.
					IEnumerable<string> propertiesChanged = ParsePropertiesToLog(accessList, objType);
					foreach (string cnProperty in propertiesChanged)
					{
						changes.Add(new AuditableChange(ChangeType.PROPERTY_WRITTEN, cnProperty, ""));
					}
				}
				else if (accessReason == StringIds.WRITER_OWNER
						|| accessReason == StringIds.WRITE_ACL
						|| accessReason == StringIds.SET_OR_READ_AUDIT_ACL)
				{
					// audit ACL access by the local system account is not logged
					bool localhostWriting = new SecurityIdentifier(rec.UserSID, 0).IsWellKnown(WellKnownSidType.LocalSystemSid);
					// Owner and ACL writes are always logged; audit ACL access is dropped only
					// when the local system account made it.
					if (accessReason != StringIds.SET_OR_READ_AUDIT_ACL || !localhostWriting)
					{
						changes.Add(new AuditableChange(ChangeType.PROPERTY_WRITTEN, "nTSecurityDescriptor", ""));
					}
				}
				else if (accessReason == StringIds.CONTROL_ACCESS)
				{
					// the extended right is the last line of the access list
					string[] items = accessList.Split('\n');
					// Split on newline only, so a trailing carriage return is removed by Trim.
					string extendedRight = items[items.Length - 1].Trim();

					changes.Add(new AuditableChange(ChangeType.PROPERTY_WRITTEN, "extended right", extendedRight));
				}
				else if (accessReason == StringIds.WRITE_SELF)
				{
					// Will show up on SecurityPrincipal objects when adding/removing to/from a group
					string[] items = accessList.Split('\n');
					string validateWriteExtendedRight = items[items.Length - 1].Trim();

					changes.Add(new AuditableChange(ChangeType.PROPERTY_WRITTEN, "validated right", validateWriteExtendedRight));
				}
			}

		}	//end 566 constructor

		private static StringIds[] ParseAccesses(string rawValue)
		{
			// Splitting on any whitespace run lets tabs and newlines between codes parse alike;
			// leading whitespace gives an empty first part, which Lookup does not accept.
			string[] parts = _accessSplitter.Split(rawValue);
			StringIds[] ids = new StringIds[parts.Length];
			for (int i = 0; i < parts.Length; i++)
				ids[i] = StringIdMap.Lookup(parts[i]);

			return ids;
		}

		private static readonly Regex _accessSplitter = new Regex(@"\s+");

		/// <summary>
		/// Matches are not anchored, so a name such as "memberOf" also yields "member".
		/// </summary>
		private static readonly Regex _propertySearcher = new Regex(@"(description)|(member)|(galtemex\w+)");

		public static Regex PropertyRegex
		{
			get { return _propertySearcher; }
		}

		/// <summary>
		/// Because of the Regex, we don't need to worry about the different whitespacing in the property change list.
		/// </summary>
		/// <param name="propertiesChanged"></param>
		/// <returns></returns>
		private static IEnumerable<string> ParsePropertiesToLog(string propertiesChanged, string objType)
		{
			List<string> cnProperties = new List<string>();
			// We're only looking for description, member and our GalteMex properties.
			var matches = _propertySearcher.Matches(propertiesChanged);
			foreach (Match match in matches)
			{
				// Theres always/sometimes an entry that is the name of the obj type
				if (match.Value != objType)
				{
					cnProperties.Add(match.Value.Trim());
				}
			}

			return cnProperties;
		}	// end ParsePropertiesToLog

	}   // end class Event566
}
