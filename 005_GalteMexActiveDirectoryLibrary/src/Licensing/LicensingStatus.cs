/*
 * Holds the result of a licensing check: a state, the best installed license, the number of users
 * holding tokens, and the texts shown to the user. Callers build it with the state constructor,
 * which fills ShortMessage, Message, ActionText and ActionUrl for that state. They can also use
 * one of the two exception constructors, which always set State to ERROR. The query methods then
 * map State to decisions: whether the license counts as valid, how severe the UI display is,
 * whether to nag, and whether assignment or token and KEK import are allowed. Each query reads
 * only State, so the three constructors and the public setters all feed the same decisions.
 */
using GalteMex.ActiveDirectory.Library;
using System;
using System.Text;

namespace GalteMex.ActiveDirectory.Library.Licensing
{
    /// <summary>
    /// Because it is marked Serializable, every field must be serializable; the exception is kept
    /// as text in a string property, not as the exception object.
    /// </summary>
    [Serializable]
    public class LicensingStatus
    {
        /// <summary>
        /// The parameterless constructor leaves State at its default value 0, which is TRIAL, the
        /// first member.
        /// </summary>
        public enum States { TRIAL, UNLICENSED, TOO_MANY_USERS, TOO_MANY_USERS_SOON, ERROR, NOT_YET_VALID, EXPIRED_OVER_GRACE, EXPIRED_WITHIN_GRACE, VALID, LicensingIsMissing, NeverRun }
        public States State { get; set; }

        public enum Severity { NONE, WARNING, ERROR}

        /// <summary>
        /// Null unless an exception constructor or the setter filled it; ToString prints an Error
        /// line only when it is set.
        /// </summary>
        public string Exception { get; set; }
        public string Message { get; set; }
        public string ShortMessage { get; set; }
        public string ActionText { get; set; }
        public string ActionUrl { get; set; }
        /// <summary>
        /// May be null; ToString checks it before use, but the state constructor does not.
        /// </summary>
        public InstallationLicense BestLicense { get; set; }
        /// <summary>
        /// Caller-supplied count, shown next to BestLicense.UniqueUsersWithTokens in the messages.
        /// </summary>
        public int ActualUniqueUsersWithTokens { get; set; }

        /// <summary>
        /// Returns false only for UNLICENSED, TOO_MANY_USERS, NOT_YET_VALID, EXPIRED_OVER_GRACE and
        /// LicensingIsMissing. ERROR and NeverRun count as valid, so a status that failed or was
        /// never computed does not by itself make the license invalid.
        /// </summary>
        public bool IsLicenseConsideredValid()
        {
            switch (State)
            {
                case States.UNLICENSED: return false;
                case States.TRIAL: return true;
                case States.TOO_MANY_USERS: return false;
                case States.TOO_MANY_USERS_SOON: return true;
                case States.ERROR: return true;
                case States.NOT_YET_VALID: return false;
                case States.EXPIRED_OVER_GRACE: return false;
                case States.EXPIRED_WITHIN_GRACE: return true;
                case States.VALID: return true;
                case States.LicensingIsMissing: return false;
                case States.NeverRun: return true;
                // Reached only by a State value cast from an integer outside the enum.
                default: return true;
            }
        }

        /// <summary>
        /// Severity is separate from validity: UNLICENSED is invalid but only WARNING, while ERROR
        /// counts as valid yet is shown as ERROR.
        /// </summary>
        public Severity GetUiSeverity()
        {
            switch (State)
            {
                case States.UNLICENSED: return Severity.WARNING;
                case States.TRIAL: return Severity.NONE;
                case States.TOO_MANY_USERS: return Severity.ERROR;
                case States.TOO_MANY_USERS_SOON: return Severity.WARNING;
                case States.ERROR: return Severity.ERROR;
                case States.NOT_YET_VALID: return Severity.ERROR;
                case States.EXPIRED_OVER_GRACE: return Severity.ERROR;
                case States.EXPIRED_WITHIN_GRACE: return Severity.WARNING;
                case States.VALID: return Severity.NONE;
                case States.LicensingIsMissing: return Severity.WARNING;
                case States.NeverRun: return Severity.NONE;
                default: return Severity.NONE;
            }
        }

