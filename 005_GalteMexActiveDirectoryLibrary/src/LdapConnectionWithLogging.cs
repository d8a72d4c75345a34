/*
 * An LdapConnection subclass that adds debug logging to each request and warns on directory
 * errors. The SendRequest override and the quieter SendRequestWithoutMakingDetailedErrorLogs both
 * go through SendRequestCore. That method logs the request as DSML XML with galtemexBlob values
 * masked, sends it through the base class and logs the result code. On DirectoryOperationException
 * it logs a warning, in the detailed variant only, and then rethrows. The asynchronous Begin/End
 * pair applies the same logging around the base class's asynchronous send, and
 * ValidateDomainCredentials separately checks a username and password by binding a plain
 * LdapConnection.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.IO;

namespace GalteMex.ActiveDirectory.Library
{
    /// <summary>
    /// LdapConnection that logs each request at debug level with the "galtemexBlob" attribute
    /// values masked, and logs directory errors with the full exception text.
    /// </summary>
    public class LdapConnectionWithLogging : LdapConnection
    {
        static log4net.ILog log = log4net.LogManager.GetLogger(typeof(LdapConnectionWithLogging));

        /// <summary>
        /// The LDAP result code invalidCredentials, compared with LdapException.ErrorCode when a
        /// bind fails.
        /// </summary>
        private const int LdapInvalidCredentials = 49;

        private string _servers;
        /// <summary>
        /// Matches namespace declarations, a space then xmlns or xmlns:prefix equal to a quoted
        /// value of letters, digits, colons, slashes, dots or hyphens, so they can be removed from
        /// logged XML.
        /// </summary>
        private Regex _regexRemoveNamespaces = new Regex(" xmlns[:A-Za-z]*=\\\"[0-9A-Za-z:\\/\\.-]+\\\"");

        /// <summary>
        /// Builds the server label used as the prefix of each log line. Server names are joined
        /// with commas; with none listed the label is "(default)". When no colon appears anywhere,
        /// the identifier's port is appended, so ["dc1","dc2"] on port 389 gives "dc1,dc2:389",
        /// while "dc1:636" is kept as it is.
        /// </summary>
        public LdapConnectionWithLogging(LdapDirectoryIdentifier identifier, NetworkCredential credential, AuthType authType)
            : base(identifier, credential, authType)
        {
            _servers = null;

            foreach (string server in identifier.Servers)
            {
                if (_servers == null)
                    _servers = server;
                else
                    _servers = _servers + "," + server;
            }
            _servers = _servers ?? "(default)";
            if (!_servers.Contains(':'))
                _servers = _servers + ":" + identifier.PortNumber;
        }

        public override DirectoryResponse SendRequest(DirectoryRequest request)
        {
            return SendRequestCore(request, true);
        }

        public DirectoryResponse SendRequestWithoutMakingDetailedErrorLogs(DirectoryRequest request)
        {
            return SendRequestCore(request, false);
        }

        public IAsyncResult BeginSendRequestWithLogging(DirectoryRequest request,
                                                        PartialResultProcessing partialMode,
                                                        AsyncCallback callback,
                                                        object state)
        {
            // Logs the request and starts the base class's asynchronous send. The result, and any
            // error, is logged only when EndSendRequestWithLogging completes the operation.
            bool debug = log.IsDebugEnabled;
            LogRequest(request, debug);
            return base.BeginSendRequest(request, partialMode, callback, state);
        }

        public IAsyncResult BeginSendRequestWithLogging(DirectoryRequest request,
                                                        TimeSpan requestTimeout,
                                                        PartialResultProcessing partialMode,
                                                        AsyncCallback callback,
                                                        object state)
        {
            bool debug = log.IsDebugEnabled;
            LogRequest(request, debug);
            return base.BeginSendRequest(request, requestTimeout, partialMode, callback, state);
        }

        public DirectoryResponse EndSendRequestWithLogging(IAsyncResult asyncResult)
        {
            bool debug = log.IsDebugEnabled;
            try
            {
                // On this path exceptions are always logged in detail, since the asynchronous
                // sends have no quiet variant.
                return LogResponse(EndSendRequest(asyncResult), debug);
            }
            catch (DirectoryOperationException ex)
            {
                LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Shared path for synchronous sends. Setting detailedErrorLogs to false suppresses only
        /// the warning for a DirectoryOperationException; the debug lines for the request and
        /// response, and the rethrow, happen either way. Other exception types pass through without
        /// being logged here.
        /// </summary>
        private DirectoryResponse SendRequestCore(DirectoryRequest request, bool detailedErrorLogs)
        {
            // The debug flag is read once per call, so the request and response logging agree even
            // if the level changes during the call.
            bool debug = log.IsDebugEnabled;
            LogRequest(request, debug);
            try
            {
                return LogResponse(base.SendRequest(request), debug);
            }
            catch (DirectoryOperationException ex)
            {
                if (detailedErrorLogs)
                    LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Builds the log text only at debug level. The request is wrapped in a DsmlRequestDocument
        /// to get its XML, masked, written after the server label, and stripped of namespace
        /// declarations.
        /// </summary>
        private void LogRequest(DirectoryRequest request, bool debug)
        {
            if (debug)
            {
                DsmlRequestDocument document = new DsmlRequestDocument();
                document.Add(request);
                XmlDocument doc = document.ToXml();

                // Every attr element named galtemexBlob, in any casing, has all its values
                // replaced by a single "filtered" value before the XML is written, so the log
                // never holds those values.
                foreach (XmlNode attrNode in doc.GetElementsByTagName("attr"))
                {
                    if (attrNode.Attributes["name"].Value.Equals("galtemexBlob", StringComparison.OrdinalIgnoreCase))
                    {
                        // this node has children with the attribute values -- remove them
                        foreach (XmlNode valueNode in attrNode.ChildNodes.Cast<XmlNode>().ToList())
                        {
                            // The children were first copied into a list, because removing nodes
                            // while iterating the live ChildNodes collection would skip some of
                            // them.
                            attrNode.RemoveChild(valueNode);
                        }
                        attrNode.AppendChild(doc.CreateElement("value"));
                        // After the removals, the new value element is the only child, so it sits
                        // at index 0.
                        attrNode.ChildNodes[0].AppendChild(doc.CreateTextNode("filtered"));
                    }
                }

                StringWriter sw = new StringWriter();
                sw.Write(_servers);
                sw.Write(" sending request: ");
                doc.WriteTo(new XmlTextWriter(sw));

                string str = _regexRemoveNamespaces.Replace(sw.ToString(), "");
                log.Debug(str);
            }
        }

        private DirectoryResponse LogResponse(DirectoryResponse response, bool debug)
        {
            if (debug)
                log.DebugFormat("got result from {0}: code={1} error={2}", _servers, response.ResultCode.ToString(), response.ErrorMessage);
            return response;
        }

        private void LogException(DirectoryOperationException ex)
        {
            // LDAP errors are returned by ex.ToString() but not by ex.Message, unless some configurations are altered
            // so let's put the whole exception message in in the log, it's cleaner and probably contains more detail
            // than even alowing errors along the response
            // (see http://msdn.microsoft.com/en-us/library/windows/desktop/ms681386(v=vs.85).aspx for a list of possible LDAP error codes)

            if (ex.Response == null)
            {
                log.WarnFormat("LDAP error while connected to {0} but Response is null!:\n{1}", _servers, ex.ToString());
                return;
            }

            string errorMessage = ex.Response.ErrorMessage ?? "(ErrorMessage is null)";
            errorMessage = errorMessage.Trim();

            // sometimes error messages contain deceptive numbers, like this:
            // "00002029: finished task\x00"
            // the number should actually be 8 digits, but when the message terminates early, you could miss it
            // thus, we correct this to say:
            // "00002029 (ERROR_DS_FINISHED_TASK: One or more replication tasks have been killed.): finished task"
            // in order to be helpful to the user
            int errorCode;
            // Applies when the trimmed message begins with eight hex digits and a colon.
            // "0000052E: ..." parses to 1326, and the Win32 text for that code is appended in
            // parentheses at the end. Shorter messages, and those without a colon at index 8, are
            // logged unchanged.
            if (errorMessage.Length >= 9 && errorMessage[8] == ':'
                && Int32.TryParse(errorMessage.Substring(0, 8),
                                  System.Globalization.NumberStyles.HexNumber,
                                  null,
                                  out errorCode))
            {
                System.ComponentModel.Win32Exception errorExplanation = new System.ComponentModel.Win32Exception(errorCode);
                errorMessage = errorMessage + " (" + errorExplanation.Message + ")";
            }

            log.WarnFormat("LDAP error while connected to {0}: {1}:\n{2}", _servers, errorMessage, ex.ToString());
        }

        public static void ValidateDomainCredentials(string username, string password, out string error)
        {
            string[] usernameSplit = username.Split('\\');

            NetworkCredential cred;
            if (usernameSplit.Length == 1)
                cred = new NetworkCredential(username, password);
            else if (usernameSplit.Length == 2)
                cred = new NetworkCredential(usernameSplit[1], password, usernameSplit[0]);
            else
            {
                error = "invalid username";
                return;
            }

            try
            {
                LdapDirectoryIdentifier directoryIdentifier = new LdapDirectoryIdentifier((string)null /* null server means to determine logon server */,
                                                                                          false,
                                                                                          false);
                // A plain LdapConnection is used, so none of this class's request logging runs,
                // and using disposes it whether Bind succeeds or throws.
                using (LdapConnection conn = new LdapConnection( directoryIdentifier,
                                                                 cred,
                                                                 AuthType.Negotiate))
                {
                    conn.SessionOptions.ProtocolVersion = 3;
                    conn.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
                    conn.SessionOptions.Sealing = true;
                    conn.SessionOptions.Signing = true;
                    conn.Bind();
                    error = null;
                }
            }
            catch (LdapException e)
            {
                if (e.ErrorCode == LdapInvalidCredentials)
                {
                    error = "invalid username or password";
                }
                else
                {
                    error = e.ServerErrorMessage ?? e.Message ?? "LDAP error";
                }
            }
            catch (Exception e)
            {
                error = e.Message ?? e.GetType().Name;
            }
        }
    }
}
