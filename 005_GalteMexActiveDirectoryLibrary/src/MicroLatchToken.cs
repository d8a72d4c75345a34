/*
 * Event-based token with the same counter handling as HOTPToken. It does not read the
 * self-assignment flag, so autoAssignment keeps its default false until changed through the base
 * methods.
 */
using System;
using System.DirectoryServices.Protocols;

namespace GalteMex.ActiveDirectory.Library
{
    public class MicroLatchToken : Token, ITokenWithCounter
    {
		internal const string FriendlyTokenTypeStatic = "Event-based token";
		public override string FriendlyTokenType
        {
            get { return FriendlyTokenTypeStatic; }
        }

		private int lastUsedCounter;
        
        internal MicroLatchToken(LdapConnection conn, SearchResultEntry entry) : base(conn, entry)
        {
			lastUsedCounter = entry.GetSingleOptionalIntAttribute("galtemexLastUsedCounter") ?? 0;
        }

		int ITokenWithCounter.Counter
		{
			get { return lastUsedCounter; }
		}

		void ITokenWithCounter.SetCounter(int newCounter)
		{
			// Replace writes the new counter even if the attribute was missing. The cached counter
			// changes only after this request returns.
			ModifyRequest request = new ModifyRequest(DistinguishedName, DirectoryAttributeOperation.Replace, "galtemexLastUsedCounter", newCounter.ToString());
			conn.SendRequest(request);

			lastUsedCounter = newCounter;
		}
    }
}
