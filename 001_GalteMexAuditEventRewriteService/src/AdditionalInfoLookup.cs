/*
 * Resolves a GUID string to an account name and a SID string by binding to the Global Catalog
 * without naming a server, and reading samAccountName and objectSID. Results come back only
 * through the ref parameters. Every exception is caught and logged, not thrown, so on failure the
 * caller's values may be left partly or wholly unchanged.
 */
using System;
using System.DirectoryServices;
using System.Security.Principal;


namespace GalteMex.AuditEventRewriteService
{
	/// <summary>
	/// Will look up additional info that goes into the audit event from the Global Catalog.
	/// </summary>
	static class AdditionalInfoLookup
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(AdditionalInfoLookup));

		public static void LookupUserFromGUID(string strGUID, ref string username, ref string sid)
		{
			try
			{
				Guid guid = new Guid(strGUID);
				string strGlobalCatalog = "GC://<GUID=" + guid.ToString("D") + ">";
				log.DebugFormat("looking up user SID", new object[0]);

				using (DirectoryEntry entry = DirectoryBinder.BindToDirectoryEntryServerless(strGlobalCatalog))
				{
					// Fetches only these two attributes, which the next lines read from
					// Properties.
					entry.RefreshCache(new string[] { "samAccountName", "objectSID" });
					username = entry.Properties["samAccountName"].Value.ToString();
					byte[] txtSid = (byte[]) entry.Properties["objectSID"].Value;
					// Converts the binary SID, starting at offset 0, into its S-1-... string form.
					SecurityIdentifier txtSidEnc = new SecurityIdentifier(txtSid, 0);

					sid = txtSidEnc.Value;
				}
			}
			catch (FormatException ex)
			{
				// The Guid constructor raises this when strGUID is not in a GUID format. A null
				// strGUID instead falls to the general catch below.
				log.Error("The galtemexUserID attribute is not a GUID: " + strGUID, ex);
			}
			catch (Exception ex)
			{
				log.Error("exception looking up user from GUID. DB record won't contain username info but the GUID can be resolved later: " + strGUID, ex);
			}
		}
	}
}
