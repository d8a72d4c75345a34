/*
 * Maps each ChangeType to the display text written into rewritten audit events. A value without a
 * case throws, so any new ChangeType member needs a matching case here.
 */
using System;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Security.Principal;


namespace GalteMex.AuditEventRewriteService
{
	static class ChangeTypes
	{
		public static string ToString(ChangeType changeType)
		{
			const string internalStringError = "internal error: change type missing in ChangeTypes.ToString";

			switch (changeType)
			{
				case ChangeType.CREATED:
					return "Created";
				case ChangeType.MOVED:
					return "Moved";
				case ChangeType.DELETED:
					return "Deleted";
				case ChangeType.PROPERTY_WRITTEN:
					return "Property written";
				case ChangeType.VALUE_ADDED:
					return "Value added";
				case ChangeType.VALUE_REMOVED:
					return "Value removed";
				default:
					throw new ApplicationException(internalStringError);
			}
		}
	}
}
