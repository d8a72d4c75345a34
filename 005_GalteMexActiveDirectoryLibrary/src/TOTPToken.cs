using System;
using System.DirectoryServices.Protocols;

namespace GalteMex.ActiveDirectory.Library
{
    /// <summary>
    /// GalteMex Time-based token.
    /// Supports clock drift compensation by using the ResetDrift method.
    /// </summary>
    public class TOTPToken : Token, ITokenWithDrift
    {
		internal const string FriendlyTokenTypeStatic = "Time-based token";
		public override string FriendlyTokenType
        {
            get { return FriendlyTokenTypeStatic; }
        }


		private int driftSteps;
		private int timeStep;

        internal TOTPToken(LdapConnection conn, SearchResultEntry entry) : base(conn, entry)
        {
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
                // A missing or unreadable time step falls back to 30 seconds.
                timeStep = entry.GetSingleIntAttribute("galtemexTimeStep");
            }
            catch
            {
                timeStep = 30;
            }
        }

		int ITokenWithDrift.DriftSteps
		{
			get { return driftSteps; }
		}

		string ITokenWithDrift.Drift
        {
            get 
			{
				if (driftSteps == 0)
					return "none";

				// Converts steps to minutes. For example, 3 steps of 30 s gives 1.5 minutes, and
				// -5 steps gives -2.5 minutes. The result is rounded to one decimal place, with
				// ties going to the even digit.
				double drift = Convert.ToDouble(driftSteps) * (Convert.ToDouble(timeStep) / 60);
				drift = Math.Round(drift, 1, MidpointRounding.ToEven);
				return drift + " minutes"; 
			}
        }

        void ITokenWithDrift.ResetDrift()
        {
            {
                ModifyRequest request = new ModifyRequest(DistinguishedName, DirectoryAttributeOperation.Replace, "galtemexDriftSteps", new object[] { "0" });
                var response = (ModifyResponse)conn.SendRequest(request);
            }
			{
				// Resetting drift also removes the stored last-used counter. The drift reset and
				// the counter removal are two separate requests; a replace with no values also
				// succeeds when the token never stored a counter.
				ModifyRequest request = new ModifyRequest(DistinguishedName, DirectoryAttributeOperation.Replace, "galtemexLastUsedCounter");
				var response = (ModifyResponse)conn.SendRequest(request);
			}
			driftSteps = 0;
        }
    }
}
