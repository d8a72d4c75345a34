using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace GalteMex.OWA
{
    /// <summary>
    /// Holds the module settings of Settings.config: the log level and the GalteMex API servers
    /// that verify OTPs. Without a settings file the built-in defaults set by Clear apply.
    /// </summary>
    class ModuleConfig : BaseConfig
    {
        /// <summary>
        /// Ordered by severity; entries below CurrentLogLevel are not written.
        /// </summary>
        internal enum LogLevel { Info, Warning, Error, Critical }

        #region Private Members

        private static readonly string className_s = "ModuleConfig";
        private const LogLevel defaultLogLevel_c = LogLevel.Warning;
        // The API service's own default address (its REST endpoint on this machine).
        private const string defaultApiServer_c = "http://localhost:8731/GalteMex/Authentication/";
        private const int defaultApiTimeout_c = 10000;

        #endregion

        #region Constructor

        internal ModuleConfig()
        {
            Clear();
        }

        /// <summary>
        /// Static, so Utility can filter log entries before any settings are read. Initialised
        /// here without touching Utility, whose static constructor logs before it parses.
        /// </summary>
        internal static LogLevel CurrentLogLevel { get; private set; } = defaultLogLevel_c;

        /// <summary>
        /// Base addresses of the API service, tried in this order.
        /// </summary>
        internal List<Uri> ApiServers { get; private set; }

        /// <summary>
        /// Milliseconds to wait for one API server.
        /// </summary>
        internal int ApiTimeout { get; private set; }

        #endregion

        #region BaseConfig Overrides

        internal override void Clear()
        {
            CurrentLogLevel = defaultLogLevel_c;
            ApiServers = new List<Uri> { new Uri(defaultApiServer_c) };
            ApiTimeout = defaultApiTimeout_c;
        }

        internal override void Parse(KeyValueConfigurationCollection values)
        {
            var METHOD = "Parse";

            // No settings file: the defaults stay.
            if (values == null)
                return;

            try
            {
                var s = values["LogLevel"]?.Value;
                if (!string.IsNullOrWhiteSpace(s))
                    CurrentLogLevel = (LogLevel)Enum.Parse(typeof(LogLevel), s.Trim(), true);

                // A comma-separated list, like ToAddress in Smtp.config.
                s = values["ApiServers"]?.Value;
                if (!string.IsNullOrWhiteSpace(s))
                    ApiServers = s.Split(new[] { ',' }).Select(ss => new Uri(ss.Trim().TrimEnd('/') + "/", UriKind.Absolute)).ToList();

                s = values["ApiTimeout"]?.Value;
                if (!string.IsNullOrWhiteSpace(s))
                    ApiTimeout = Convert.ToInt32(s.Trim());
            }
            catch (Exception exc)
            {
                // A value that cannot be read leaves the module non-operational (every logon post
                // gets a 500) until a later reload succeeds.
                Utility.SetNotOperational(true);
                Utility.Log(LogLevel.Error, exc);
                Utility.Log(LogLevel.Error, className_s, METHOD,
                    $"Failed to parse configuration settings. Exchange OWA Integration is non-operational.");
            }
        }

        #endregion
    }
}
