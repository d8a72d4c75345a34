/*
 * Holds the SMTP settings read from a key/value configuration collection and decides whether mail
 * sending is enabled. Parse reads ToAddress, FromAddress, SmtpServer, SmtpPort, CredentialName,
 * CredentialPassword and UseSSL in that order, validating each one. It returns at the first
 * missing or invalid value without setting Enabled, and only when all seven pass does it set
 * Enabled to true. Values parsed before a failure remain on their properties. An exception during
 * parsing also marks Utility as not operational.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text.RegularExpressions;

namespace GalteMex.OWA
{
    class SmtpConfig : BaseConfig
    {
        #region Private Members

        private static readonly string className_s = "SmtpConfig";
        private static readonly Regex regexEmailCheck = new Regex(@"^[a-zA-Z0-9.!#$%&'*+/=?^_`{|}~-]+@[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?(?:\.[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?)*$");
        /// <summary>
        /// Two to five digits only, so "587" passes while "8", "58a" and "123456" fail.
        /// </summary>
        private static readonly Regex regexPortCheck = new Regex(@"^\d{2,5}$");
        
        #endregion

        #region Constructor

        /// <summary>
        /// Starts disabled with an empty, non-null recipient list, so Clear and readers can use
        /// ToAddresses before Parse runs.
        /// </summary>
        internal SmtpConfig()
        {
            Enabled = false;
            ToAddresses = new List<string>();
        }

        /// <summary>
        /// Unlike the other properties this one has a non-private setter, so other code in the
        /// assembly can change it after Parse.
        /// </summary>
        internal bool Enabled { get; set; }

        internal List<string> ToAddresses { get; private set; }

        internal string FromAddress { get; private set; }

        internal string Server { get; private set; }

        internal int Port { get; private set; }

        internal bool UseSSL { get; private set; }

        internal string Account { get; private set; }

        internal string Password { get; private set; } 

        #endregion

        #region BaseConfig Overrides

        /// <summary>
        /// Resets only Enabled and the recipients; FromAddress, Server, Port, UseSSL, Account and
        /// Password keep their last values.
        /// </summary>
        internal override void Clear()
        {
            Enabled = false;
            ToAddresses.Clear();
        }

        internal override void Parse(KeyValueConfigurationCollection values)
        {
            var METHOD = "Parse";

            try
            {
                // An empty or missing collection only logs and returns, leaving Enabled unchanged.
                if (values == null || values.Count == 0)
                {
                    Utility.Log(ModuleConfig.LogLevel.Error, className_s, METHOD, 
                        "Input not provided, exiting. The SMTP functionality will be disabled.");
                    return;
                }

                #region ToAddress setting

                // The settings come from the values collection (Smtp.config).
                var s = values["ToAddress"]?.Value;
                if (!string.IsNullOrWhiteSpace(s))
                {
                    var toAddresses = s.Split(new[] { ',' });
                    ToAddresses = toAddresses.Select(ss => ss.Trim()).ToList();
                    foreach(var to in ToAddresses)
                        if (!regexEmailCheck.IsMatch(to))
                        {
                            Utility.Log(ModuleConfig.LogLevel.Error, className_s, METHOD,
                                $"Invalid 'To' email \"{to}\". The SMTP functionality will be disabled.");
                            return;
                        }
                }
                else
                {
                    Utility.Log(ModuleConfig.LogLevel.Error, className_s, METHOD, 
                        $"No data for 'ToAddress' configuration element. " +
                        "The SMTP functionality will be disabled.");
                    return;
                }

                #endregion

                #region From Address setting

                s = values["FromAddress"]?.Value;
                if (!string.IsNullOrWhiteSpace(s))
                {
                    FromAddress = s.Trim();
                    if (!regexEmailCheck.IsMatch(FromAddress))
                    {
                        Utility.Log(ModuleConfig.LogLevel.Error, className_s, METHOD,
                            $"Invalid 'From' email \"{FromAddress}\". The SMTP functionality will be disabled.");
                        return;
                    }
                }
                else
                {
                    Utility.Log(ModuleConfig.LogLevel.Error, className_s, METHOD,
                        $"No data for 'FromAddress' configuration element. The SMTP functionality will be disabled.");
                    return;
                }

                #endregion

                #region SmtpServer

                s = values["SmtpServer"]?.Value;
                if (!string.IsNullOrWhiteSpace(s))
                {
                    Server = s.Trim();
                }
                else
                {
                    Utility.Log(ModuleConfig.LogLevel.Warning, className_s, METHOD,
                        $"No data for 'SmtpServer' configuration element. The SMTP functionality will be disabled.");
                    return;
                }

                #endregion

                #region SmtpPort

                s = values["SmtpPort"]?.Value;
                if (!string.IsNullOrWhiteSpace(s))
                {
                    var p = s.Trim();
                    if(!regexPortCheck.IsMatch(p))
                    {
                        Utility.Log(ModuleConfig.LogLevel.Error, className_s, METHOD,
                            $"Invalid data for 'SmtpPort' configuration element. The SMTP functionality will be disabled.");
                        return;
                    }
                    // Convert.ToInt32 cannot overflow here because the regex allowed at most five
                    // digits.
                    Port = Convert.ToInt32(p);
                }
                else
                {
                    Utility.Log(ModuleConfig.LogLevel.Error, className_s, METHOD,
                        $"No data for 'SmtpPort' configuration element. The SMTP functionality will be disabled.");
                    return;
                }

                #endregion

                #region Credential Name

                s = values["CredentialName"]?.Value;
                if (!string.IsNullOrWhiteSpace(s))
                {
                    Account = s.Trim();
                }
                else
                {
                    Utility.Log(ModuleConfig.LogLevel.Warning, className_s, METHOD,
                        $"No data for 'CredentialName' configuration element. The SMTP functionality will be disabled.");
                    return;
                }

                #endregion

                #region Credential Password

                s = values["CredentialPassword"]?.Value;
                if (!string.IsNullOrWhiteSpace(s))
                {
                    Password = s.Trim();
                }
                else
                {
                    Utility.Log(ModuleConfig.LogLevel.Warning, className_s, METHOD,
                        $"No data for 'CredentialPassword' configuration element. The SMTP functionality will be disabled.");
                    return;
                }

                #endregion

                #region UseSSL

                s = values["UseSSL"]?.Value;
                if (!string.IsNullOrWhiteSpace(s))
                {
                    var v = s.Trim();
                    // Only "true" or "false" in any letter case are accepted; a value such as
                    // "yes" or "1" disables SMTP.
                    if (string.Compare(v, "True", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        UseSSL = true;
                    }
                    else if (string.Compare(v, "False", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        UseSSL = false;
                    }
                    else
                    {
                        Utility.Log(ModuleConfig.LogLevel.Warning, className_s, METHOD,
                            $"Invalid data for 'UseSSL' configuration element. The SMTP functionality will be disabled.");
                        return;
                    }
                }
                else
                {
                    Utility.Log(ModuleConfig.LogLevel.Warning, className_s, METHOD,
                        $"No data for 'UseSSL' configuration element. The SMTP functionality will be disabled.");
                    return;
                }

                #endregion

                // Reached only when all seven settings were present and valid.
                Enabled = true;

            }
            catch (Exception exc)
            {
                // A parse exception is handled more severely than a bad value: besides leaving
                // SMTP as it is, it marks Utility as not operational.
                Utility.SetNotOperational(true);
                Utility.Log(ModuleConfig.LogLevel.Error, exc);
                Utility.Log(ModuleConfig.LogLevel.Error, className_s, METHOD, 
                    $"Failed to parse SMTP configuration settings. Exchange OWA Integration is non-operational.");
            }
        } 

        #endregion
        
    }

}
