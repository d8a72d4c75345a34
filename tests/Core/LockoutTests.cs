/*
 * Tests LockoutManager's threshold, timeframe and clearing. The manager reads its settings once
 * per AppDomain, so each case writes or deletes the registry values and then runs in a new
 * AppDomain through a Probe. The values are deleted again afterwards, so no case inherits
 * another's settings.
 */
using System;
using System.Threading;
using GalteMex.API.Library;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests.Core
{
    /// <summary>
    /// 009 LockoutManager. The threshold and timeframe are read once per AppDomain (static
    /// constructors), so each case runs in a fresh AppDomain after writing the registry values.
    /// </summary>
    [Collection("Serial")]
    public class LockoutTests
    {
        private const string ServiceKey = @"HKEY_LOCAL_MACHINE\Software\GalteMex\API Service";

        public LockoutTests()
        {
            TestEnvironment.Init();
        }

        /// <summary>
        /// Probe derives from MarshalByRefObject, so the instance created in the new domain is
        /// called through a proxy, and its LockoutManager calls use that domain's statics.
        /// </summary>
        public class Probe : MarshalByRefObject
        {
            /// <summary>
            /// Entry i of the result is IsLockout checked right after failure i+1.
            /// </summary>
            public bool[] FailAndCheck(string user, int failures)
            {
                var locked = new bool[failures];
                for (int i = 0; i < failures; i++)
                {
                    LockoutManager.SetLockout(user);
                    locked[i] = LockoutManager.IsLockout(user);
                }
                return locked;
            }

            public bool IsLockout(string user)
            {
                return LockoutManager.IsLockout(user);
            }

            public void Clear(string user)
            {
                LockoutManager.ClearLockout(user);
            }
        }

        /// <summary>
        /// The values are written, or deleted (false: no error if absent), before the domain exists
        /// so its static constructors see them. The finally block unloads the domain and removes
        /// both values whether or not the body's assertions pass.
        /// </summary>
        private static T InFreshDomain<T>(int? threshold, int? timeframe, Func<Probe, T> body)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\GalteMex\API Service"))
            {
                if (threshold.HasValue) key.SetValue("Lockout Threshold", threshold.Value, RegistryValueKind.DWord);
                else key.DeleteValue("Lockout Threshold", false);
                if (timeframe.HasValue) key.SetValue("Lockout Timeframe", timeframe.Value, RegistryValueKind.DWord);
                else key.DeleteValue("Lockout Timeframe", false);
                key.Flush();
            }
            // The same base directory lets the new domain load the test assembly and its
            // references.
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory };
            var domain = AppDomain.CreateDomain("lockout-" + Guid.NewGuid().ToString("N"), null, setup);
            try
            {
                var probe = (Probe)domain.CreateInstanceAndUnwrap(typeof(Probe).Assembly.FullName, typeof(Probe).FullName);
                return body(probe);
            }
            finally
            {
                AppDomain.Unload(domain);
                using (var key = Registry.LocalMachine.CreateSubKey(@"Software\GalteMex\API Service"))
                {
                    key.DeleteValue("Lockout Threshold", false);
                    key.DeleteValue("Lockout Timeframe", false);
                }
            }
        }

        [Fact]
        public void LocksAtThresholdThenUnlocksAfterTimeframe()
        {
            InFreshDomain<object>(3, 1, p =>
            {
                // With threshold 3, the first two failures leave the user unlocked and the third
                // locks.
                Assert.Equal(new[] { false, false, true }, p.FailAndCheck(" Alice", 3));
                // Names are trimmed and lower-cased: another spelling is the same user.
                Assert.True(p.IsLockout("alice "));
                Assert.False(p.IsLockout("bob"));
                // After a 2.5 s wait with timeframe 1, the lockout has run out.
                Thread.Sleep(2500);
                Assert.False(p.IsLockout("alice"));
                return null;
            });
        }

        [Fact]
        public void ClearLockoutResetsTheCount()
        {
            InFreshDomain<object>(2, 2, p =>
            {
                // With threshold 2, failures at t=0 lock carol, and the clear resets her count.
                Assert.Equal(new[] { false, true }, p.FailAndCheck("carol", 2));
                p.Clear("carol");
                Thread.Sleep(1000);
                // At t≈1 s a single failure does not lock, so the count restarted from zero.
                Assert.Equal(new[] { false }, p.FailAndCheck("carol", 1));
                // The cleared entry's timer runs out now and leaves the newer count alone.
                Thread.Sleep(1300);
                // At t≈2.3 s the t=0 entries are past the 2 s timeframe, while the t≈1 s failure
                // still counts, so this failure makes two and locks.
                Assert.Equal(new[] { true }, p.FailAndCheck("carol", 1));
                return null;
            });
        }

        [Fact]
        public void NoThresholdNeverLocks()
        {
            // With neither value set, 50 failures never lock.
            Assert.DoesNotContain(true, InFreshDomain(null, null, p => p.FailAndCheck("dave", 50)));
        }

        [Fact]
        public void OutOfRangeThresholdFallsBackToDefault()
        {
            var locked = InFreshDomain(5000, null, p => p.FailAndCheck("erin", 30));
            // The threshold of 5000 is ignored: the 30th failure (index 29) locks, so the fallback
            // threshold is 30.
            Assert.False(locked[28]);
            Assert.True(locked[29]);
        }
    }
}
