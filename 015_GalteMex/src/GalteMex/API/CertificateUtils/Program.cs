/*
 * Command-line front end for CertSetupUtils. A first argument of 'blob' takes a separate path: it
 * makes a ten-year certificate with the given name and authorizes it in the domain with both
 * rights, without adding it to the local store. Otherwise DoMain parses options into an action, a
 * subject prefix and rights flags, then either generates a machine certificate or authorizes the
 * single existing one. Exceptions on that path are printed and turn into exit code 1. ConsoleLog
 * routes all CertSetupUtils output to the console.
 */
using System;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using GalteMex.ActiveDirectory.Library;
using Mono.Options;

namespace GalteMex.API.CertificateUtils
{
    public static class Program
    {
        /// <summary>
        /// NONE also stands for 'show usage' after a parse error or when no rights were requested.
        /// </summary>
        enum Actions
        {
            GENERATE_CERT,
            AUTHORIZE_CERT,
            NONE
        }

        static void Main(string[] args)
        {
            // 'blob' is checked before any option parsing, so its arguments never reach the
            // OptionSet.
            if (args.GetLength(0) > 0 && args[0] == "blob")
            {
                if (args.Length != 2)
                {
                    Console.WriteLine("Usage: blob cert-name");
                    return;
                }
                var setup = new GalteMex.API.CertificateUtils.CertSetupUtils(new ConsoleLog());
                byte[] privateKey;
                bool updated;
                var cert = setup.GenerateCertWithName(args[1], 10, out privateKey);
                setup.AuthorizeCertInDomainGalteMex(cert, true, true, out updated);
            }
            else
            {
                try
                {
                    DoMain(args);
                    Environment.ExitCode = 0;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.ToString());
                    Environment.ExitCode = 1;
                }
            }
        }

        /// <summary>
        /// Option callbacks only set local variables, and the chosen action runs after parsing. If
        /// several action flags or target flags are given, the last one on the command line wins.
        /// </summary>
        static void DoMain(string[] args)
        {
            Actions action = Actions.NONE;
            var extraExcept = (Exception)null;
            var allowAuthentication = false;
            var allowManagement = false;
            string certSubjectPrefix = null;

            var parser = new OptionSet
                                {
                                { "generate-cert", "Creates a new certificate that can be used for both client/server components", v => { if (v != null) { action = Actions.GENERATE_CERT; } } },
                                { "add-cert-to-directory", "Adds the API certificate to this domain's GalteMex ADAM/ADLDS database to authorize the client", v => { if (v != null) { action = Actions.AUTHORIZE_CERT; } } },

                                { "allow-authentication", "Enable use of this certificate to verify OTPs", v => { if (v != null) { allowAuthentication = true; } } },
                                { "allow-management", "Enables use if this certificate to perform token management operations", v => { if (v != null) { allowManagement = true; }} },

                                { "for-server", "Operate on the '{0}' certificate".F(CertSetupUtils.SERVER_CERT_SUBJECT_PREFIX), v => { if (v != null) { certSubjectPrefix = CertSetupUtils.SERVER_CERT_SUBJECT_PREFIX; } } },
                                { "for-client", "Operate on the '{0}' certificate".F(CertSetupUtils.CLIENT_CERT_SUBJECT_PREFIX), v => { if (v != null) { certSubjectPrefix = CertSetupUtils.CLIENT_CERT_SUBJECT_PREFIX; } } },

                                };
            try
            {
                parser.Parse(args);
            }
            catch (OptionException ex)
            {
                // The exception is kept so that PrintUsage can show its message, and the action is
                // reset so usage is printed.
                extraExcept = ex;
                action = Actions.NONE;
            }

            // Authorizing with no rights at all is turned into usage output instead.
            if (!allowAuthentication && !allowManagement && action == Actions.AUTHORIZE_CERT)
            {
                Console.WriteLine("Error: please specify --allow-authentication and/or --allow-management");
                action = Actions.NONE;
            }

            // log holds the CertSetupUtils instance used for every action.
            var log = new CertSetupUtils(new ConsoleLog());

            switch (action)
            {
                case Actions.NONE:
                    PrintUsage(parser, extraExcept);
                    break;
                case Actions.GENERATE_CERT:
                    // ValidateCertSubjectPrefix throws when neither --for-client nor --for-server
                    // was given, and Main turns that into exit code 1.
                    log.GenerateCert(ValidateCertSubjectPrefix(certSubjectPrefix), rsaLen: 4096);
                    break;
                case Actions.AUTHORIZE_CERT:
                    X509Certificate2Collection certs = log.GetExistingCerts(ValidateCertSubjectPrefix(certSubjectPrefix));
                    var updated = false;
                    {
                        // Only a single match is authorized. With zero or several matches an error
                        // is printed and the method returns normally, so the exit code stays 0.
                        if (certs.Count == 1)
                        {
                            log.AuthorizeCertInDomainGalteMex(certs[0], allowAuthentication, allowManagement, out updated);
                        }
                        else
                        {
                            if (certs.Count == 0)
                            {
                                Console.WriteLine("ERROR: this computer does not have a '{0}' certificate. Please use --generate-cert", certSubjectPrefix);
                            }
                            else
                            {
                                Console.WriteLine("ERROR: this computer has multiple '{0}' certificates. Please delete the redundant ones.", certSubjectPrefix);
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns the prefix unchanged, or throws ArgumentOutOfRangeException when it is null or
        /// empty.
        /// </summary>
        public static string ValidateCertSubjectPrefix(string certSubjectPrefix)
        {
            if (string.IsNullOrEmpty(certSubjectPrefix))
            {
                throw new ArgumentOutOfRangeException("certSubjectPrefix", "Please specifiy --for-client or --for-server");
            }
            return certSubjectPrefix;
        }

        /// <summary>
        /// Output help text
        /// </summary>
        static void PrintUsage(OptionSet p, Exception e)
        {
            Console.Write("GalteMex Certificate utils: ");
            // The parse error message, if any, goes on the same line as the title.
            if (e!=null)
            {
                Console.WriteLine (e.Message);
            }
            Console.WriteLine();
            Console.WriteLine("Usage:");
            p.WriteOptionDescriptions(Console.Out);
        }

        /// <summary>
        /// Passes format and args straight to Console.WriteLine, so its composite formatting rules
        /// apply.
        /// </summary>
        public class ConsoleLog : CertSetupUtils.ISimpleLog
        {
            public void WriteLine(string value)
            {
                Console.WriteLine(value);
            }

            public void WriteLine(string format, params object[] args)
            {
                Console.WriteLine(format, args);
            }
        }
    }
}
