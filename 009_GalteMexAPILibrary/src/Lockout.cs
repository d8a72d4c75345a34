using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using log4net;

// The OWA module (012) keeps its own per-user lockout with these types.
[assembly: InternalsVisibleTo("GalteMexOWA")]

namespace GalteMex.API.Library
{
    /// <summary>
    /// First holds the attempt count, Second the timer handle that later drops this entry; Second
    /// stays null until SetTimer runs.
    /// </summary>
    internal class Lockout : Pair<AttemptCount, RegisteredWaitHandle>
    {
        private const string regPath_c = @"HKEY_LOCAL_MACHINE\Software\GalteMex\API Service";
        private const string lockoutTimeframeKey_s = "Lockout Timeframe";
        private const int maxLockoutTimeframe_c = 3600;

        private static bool dummy_s;
        private static readonly object lockme;
        private static ManualResetEvent evt_s;
        private static readonly int lockoutTimeframe_s;
        private static readonly int lockoutTimeframeDefault_s;
        private static readonly ILog log;

        internal Lockout(AttemptCount cnt) :
          base(cnt, null)
        {
            _ = dummy_s;
        }

        /// <summary>
        /// Timeframe is in seconds; a missing or unreadable value gives 600, unlike the threshold,
        /// where missing means disabled.
        /// </summary>
        static Lockout()
        {
            lockme = new object();
            // Never signalled here, so registered waits end only by timeout and the callback sees
            // timedOut true.
            evt_s = new ManualResetEvent(false);
            lockoutTimeframeDefault_s = 600;
            log = LogManager.GetLogger(typeof(Lockout));
            try
            {
                int? reg = Utility.GetRegistryInt(regPath_c, lockoutTimeframeKey_s);
                lockoutTimeframe_s = reg.HasValue ? reg.Value : lockoutTimeframeDefault_s;
            }
            catch
            {
                lockoutTimeframe_s = lockoutTimeframeDefault_s;
            }
            // The accepted range is 0 to 3600; 0 is allowed and makes the timer fire almost at
            // once.
            if (lockoutTimeframe_s > maxLockoutTimeframe_c || lockoutTimeframe_s < 0)
            {
                lockoutTimeframe_s = lockoutTimeframeDefault_s;
                log.DebugFormat("Invalid setting for '{0}' reset to default value {1}", lockoutTimeframeKey_s, lockoutTimeframeDefault_s);
                return;
            }
            log.DebugFormat("'{0}' is set to {1}", lockoutTimeframeKey_s, lockoutTimeframe_s);
        }

        internal void SetTimer(string username, ConcurrentDictionary<string, Lockout> dic)
        {
            // One lock shared by all instances, so the Second check and assignment cannot
            // interleave between threads.
            lock (lockme)
            {
                if (Second != null)
                {
                    // a timer/callback has already been set and is still running
                    return;
                }
                // set callback registered
                RegisteredWaitHandle rwh = ThreadPool.RegisterWaitForSingleObject(
                    evt_s,
                    (o, b) =>
                    {
                        Lockout x = this;
                        // Only this entry is removed; if ClearLockout already removed it or a
                        // newer entry took its name, the callback does nothing. Removal resets the count, so a
                        // user is locked for what remains of the window counted from the first
                        // failure, not the last.
                        if (((ICollection<KeyValuePair<string, Lockout>>) dic).Remove(new KeyValuePair<string, Lockout>(((string) o).ToLower(), x)) && (b == false) && (x.Second != null))
                        {
                            // Due to the call to unregister is asynchronous, the parameter (RegisteredWaitHandle)null 
                            // in Unregister() call might result in a IOException subsequently - but since this IOException only 
                            // shows when lockout audit is on which tends to be something like higher audit level and is unlikely on a stable production environment 
                            // we swallow the IOException here rather than surf the garbage in release/audit log all the time.
                            // the real root cause is from Win32 api -- http://blogs.msdn.com/b/pedram/archive/2007/03/20/an-explanation-of-registerwaitforsingleobject-s-ioexception-handle-has-been-invalidated.aspx
                            // we understand and accept this price.
                            try
                            {
                                // The wait was registered to run once, so this only frees the
                                // handle.
                                x.Second.Unregister(null);
                            }
                            catch (System.IO.IOException) {}
                        }
                    },
                    username,
                    TimeSpan.FromSeconds(lockoutTimeframe_s),
                    true);
                // Set after registration; with a very short timeframe the callback can run before
                // this and see Second still null, leaving the handle unfreed.
                Second = rwh;
            }
        }
    }

    public static class LockoutManager
    {
        public static bool IsLockout(string username)
        {
            // if lockout is disabled or the username is
            // empty/null, do nothing and return early
            if (AttemptCount.Disabled || string.IsNullOrWhiteSpace(username))
            {
                return false;
            }

            // Keys are trimmed and lower-cased, so " Bob" and "bob" share one count; the timer
            // callback lower-cases too but does not trim.
            username = TrimUsername(username);
            Lockout l = null;
            if (!lockouts_s.TryGetValue(username, out l))
            {
                return false;
            }
            // Being tracked is not enough; the count must have reached the threshold.
            return (l != null) && l.First.Exceeded();
        }

        public static void SetLockout(string username)
        {
            // if lockout is disabled or the username is
            // empty/null, do nothing and return early
            if (AttemptCount.Disabled || string.IsNullOrWhiteSpace(username))
            {
                return;
            }
            username = TrimUsername(username);
            // Built before GetOrAdd because it may be discarded; only the instance that wins the
            // add starts a timer.
            var cnt = new Lockout(new AttemptCount());
            // if attempt is tracked for the username, get the AttemptCount instance
            Lockout lo = lockouts_s.GetOrAdd(username, cnt);
            // if this is a new username to track, set the weak timer
            // to expire it after lockout timeframe
            if (object.ReferenceEquals(cnt, lo))
            {
                cnt.SetTimer(username, lockouts_s);
            }
            //let's add this failed attempt to the running count
            lo.First.Increment();
        }

        public static void ClearLockout(string username)
        {
            // if lockout is disabled or the username is
            // empty/null, do nothing and return early
            if (AttemptCount.Disabled || string.IsNullOrWhiteSpace(username))
            {
                return;
            }
            username = TrimUsername(username);
            Lockout x;
            // Removing the entry resets the count; its pending timer later finds nothing to
            // remove.
            lockouts_s.TryRemove(username, out x);
        }

        public static string TrimUsername(string name)
        {
            // Throws on null; callers check for null or whitespace before calling.
            return name.Trim().ToLower();
        }

        private static readonly ILog log = LogManager.GetLogger(typeof(LockoutManager));
        private static readonly ConcurrentDictionary<string, Lockout> lockouts_s = new ConcurrentDictionary<string, Lockout>();
    }
}
