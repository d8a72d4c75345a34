using System;
using System.Collections.Generic;


namespace GalteMex.AuditEventRewriteService
{
	/// <summary>
	/// A cached logon entry: the account details for a logon ID (LUID).
	/// </summary>
	struct CachedLogonEntry
	{
		private DateTime creationTime;
		private UInt64 luid;
		private string sid;
		private string username;
		private string domain;

		public DateTime CreationTime
		{
			get { return creationTime; }
		}

		public UInt64 LUID
		{
			get { return luid; }
		}

		public string SID
		{
			get { return sid; }
		}

		public string Username
		{
			get { return username; }
		}

		public string Domain
		{
			get { return domain; }
		}

		public CachedLogonEntry(DateTime creationTime, string luidFromEvent, string sid, string username, string domain)
		{
			this.creationTime = creationTime;
			this.sid = sid;
			this.username = username;
			this.domain = domain;
			// Set last because it can throw; the struct is then never built with a bad LUID.
			this.luid = LuidFromString(luidFromEvent);	// throws exception if bad string
		}

		public static UInt64 LuidFromString(string strLUID)
		{
			// A LUID must start with "0x" and be hex; for example "0x3e7" parses to 999.
			if (strLUID.IndexOf("0x", StringComparison.OrdinalIgnoreCase) != 0)
				throw new FormatException("LUID doesn't being with 0x: " + strLUID);
			return UInt64.Parse(strLUID.Substring(2), System.Globalization.NumberStyles.HexNumber);	// throws exceptions for us
		}
	}	// end class CachedLogonEntry


	static class CachedLUIDS
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(CachedLUIDS));

		public static DateTime TimeStarted
		{
			get
			{ 
				if (timeStarted == DateTime.MinValue)
					timeStarted = DateTime.Now;
				return timeStarted;
			}
		}

		private static DateTime timeStarted = DateTime.MinValue;
		private static SortedDictionary<DateTime, CachedLogonEntry> entriesByTime = new SortedDictionary<DateTime,CachedLogonEntry>();
		private static Dictionary<UInt64, CachedLogonEntry> luidToUser = new Dictionary<ulong, CachedLogonEntry>();

		/// <summary>
		/// Logon entries are kept for two minutes, counted from when they are cached rather than
		/// from the event time.
		/// </summary>
		private static readonly TimeSpan intervalToCacheFor = new TimeSpan(0, 2, 0);
		private const int cacheCleanupIncrement = 100;

		public static void Cache4662(string luidFromEvent, string sid, string username, string domain)
		{
			// Cleanup only runs when the count is a multiple of 100, including zero, so expiry is
			// batched and the cache can briefly exceed the two minute window.
			if ((entriesByTime.Count % cacheCleanupIncrement) == 0)
			{
				// THe dictionary has sorted by time, so just remove anything at the front that's older than a certain span
				DateTime now = DateTime.Now;
				List<DateTime> keysToDelete = new List<DateTime>();
				foreach (DateTime entryTime in entriesByTime.Keys)
				{
					// Keys are sorted by time, so the first entry within the window ends the scan.
					if ((now - entryTime) <= intervalToCacheFor)
						break;
					// remove its corresponding value from the second dictionary
					keysToDelete.Add(entryTime);
				}

				foreach (DateTime key in keysToDelete)
				{
					luidToUser.Remove(entriesByTime[key].LUID);
					entriesByTime.Remove(key);
				}
				{
					int i = keysToDelete.Count;
					if (i > 0)
						log.DebugFormat("cache size is {0}: removed {1} stale entries from the logon cache (> {2} minutes old)", entriesByTime.Count, i, intervalToCacheFor.TotalMinutes);
					else
						log.DebugFormat("cache size is {0}: no stale entries removed", entriesByTime.Count);
				}
			}

			// increment the DateTime until theres not a duplicate key (you can't have multple instances w/ the same key).
			DateTime timeCreated = DateTime.Now;
			while (entriesByTime.ContainsKey(timeCreated)) timeCreated = timeCreated.AddTicks(1);

			{
				// Entries are kept both by time (for expiry) and by LUID (for lookups)
				CachedLogonEntry entry = new CachedLogonEntry(timeCreated, luidFromEvent, sid, username, domain);	// could throw exceptions for us
				{
					// we need to be careful about trying to add an item w/ a LUID we've already added..
					CachedLogonEntry tmpEntry;
					// A repeated LUID replaces the older entry in both dictionaries, keeping them
					// the same size.
					if (luidToUser.TryGetValue(entry.LUID, out tmpEntry))
						entriesByTime.Remove(tmpEntry.CreationTime);
					log.DebugFormat("caching LUID {0} {1}/{2} ({3}) time={4}", luidFromEvent, domain, username, sid, entry.CreationTime.Ticks);
					entriesByTime.Add(entry.CreationTime, entry);
					luidToUser[entry.LUID] = entry;
				}
			}
		}	// end Cache4662

		public static bool LookupLUID(string luidFromEvent, out string sid, out string username, out string domain)
		{
			log.DebugFormat("looking up details for luid {0}", luidFromEvent);
			// A malformed LUID throws here rather than returning false.
			UInt64 luid = CachedLogonEntry.LuidFromString(luidFromEvent);
			CachedLogonEntry entry;
			if (!luidToUser.TryGetValue(luid, out entry))
			{
				domain = sid = username = null;
				return false;
			}

			sid = entry.SID;
			username = entry.Username;
			domain = entry.Domain;
			return true;
		}	// end LookupLUID
	}	// end class CachedLUIDs
}	// end namespace AuditEventRewriteService
