using System.Collections.Generic;


namespace GalteMex.AuditEventRewriteService
{
	/// <summary>
	/// Hardcoded mappings from the access strings used in security event logs
	/// to StringIds
	/// </summary>
	static class StringIdMap
	{

		///////////////////////////////////////////////////////////////////////////////////////////////
		// The following map the returned strings for the access types in an event log to the
		//	string values used in the methods I call.  

		private static readonly Dictionary<string, StringIds> _stringIdMap;


		public static StringIds Lookup(string placeholder)
		{
			// An access string not in the map throws KeyNotFoundException, which fails the whole
			// event.
			return _stringIdMap[placeholder];
		}	// end Lookup


		static StringIdMap()
		{
			// This is only the starting capacity; fifteen entries are added and the dictionary
			// grows to fit.
			int iLookupLength = 11;	// solely to optimise the memory footprint upfront
			_stringIdMap = new Dictionary<string, StringIds>(iLookupLength);

			// Keys are the access placeholders used in security event insertion strings; they must
			// match the raw tokens exactly, including the "%%" prefix.
			_stringIdMap.Add(@"%%1537", StringIds.DELETE);
			_stringIdMap.Add(@"%%1538", StringIds.READ_CONTROL);
			_stringIdMap.Add(@"%%1539", StringIds.WRITE_ACL);
			_stringIdMap.Add(@"%%1540", StringIds.WRITER_OWNER);
			_stringIdMap.Add(@"%%1541", StringIds.SYNCHRONISE);
			_stringIdMap.Add(@"%%1542", StringIds.SET_OR_READ_AUDIT_ACL);

			_stringIdMap.Add(@"%%7680", StringIds.CREATE_CHILD);
			_stringIdMap.Add(@"%%7681", StringIds.DELETE_CHILD);
			_stringIdMap.Add(@"%%7682", StringIds.LIST_CONTENTS);
			_stringIdMap.Add(@"%%7683", StringIds.WRITE_SELF);
			_stringIdMap.Add(@"%%7684", StringIds.READ_PROPERTY);
			_stringIdMap.Add(@"%%7685", StringIds.WRITE_PROPERTY);
			_stringIdMap.Add(@"%%7686", StringIds.DELETE_TREE);
			_stringIdMap.Add(@"%%7687", StringIds.LIST_OBJECT);
			_stringIdMap.Add(@"%%7688", StringIds.CONTROL_ACCESS);

		}	// end static ctor
	}	// end class StringIdMap
}
