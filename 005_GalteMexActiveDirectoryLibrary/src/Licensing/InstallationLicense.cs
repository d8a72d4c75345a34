using System;
using System.Text;

namespace GalteMex.ActiveDirectory.Library.Licensing
{
    /// <summary>
    /// What a licence grants: its validity period and the number of users who may have tokens
    /// assigned. Kept (serialized) in a LicensingStatus as its best licence.
    /// </summary>
    [Serializable]
    public class InstallationLicense
    {
        public int UniqueUsersWithTokens { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }

        public override string ToString() { return ToString(true); }

        public string ToString(bool outputClassName)
        {
            StringBuilder sb = new StringBuilder();
            if (outputClassName)
                sb.AppendLine("InstallationLicense");
            sb.AppendFormat("Licensed users with tokens:\t{0}\n", UniqueUsersWithTokens);
            sb.AppendFormat("Valid from:\t{0}\n", Start.ToShortNonConfusingDateString());
            sb.AppendFormat("Valid until:\t{0}\n", End.ToShortNonConfusingDateString());
            return sb.ToString();
        }
    }
}
