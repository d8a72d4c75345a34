/*
 * Wraps a directory token entry that tracks a drift step count and a last-used counter, both read
 * once from the LDAP entry when the token is built. ResetDrift folds the drift into the counter in
 * the directory and then in the cached fields.
 */
using System;
using System.DirectoryServices.Protocols;

namespace GalteMex.ActiveDirectory.Library
{
	/// <summary>
	/// GalteMex Event-based token.
	/// Supports counter window synchronization and Bluetooth LE Pairing.
	/// </summary>
	public class BLEToken : Token, ITokenWithDrift
	{
		internal const string FriendlyTokenTypeStatic = "BLE Token";
		public override string FriendlyTokenType
		{
			get { return FriendlyTokenTypeStatic; }
		}


		private int driftSteps;

		// Known as galtemexLastUsedCounter, but also known as galtemexCounter and galtemexMaxCounterValue
		private int lastUsedCounter;

		internal BLEToken(LdapConnection conn, SearchResultEntry entry) : base(conn, entry)
		{
			// Any exception from the read, such as a missing attribute, is caught and the drift
			// falls back to 0.
			try
			{
				driftSteps = entry.GetSingleIntAttribute("galtemexDriftSteps");
			}
			catch
			{
				driftSteps = 0;
			}
			try
			{
				lastUsedCounter = entry.GetSingleIntAttribute("galtemexLastUsedCounter");
			}
			catch
			{
				lastUsedCounter = 0;
			}
		}

		int ITokenWithDrift.DriftSteps
		{
			get { return driftSteps; }
		}

		string ITokenWithDrift.Drift
		{
			get { return driftSteps.ToString(); }
		}

		void ITokenWithDrift.ResetDrift()
		{
			{
				ModifyRequest request = new ModifyRequest(DistinguishedName, DirectoryAttributeOperation.Replace, "galtemexDriftSteps", "0");
				conn.SendRequest(request);
			}
			
			{
				// This value comes from the cached fields before they change. For example, counter
				// 100 with drift 3 stores 103. The fields are updated only after both requests are
				// sent.
				ModifyRequest request = new ModifyRequest(DistinguishedName, DirectoryAttributeOperation.Replace, "galtemexLastUsedCounter", (driftSteps + lastUsedCounter).ToString());
				conn.SendRequest(request);
			}
			
			lastUsedCounter += driftSteps;
			driftSteps = 0;
		}
	}
}
