using System;
using System.Security.Permissions;

using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Filter;
using log4net.Layout;
using log4net.Repository;
using log4net.Util;

namespace GalteMex.RADIUS.Heartbeat_Helper
{
    using log4net;
    using log4net.Layout;
    using System;
    using ActiveDirectory.Library;
    using ActiveDirectory.Library.Licensing;
    using Microsoft.Win32;

    internal class HeartbeatHelper
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(HeartbeatHelper));

        private static void Main(string[] args)
        {
            try
            {
                //all args should be provided, otherwise it's a failure.
                if (args.Length != 1)
                    throw new ArgumentOutOfRangeException("args");

                string adamServerAndPort = args[0];
                log.InfoFormat("using adamServerAndPort={0}", adamServerAndPort);

                using (GalteMexConfigurationSet galteMexConfigurationSet = new GalteMexConfigurationSet(adamServerAndPort))
                {
                    Licensing licensing = new Licensing(galteMexConfigurationSet);
                    licensing.UpdateLicensingStatus();

                    LicensingStatus status = licensing.GetStoredLicensingStatus();
                    if (status != null && status.State == LicensingStatus.States.TOO_MANY_USERS)
                    {
                        SetUserCountExceedsLicense(true);
                    }
                    else
                    {
                        SetUserCountExceedsLicense(false);
                        Environment.ExitCode = 0;
                    }
                }
            }
            catch (Exception e)
            {
                string errorMessage = e.ToString();
                Console.Error.WriteLine(errorMessage);
                Environment.ExitCode = 1;
            }
        }

        private static void SetUserCountExceedsLicense(bool enable)
        {
            using (RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GalteMex\RADIUS Plugin", true))
            {
                if (rootKey != null)
                {
                    if (enable)
                    {
                        rootKey.SetValue("User count exceeds license", 1, RegistryValueKind.DWord);
                    }
                    else
                    {
                        rootKey.DeleteValue("User count exceeds license", false);
                    }
                }
            }
        }
    }
}