        /// <summary>
        /// Only these three states nag; UNLICENSED and NOT_YET_VALID are invalid but return false
        /// here.
        /// </summary>
        public bool ShouldDoUiNag()
        {
            switch (State)
            {
                case States.TOO_MANY_USERS:
                case States.TOO_MANY_USERS_SOON:
                case States.EXPIRED_OVER_GRACE:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only TOO_MANY_USERS blocks assignment; TOO_MANY_USERS_SOON, UNLICENSED and expired
        /// states still allow it.
        /// </summary>
        public bool ShouldAllowAnotherAssignment()
        {
            return State != States.TOO_MANY_USERS;
        }

        /// <summary>
        /// Only EXPIRED_OVER_GRACE blocks import; EXPIRED_WITHIN_GRACE and every other state allow
        /// it.
        /// </summary>
        public bool ShouldAllowTokenOrKekImport()
        {
            return State != States.EXPIRED_OVER_GRACE;
        }

        /// <summary>
        /// Sets nothing, so State is TRIAL and every string and BestLicense are null.
        /// </summary>
        public LicensingStatus() { }

        /// <summary>
        /// Every state except UNLICENSED, ERROR, LicensingIsMissing and NeverRun dereferences
        /// bestLicense, so passing null with those states throws NullReferenceException.
        /// </summary>
        public LicensingStatus(States state, InstallationLicense bestLicense /*which may be null*/, int uniqueUsersWithTokens)
        {
            State = state;
            BestLicense = bestLicense;
            ActualUniqueUsersWithTokens = uniqueUsersWithTokens;

            // Each case sets ShortMessage and Message. LicensingIsMissing, NeverRun and ERROR
            // leave ActionText and ActionUrl null.
            switch (state)
            {
                case States.TRIAL:
                    this.ShortMessage = "Demo";
                    // With a 25-user demo license and 3 users, the message reads "demo license for
                    // 25 users ... Currently 3 users have tokens assigned."
                    this.Message = String.Format("You have a demo license for {0} users. It will expire on {1}. Currently {2} users have tokens assigned.", bestLicense.UniqueUsersWithTokens, bestLicense.End.ToShortNonConfusingDateString(), uniqueUsersWithTokens);
                    this.ActionText = "Activate installation...";
                    this.ActionUrl = "http://www.token-vendor.example/demo-activation-pack";
                    break;

                case States.VALID:
                    this.ShortMessage = "License valid";
                    this.Message = String.Format("You have {0} users with tokens assigned. The license limit is {1}. The license expires on {2}.",
                        uniqueUsersWithTokens, bestLicense.UniqueUsersWithTokens, bestLicense.End.ToShortNonConfusingDateString());
                    this.ActionText = "Upgrade or renew license...";
                    this.ActionUrl = "http://www.token-vendor.example/order-form";
                    break;

                case States.UNLICENSED:
                    this.ShortMessage = "Please activate your installation.";
                    // The only message here built from a Messages format string that takes the
                    // user count alone.
                    this.Message = String.Format(Messages.Unlicensed, uniqueUsersWithTokens);
                    this.ActionText = "Activate installation...";
                    this.ActionUrl = "http://www.token-vendor.example/activation-pack";
                    break;

                case States.NOT_YET_VALID:
                    this.ShortMessage = "Your license is not yet valid...";
                    this.Message = "Your installed license starts on " + bestLicense.Start.ToShortNonConfusingDateString() + ". Please contact sales to obtain a current license.";
                    this.ActionText = "Contact sales...";
                    this.ActionUrl = "http://www.token-vendor.example/renew-license";
                    break;                    

                case States.EXPIRED_OVER_GRACE:
                    this.ShortMessage = "Your license has expired - please renew.";
                    // License Start, End and the user count fill placeholders {0}, {1} and {2} of
                    // the format string.
                    this.Message = String.Format(Messages.ExpiredOverGrace,
                        bestLicense.Start.ToShortNonConfusingDateString(), bestLicense.End.ToShortNonConfusingDateString(), uniqueUsersWithTokens);
                    this.ActionText = "Renew license...";
                    this.ActionUrl = "http://www.token-vendor.example/renew-license";
                    break;

                case States.EXPIRED_WITHIN_GRACE:
                    this.ShortMessage = "Your license has expired - please renew.";
                    this.Message = String.Format(Messages.ExpiringWithinGrace, 
                        bestLicense.Start.ToShortNonConfusingDateString(), bestLicense.End.ToShortNonConfusingDateString(), uniqueUsersWithTokens);
                    this.ActionText = "Renew license...";
                    this.ActionUrl = "http://www.token-vendor.example/renew-license";
                    break;

                case States.TOO_MANY_USERS:
                    this.ShortMessage = "License has exceeded User Limit";
                    // Differs from TOO_MANY_USERS_SOON by the closing note that assignment is
                    // blocked, which matches ShouldAllowAnotherAssignment.
                    this.Message = String.Format("You are licensed for {0} users but {1} users have tokens assigned. Please un-assign unused or extra users. Note: You will not be able to assign users. ",
                        bestLicense.UniqueUsersWithTokens, uniqueUsersWithTokens);
                    this.ActionText = "Upgrade license...";
                    this.ActionUrl = "http://www.token-vendor.example/order-form";
                    break;

                case States.TOO_MANY_USERS_SOON:
                    this.ShortMessage = "License has exceeded User Limit.";
                    this.Message = String.Format("You are licensed for {0} users but {1} users have tokens assigned. Please un-assign unused or extra users.",
                        bestLicense.UniqueUsersWithTokens, uniqueUsersWithTokens);
                    this.ActionText = "Upgrade license...";
                    this.ActionUrl = "http://www.token-vendor.example/order-form";
                    break;

                case States.LicensingIsMissing:
                    this.ShortMessage = "Licensing is not set up.";
                    this.Message = "This installation has no licence object. Please run the GalteMex configuration setup again.";
                    break;

                case States.NeverRun:
                    this.ShortMessage = "Licensing status not yet computed";
                    this.Message = "The licensing status has not been computed yet.";
                    break;

                // Reaching ERROR here means this constructor got ERROR as its state instead of an
                // exception, so no exception details exist.
                case States.ERROR:
                    this.ShortMessage = "Error: incorrect constructor";
                    this.Message = "Incorrect constructor was called";
                    break;
            }

            // The longer pattern must be replaced first, or the second Replace would leave " 1
            // user have". With 1 user, "Currently 1 users have" becomes "Currently 1 user has".
            // The leading space keeps "11 users" unchanged. A state outside every case leaves
            // Message null, so this line throws NullReferenceException.
            this.Message = this.Message.Replace(" 1 users have", " 1 user has");
            this.Message = this.Message.Replace(" 1 users", " 1 user");
        }

        /// <summary>
        /// Both message fields come from the exception, and the action fields stay null; a null
        /// exception throws NullReferenceException.
        /// </summary>
        public LicensingStatus(Exception exception, InstallationLicense bestLicense, int uniqueUsersWithTokens)
        {
            State = States.ERROR;
            Exception = exception.ToString();
            ShortMessage = "Error: " + exception.Message;
            Message = exception.ToString();
            BestLicense = bestLicense;
            ActualUniqueUsersWithTokens = uniqueUsersWithTokens;
        }

        /// <summary>
        /// Leaves BestLicense null and ActualUniqueUsersWithTokens at 0; a non-empty outerMessage
        /// is prefixed, followed by a colon and CRLF.
        /// </summary>
        public LicensingStatus(Exception exception, string outerMessage)
        {
            State = States.ERROR;
            Exception = exception.ToString();
            ShortMessage = "Error: " + exception.Message;
            if (String.IsNullOrEmpty(outerMessage))
                Message = exception.ToString();
            else
                Message = outerMessage + ":\r\n" + exception.ToString();
        }

        public override string ToString() { return ToString(true); } 
        public string ToStringWithoutClassName() { return ToString(false); }
        /// <summary>
        /// Writes State, ShortMessage and Message on separate lines, then the optional error and
        /// license. The class-name flag is passed on to BestLicense.ToString. AppendLine uses
        /// Environment.NewLine, while the formatted lines end in a bare "\n".
        /// </summary>
        private string ToString(bool outputClassName)
        {
            StringBuilder sb = new StringBuilder();
            if (outputClassName)
                sb.AppendLine("LicensingStatus");
            sb.AppendLine(State.ToString());
            sb.AppendLine(ShortMessage);
            sb.AppendLine(Message);
            if(Exception != null)
                sb.AppendFormat("Error:\t{0}\n", Exception);
            if (BestLicense != null)
                sb.Append(BestLicense.ToString(outputClassName));
            // Ends the license block, or writes an empty line when there is no license, before the
            // user count.
            sb.AppendLine();
            sb.AppendFormat("Actual users with tokens:\t{0}\n", ActualUniqueUsersWithTokens);
            return sb.ToString();
        }
       
    }
}
