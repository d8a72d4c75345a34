/*
 * Provides the module's shared static services: finding the install folder, loading
 * Settings.config and Smtp.config into ModuleConfig and SmtpConfig, watching those files for
 * edits, appending to a log file, emailing Critical log lines, and resolving UPNs through Active
 * Directory. The static constructor loads settings once. After StartSettingWatcher is called,
 * edits reach OnChanged or OnRenamed, which rerun GetSettings, and that in turn runs
 * GetSmtpSettings. Configuration state is guarded by lockcfg and log writes by locklog. A
 * three-level status tracks health; NotRecoverable, set when the install folder is missing, is
 * never cleared and turns off Settings.config loading and the watcher.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Mail;
using System.Security.Principal;
using System.IO;
using System.Runtime.InteropServices;
using System.DirectoryServices;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalteMex.OWA
{
    #region Utility

    internal static class Utility
    {
        /// <summary>
        /// Sends text to an attached debugger; it is called only as the fallback when a log file
        /// write fails.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "OutputDebugString")]
        private static extern void OutputDebugString(string message);

        /// <summary>
        /// Cached install folder, filled lazily by BaseDirectory; the settings, SMTP and log paths
        /// are all built from it.
        /// </summary>
        private static string baseDirectory_s;
        private static readonly string settingFile_s;
        private static readonly string settingSmtpFile_s;
        private static readonly string logFile_s;

        /// <summary>
        /// Holds the AppSettings read from Settings.config, or null when no file was parsed;
        /// IsUsingEmbeddedConfig and GetConfigSetting both key off that null.
        /// </summary>
        private static KeyValueConfigurationCollection settings_s;
        /// <summary>
        /// Assigned only when the constructor finds the state recoverable, which is why
        /// Start/StopSettingWatcher check IsRecoverable before touching it.
        /// </summary>
        private static readonly FileSystemWatcher watcher;
        private static ModuleConfig config_s;
        private static SmtpConfig smtpConfig_s;
        private static readonly object lockcfg;
        private static readonly object locklog;

        /// <summary>
        /// The declaration order matters: IsRecoverable uses &lt;, so Operational and Recoverable
        /// both count as recoverable.
        /// </summary>
        private enum Status { Operational, Recoverable, NotRecoverable }
        private static Status status_s;

        private static readonly string className_s;
        /// <summary>
        /// Name and time of the last Changed event that was handled, which OnChanged uses to drop
        /// the duplicate event a single save can raise.
        /// </summary>
        private static Tuple<DateTime, string> lastChangedFile_s;

        /// <summary>
        /// Config and SmtpConfig must exist before GetSettings runs, because it clears and parses
        /// them in place. GetSettings reads BaseDirectory, which may mark the state NotRecoverable,
        /// so the watcher is only built after that check. It stays idle until StartSettingWatcher
        /// turns on event raising.
        /// </summary>
        static Utility()
        {
            settingFile_s = "Settings.config";
            settingSmtpFile_s = "Smtp.config";
            logFile_s = "OWA Integration.log";

            lockcfg = new object();
            locklog = new object();

            status_s = Status.Operational;
            className_s = "Utility";
            lastChangedFile_s = null;
            Config = new ModuleConfig();
            SmtpConfig = new SmtpConfig();

            GetSettings();

            if (!IsRecoverable) return;

            watcher = new FileSystemWatcher();
            watcher.Path = BaseDirectory;
            watcher.IncludeSubdirectories = false;
            watcher.Filter = "*.config";
            watcher.Changed += OnChanged;
            // A file saved by rename (editors, installers) raises Renamed rather than Changed.
            watcher.Renamed += OnRenamed;
            // LastWrite covers in-place saves and FileName covers renames into the folder.
            watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName;
        }

        /// <summary>
        /// Returns true for loopback addresses and for any address this host resolves to;
        /// unparsable input returns false, and lookup errors are logged and also return false.
        /// </summary>
        internal static bool IsLocalIPAddress(string ipAddress)
        {
            string functionName = "CheckIPAddress";

            try
            {
                //parse out IP address
                IPAddress address = null;
                bool isIpAddress = IPAddress.TryParse(ipAddress, out address);

                //return false if unsuccessful
                if (!isIpAddress) return false;

                //check if address belongs to localhost
                if (IPAddress.IsLoopback(address)) return true;

                bool isLocalHostAddress = false;

                // Every address of the local host name is checked, so a non-loopback address on
                // any local adapter counts as local.
                IPAddress[] hostAddresses = Dns.GetHostAddresses(Dns.GetHostName());
                
                //compare againts local server's IP addresses
                if (hostAddresses.Length > 0)
                {
                    foreach (IPAddress localAddress in hostAddresses)
                    {
                        if (localAddress.Equals(address))
                        {
                            isLocalHostAddress = true;
                            break;
                        }
                    }
                }

                return isLocalHostAddress;
            }
            catch (Exception ex)
            {
                Log(ModuleConfig.LogLevel.Error, className_s, functionName, "Exception caught");
                Log(ModuleConfig.LogLevel.Error, ex);
                return false;
            }
        }

        internal static string BaseDirectory
        {
            get
            {
                if (String.IsNullOrEmpty(baseDirectory_s))
                {
                    string path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    // A 32-bit process on 64-bit Windows gets the "(x86)" folder, so the path is
                    // redirected. Example: C:\Program Files (x86) becomes C:\Program Files, then
                    // C:\Program Files\GalteMex\Exchange 2013 OWA Integration.
                    path = (path.Contains("x86")) ? Environment.ExpandEnvironmentVariables(@"%systemdrive%\Program Files") : path;
                    baseDirectory_s = Path.Combine(path, @"GalteMex\Exchange 2013 OWA Integration");

                    // A missing folder marks the module NotRecoverable. The path stays cached, so
                    // this check runs only on the first access.
                    if (!Directory.Exists(baseDirectory_s))
                    {
                        // false = not recoverable
                        Utility.SetNotOperational(false);
                    }
                }

                return baseDirectory_s;
            }
            
        }

        private static string SettingFilePath
        {
            get
            {
                string path = Path.Combine(BaseDirectory, settingFile_s);
                return path;
            }
        }

        private static string SmtpSettingFilePath
        {
            get
            {
                string path = Path.Combine(BaseDirectory, settingSmtpFile_s);
                return path;
            }
        }

        internal static string LogFilePath
        {
            get
            {
                // Log files go in a Log subfolder. File.AppendAllText does not create folders, so
                // if that folder is missing every write fails and goes to the debugger fallback.
                string path = Path.Combine(BaseDirectory, "Log", logFile_s);
                return path;
            }
        }

        /// <summary>
        /// Does nothing when the state is not recoverable, which matches the constructor leaving
        /// the watcher unassigned in that case.
        /// </summary>
        internal static void StartSettingWatcher()
        {
            if (!IsRecoverable) return;

            watcher.EnableRaisingEvents = true;
        }

        internal static void StopSettingWatcher()
        {
            if (!IsRecoverable) return;

            watcher.EnableRaisingEvents = false;
        }

        internal static bool IsOperational
        {
            get { return (status_s == Status.Operational); }
        }

        internal static bool IsRecoverable
        {
            get { return (status_s < Status.NotRecoverable); }
        }

        internal static bool IsUsingEmbeddedConfig
        {
            get { return (settings_s == null); }
        }

        /// <summary>
        /// The Critical entry, which is also emailed, is written only on leaving Operational, so
        /// repeated calls log once. Once NotRecoverable is set, it is never downgraded.
        /// </summary>
        internal static void SetNotOperational(bool recoverable)
        {
            string functionName = "SetNotOperational";

            if (IsOperational) Log(ModuleConfig.LogLevel.Critical, className_s, functionName, "Exchange OWA Integration has entered non-operational mode.");
            if (status_s != Status.NotRecoverable)
            {
                status_s = (recoverable ? Status.Recoverable : Status.NotRecoverable);
            }
        }

        /// <summary>
        /// Clears a Recoverable failure on each reload but never lifts NotRecoverable.
        /// </summary>
        private static void SetOperational()
        {
            if (status_s != Status.NotRecoverable)
            {
                status_s = Status.Operational;
            }
        }

        /// <summary>
        /// Returns null when the state is not recoverable, when no settings file was parsed, or
        /// when the key is absent.
        /// </summary>
        internal static string GetConfigSetting(string strSettingName)
        {
            if (!IsRecoverable || IsUsingEmbeddedConfig) return null;

            string strValue;

            lock (lockcfg)
            {
                //get the setting value
                var setting = settings_s[strSettingName];

                //return it
                strValue = ((setting == null) || (setting.Value == null)) ? null : setting.Value;
            }

            return strValue;
        }

        /// <summary>
        /// Only the reference is read under the lock. GetSettings clears and reparses this same
        /// instance in place, so callers see changes as they happen.
        /// </summary>
        internal static ModuleConfig Config
        {
            get
            {
                ModuleConfig ret;

                lock (lockcfg)
                {
                    ret = config_s;
                }

                return ret;
            }
            private set { config_s = value; }
        }

        internal static SmtpConfig SmtpConfig
        {
            get
            {
                SmtpConfig smtpConfig;

                lock (lockcfg)
                {
                    smtpConfig = smtpConfig_s;
                }

                return smtpConfig;
            }
            private set { smtpConfig_s = value; }
        }

        //Log without exceptions to log function
        internal static void Log(ModuleConfig.LogLevel level, string component, string fun, string msg)
        {
            //If log level is not valid don't log it
            if (level < ModuleConfig.CurrentLogLevel) return;

            //Get log level string
            string logLevel = level.ToString().Substring(level.ToString().LastIndexOf('.') + 1);

            //Log line structure:
            //
            //  Timestamp [Level] component:function - message description

            StringBuilder logMsg = new StringBuilder();
            // An enum's ToString has no dot, so LastIndexOf gives -1 and the whole name is used. A
            // line looks like "<day/month/year time> [Warning] Utility:GetSettings - Not parsing
            // configuration settings".
            logMsg.AppendFormat("{0} [{1}] ", DateTime.Now.ToString("dd'/'MM'/'yyyy HH:mm:ss.ffff"), logLevel);
            logMsg.AppendFormat("{0}:{1} - {2}", component, fun, msg);
            logMsg.AppendLine();
            //Log to file
            string strLog = logMsg.ToString();
            LogInternal(strLog);

            //send email if errors
            if (level == ModuleConfig.LogLevel.Critical)
            {
                // Only Critical entries are mailed. SendMail reports its own problems at Error
                // level, so they do not trigger another email.
                SendMail(strLog);
            }
        }

        //Log Exception to logging function
        internal static void Log(ModuleConfig.LogLevel level, Exception ex)
        {
            //If log level is not valid don't log it
            if (level < ModuleConfig.CurrentLogLevel) return;

            // This overload writes the full exception text, including its stack trace, with no
            // component or function name, and it never sends email, even at Critical.
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("[{0}] ", DateTime.Now.ToString("dd'/'MM'/'yyyy HH:mm:ss.ffff"));
            sb.AppendFormat("Exception: {0}", ex.ToString());
            sb.AppendLine();

            //Log to file
            LogInternal(sb.ToString());
        }

        /// <summary>
        /// Starts the write on a pool thread and does not wait, so Log returns at once and entries
        /// from different threads may be written out of order. Any failure goes to the debugger
        /// instead of being thrown.
        /// </summary>
        private static void LogInternal(string msg)
        {
            // create a task to carry out the logging task
            var startNew = Task.Run(() =>
            {
                try
                {
                    var taken = false;
                    try
                    {
                        // The ref flag lets finally release locklog only if it was actually
                        // acquired.
                        Monitor.Enter(locklog, ref taken);
                        File.AppendAllText(LogFilePath, msg ?? "no log message");
                    }
                    finally
                    {
                        if (taken)
                            Monitor.Exit(locklog);
                    }
                }
                catch (Exception exception)
                {
                    // Uses the inner exception's message where there is one.
                    var ex = exception.InnerException == null ? exception : exception.InnerException;
                    var str = ex.Message ?? "no description";
                    var builder = new StringBuilder();
                    builder.AppendFormat("Logging failure. Exception: \"{0}\", log: \"{1}\"", str, msg ?? "no log message");
                    OutputDebugString(builder.ToString());
                }
            });
        }

        /// <summary>
        /// Reloads all settings when a .config file in the base folder is written.
        /// </summary>
        private static void OnChanged(object source, FileSystemEventArgs e)
        {
            //only process if the file extension is .config
            if (!e.Name.EndsWith(".config")) return;

            if ((lastChangedFile_s != null) && (lastChangedFile_s.Item2 == e.Name))
            {
                // Two events for the same file within 200 ms count as one save. For example, at
                // t=0 the file reloads and is recorded; at t=50 ms the event is skipped and the
                // record cleared, so a third event would reload again.
                if (DateTime.Now.Subtract(lastChangedFile_s.Item1).TotalMilliseconds < 200)
                {
                    //we ignore the second event and reset it
                    lastChangedFile_s = null;
                    return;
                }
            }

            lastChangedFile_s = new Tuple<DateTime, string>(DateTime.Now, e.Name);

            GetSettings();
        }

        /// <summary>
        /// Reloads without the debounce or extension check that OnChanged applies.
        /// </summary>
        private static void OnRenamed(object source, RenamedEventArgs e)
        {
            GetSettings();
        }

        /// <summary>
        /// Rebuilds Config from Settings.config, or from nothing when the file is missing or
        /// unreadable. It always ends by reloading the SMTP settings.
        /// </summary>
        private static void GetSettings()
        {
            string functionName = "GetSettings";

            // This is decided before SetOperational, so a module that was NotRecoverable keeps
            // skipping the file.
            bool useEmbededCfg = ((!IsRecoverable) || (!File.Exists(SettingFilePath)));

            // Resets a Recoverable failure before reloading, and resets the current server index
            // to 0.
            SetOperational();
            //reset current exchange server
            ApiClient.CurrentServer = 0;
            Config.Clear();

            if (useEmbededCfg)
            {
                Log(ModuleConfig.LogLevel.Warning, className_s, functionName, "Not parsing configuration settings");

                lock (lockcfg)
                {
                    settings_s = null;
                    // Parse gets null, the same state IsUsingEmbeddedConfig reports as embedded
                    // configuration.
                    Config.Parse(settings_s);
                }
            }
            else
            {
                try
                {
                    //get access to setting file
                    var map = new ExeConfigurationFileMap { ExeConfigFilename = SettingFilePath };
                    // Opens the file as if it were an executable's .config, so only its
                    // appSettings section is used.
                    var config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);

                    //save to local variable and parse it
                    lock (lockcfg)
                    {
                        settings_s = config.AppSettings.Settings;
                        Config.Parse(settings_s);
                    }

                    Log(ModuleConfig.LogLevel.Info, className_s, functionName, "Configuration settings have been parsed");
                }
                catch (Exception ex)
                {
                    // A parse failure falls back to the same null state as a missing file, so
                    // Config never keeps half-parsed values.
                    lock (lockcfg)
                    {
                        settings_s = null;
                        Config.Parse(settings_s);
                    }

                    Log(ModuleConfig.LogLevel.Error, ex);
                }
            }

            // Runs on every path, even when Settings.config was absent, so SMTP settings load on
            // their own.
            GetSmtpSettings();
        }

        /// <summary>
        /// Clears SmtpConfig first, so a missing or broken Smtp.config leaves email turned off.
        /// These problems are logged at Error level rather than Critical, so they never try to send
        /// mail.
        /// </summary>
        private static void GetSmtpSettings()
        {
            string functionName = "GetSmtpSettings";

            bool fileExists = File.Exists(SmtpSettingFilePath);


            lock (lockcfg)
            {
                SmtpConfig.Clear();
            }

            if (!fileExists)
            {
                Log(ModuleConfig.LogLevel.Error, className_s, functionName, "SMTP settings file doesn't exist. The SMTP functionality will be disabled.");
                return;
            }

            //process settings file
            try
            {
                //get access to setting file
                var map = new ExeConfigurationFileMap { ExeConfigFilename = SmtpSettingFilePath };
                var config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);

                //parse it
                lock (lockcfg)
                {
                    var smtpSettings = config.AppSettings.Settings;
                    SmtpConfig.Parse(smtpSettings);
                }

                Log(ModuleConfig.LogLevel.Info, className_s, functionName, "SMTP settings have been parsed");
            }
            catch (Exception ex)
            {
                lock (lockcfg)
                {
                    SmtpConfig.Clear();
                }

                Log(ModuleConfig.LogLevel.Error, ex);
                Log(ModuleConfig.LogLevel.Error, className_s, functionName, "Exception while processing SMTP settings file. The SMTP functionality will be disabled.");
            }
        }

        /// <summary>
        /// Escapes the characters that are special in LDAP search filters (RFC 4515) as backslash
        /// plus hex code; for example, a*b becomes a\2ab.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            StringBuilder escaped = new StringBuilder();

            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': escaped.Append(@"\5c"); break;
                    case '*': escaped.Append(@"\2a"); break;
                    case '(': escaped.Append(@"\28"); break;
                    case ')': escaped.Append(@"\29"); break;
                    case '\0': escaped.Append(@"\00"); break;
                    default: escaped.Append(c); break;
                }
            }

            return escaped.ToString();
        }

        internal static string UpnToSamAccountName(string upn)
        {
            string functionName = "UpnToSamAccountName";

            string username = null;

            if (String.IsNullOrWhiteSpace(upn) || !upn.Contains("@"))
            {
                Log(ModuleConfig.LogLevel.Warning, className_s, functionName, "Invalid UPN: " + (upn ?? "<no data>"));
                return username;
            }
            else
            {
                Log(ModuleConfig.LogLevel.Info, className_s, functionName, "Processing UPN: " + upn);
            }

            //Ref: https://msdn.microsoft.com/en-us/library/aa367016%28v=vs.85%29.aspx?f=255&MSPPError=-2147217396#building_the_filter
            string searchFilter = "(&(objectCategory=person)(objectClass=user)(userPrincipalName=" + EscapeLdapFilterValue(upn) + "))";
            string[] searchProperties = { "samAccountName", "objectSid" };

            //Ref: http://stackoverflow.com/a/925388
            string distinguishedName = string.Format("GC://{0}", System.DirectoryServices.ActiveDirectory.Forest.GetCurrentForest().Name);
            DirectoryEntry directoryEntry = new DirectoryEntry(distinguishedName); //defaults to logged-in user's credentials

            using (DirectorySearcher directorySearcher = new DirectorySearcher(directoryEntry, searchFilter, searchProperties, SearchScope.Subtree))
            {
                //execute the search
                SearchResult result = directorySearcher.FindOne();

                if (result != null)
                {
                    //parse out the username and sid
                    string samAccountName = result.Properties["samAccountName"][0].ToString();
                    byte[] objectSid = (byte[])result.Properties["objectSid"][0];

                    //use the SID to query the gc's trusted domains for a mapping to NTAccount (DOMAIN\username)
                    //this is required for GetMailboxPermission (Add-MailboxPermission) to work in cross-forest situations
                    System.Security.Principal.SecurityIdentifier sid = new SecurityIdentifier(objectSid, 0);

                    try
                    {
                        //if success, construct username in DOMAIN\username format
                        NTAccount ntAccount = (NTAccount)sid.Translate(typeof(NTAccount));
                        username = ntAccount.ToString();
                    }
                    catch (IdentityNotMappedException ex)
                    {
                        Log(ModuleConfig.LogLevel.Warning, ex);
                        // An unmapped SID is only a warning; the search result's account name is
                        // used instead.
                        username = samAccountName;
                    }
                }

                Log(ModuleConfig.LogLevel.Info, className_s, functionName, "Username: " + username);
            }

            return username;
        }


        /// <summary>
        /// Emails a log line to every configured recipient. If SMTP is disabled, or building the
        /// message or sending it fails, it logs an Error and returns without throwing.
        /// </summary>
        internal static void SendMail(string msg)
        {
            string functionName = "SendMail";

            if (!SmtpConfig.Enabled)
            {
                Log(ModuleConfig.LogLevel.Error, className_s, functionName, "Cannot send email, the SMTP functionality is disabled");
                return;
            }

            SmtpClient client = null;
            MailMessage message = null;

            try
            {
                message = new MailMessage();
                // The from address is also used as the display name.
                message.From = new MailAddress(SmtpConfig.FromAddress, SmtpConfig.FromAddress);

                foreach (string sMessage in SmtpConfig.ToAddresses)
                {
                    message.To.Add(sMessage);
                }

                message.Subject = "GalteMex OWA Integration - critical error has been logged";
                message.Body = msg ?? "no description";

                client = new SmtpClient();
                client.Host = SmtpConfig.Server;
                client.EnableSsl = SmtpConfig.UseSSL;
                client.Port = SmtpConfig.Port;
                // Configuration errors, such as a malformed address or an invalid port, are thrown
                // while the message and client are built. They are caught separately from send
                // failures so each is logged with its own message.
                client.Credentials = new NetworkCredential(SmtpConfig.Account, SmtpConfig.Password);
            }
            catch (Exception ex)
            {
                Log(ModuleConfig.LogLevel.Error, ex);
                Log(ModuleConfig.LogLevel.Error, className_s, functionName, "Failed to parse email configuration settings");
                return;
            }

            try
            {
                client.Send(message);
            }
            catch (Exception ex)
            {
                Log(ModuleConfig.LogLevel.Error, ex);
                Log(ModuleConfig.LogLevel.Error, className_s, functionName, "Failed to send email");
            }
        }
    }

    #endregion
}
