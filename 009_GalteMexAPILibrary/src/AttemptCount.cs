/*
 * Counts failed attempts for one caller and reports when the count reaches a threshold that the
 * static constructor reads once from the registry. A missing or unreadable value gives 0, which
 * disables lockouts. A value above 1000 or below 0 falls back to 30. Increment and Exceeded go
 * through Interlocked, so threads can share one instance.
 */
using System.Threading;
using log4net;

namespace GalteMex.API.Library
{
    internal class AttemptCount
    {
        private const string regPath_c = @"HKEY_LOCAL_MACHINE\Software\GalteMex\API Service";
        private const string lockoutThresholdKey_s = "Lockout Threshold";
        private const int maxLockoutThreshold_c = 1000;

        private long count_m;
        private static bool dummy_s;
        /// <summary>
        /// Zero means lockouts are off; it is assigned only in the static constructor.
        /// </summary>
        private static readonly int lockoutThreshold_s;
        private static readonly int lockoutThresholdDefault_s = 30;
        private static readonly ILog log = LogManager.GetLogger(typeof(AttemptCount));

        internal static bool Disabled
        {
            get
            {
                return lockoutThreshold_s == 0;
            }
        }

        private long Count
        {
            get
            {
                // even though we don't need Interlocked.Read but it never hurts
                // to be safe
                return Interlocked.Read(ref count_m);
            }
        }

        static AttemptCount()
        {
            try
            {
                int? reg = Utility.GetRegistryInt(regPath_c, lockoutThresholdKey_s);
                // A missing value gives 0 and switches lockouts off; it does not pick the default.
                lockoutThreshold_s = reg.HasValue ? reg.Value : 0;
            }
            catch
            {
                lockoutThreshold_s = 0;
            }

            if (lockoutThreshold_s == 0)
            {
                log.Debug("Lockouts disabled");
            }
            // A setting of 5000 or -1 becomes 30, so a negative value does not disable lockouts;
            // the return skips the second log line.
            if (lockoutThreshold_s > maxLockoutThreshold_c || lockoutThreshold_s < 0)
            {
                lockoutThreshold_s = lockoutThresholdDefault_s;
                log.DebugFormat("Invalid setting for '{0}' reset to default value {1}", lockoutThresholdKey_s, lockoutThresholdDefault_s);
                return;
            }
            if (lockoutThreshold_s != 0)
            {
                log.DebugFormat("'{0}' is set to {1}", lockoutThresholdKey_s, lockoutThreshold_s);
            }
        }

        internal AttemptCount()
        {
            count_m = 0;
            _ = dummy_s;
        }

        internal bool Exceeded()
        {
            // With a threshold of 3, the third Increment makes Count 3 and this returns true; the
            // Disabled check is needed because a threshold of 0 would pass any count.
            return !Disabled && Count >= lockoutThreshold_s;
        }

        internal void Increment()
        {
            Interlocked.Increment(ref count_m);
        }
    }
}
