/*
 * Wraps an event-based token entry whose last-used counter is read once, defaulting to 0 when
 * absent. The self-assignment flag is also loaded through the base helper. SetCounter writes the
 * directory first and then the cache.
 */
using System;
using System.DirectoryServices.Protocols;
using log4net;

namespace GalteMex.ActiveDirectory.Library
{
	/// <summary>
	/// GalteMex Event-based token.
	/// Supports counter window synchronization.
	/// </summary>
	public class HOTPToken : Token, ITokenWithCounter
	{
		internal const string FriendlyTokenTypeStatic = "Event-based token";
		public override string FriendlyTokenType
		{
			get { return FriendlyTokenTypeStatic; }
		}

		private int lastUsedCounter;

		internal HOTPToken(LdapConnection conn, SearchResultEntry entry)
			: base(conn, entry)
		{
			lastUsedCounter = entry.GetSingleOptionalIntAttribute("galtemexLastUsedCounter") ?? 0;
			this.autoAssignment = GetTokenEnableSelfAssignmentFromADLDS(entry);
		}


		int ITokenWithCounter.Counter
		{
			get { return lastUsedCounter; }
		}

		void ITokenWithCounter.SetCounter(int newCounter)
		{
			// The cache is set after SendRequest returns, so a request that throws leaves the old
			// counter in place.
			ModifyRequest request = new ModifyRequest(DistinguishedName, DirectoryAttributeOperation.Replace, "galtemexLastUsedCounter", newCounter.ToString());
			conn.SendRequest(request);

			lastUsedCounter = newCounter;
		}
	}
}
