/*
 * Exception types for the library's directory operations, all deriving from
 * GalteMexActiveDirectoryException so callers can catch the whole family at once. Each type
 * carries a full message plus a ShortMessage for brief display. ShortMessage falls back to the
 * type name unless a subclass overrides it, usually with a resource string from Messages. DN
 * arguments go through dnstr, so a null DN prints as "rootDSE". Every type keeps a
 * (SerializationInfo, StreamingContext) constructor so it can be rebuilt after runtime
 * serialization.
 */
using System;
using System.DirectoryServices.Protocols;
using System.Runtime.Serialization;

namespace GalteMex.ActiveDirectory.Library
{
    [Serializable]
    public class GalteMexActiveDirectoryException : ApplicationException, IExceptionWithShortMessage
    {
        /// <summary>
        /// Formats the message before calling the base constructor, e.g. ("Missing {0}", "cn")
        /// gives "Missing cn"; text and args that don't match make string.Format throw
        /// FormatException.
        /// </summary>
        public GalteMexActiveDirectoryException(string formatString, params object[] args) : base(string.Format(formatString, args)) { }

        /// <summary>
        /// A single string argument binds here rather than to the params overload, so braces in a
        /// plain message are never passed through string.Format.
        /// </summary>
        public GalteMexActiveDirectoryException(string error) : base(error) { }

        public GalteMexActiveDirectoryException(Exception inner, string formatString, params object[] args) : base(string.Format(formatString, args), inner) { }

        public GalteMexActiveDirectoryException(Exception inner, string error) : base(error, inner) { }

        /// <summary>
        /// Serialization constructor; ApplicationException restores the message and inner exception
        /// from info.
        /// </summary>
        public GalteMexActiveDirectoryException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        /// <summary>
        /// Default short text is the runtime type name, so for AttributeMissing it is
        /// "AttributeMissing"; subclasses override it with fixed or resource text.
        /// </summary>
        public virtual string ShortMessage
        {
            get
            {
                return GetType().Name;
            }
        }

        /// <summary>
        /// Only substitutes for null; an empty DN is returned unchanged.
        /// </summary>
        protected static string dnstr(string dn)
        {
            return dn ?? "rootDSE"; // MS Doco for LDAP_RootDSE says null for standard one, see https://msdn.microsoft.com/en-us/library/ms684199 ("lpszDN")
        }
    }

    [Serializable]
    public class LicenseValidationException : GalteMexActiveDirectoryException
    {
        /// <summary>
        /// Formats here and hands the result to the base single-string constructor, so the text is
        /// formatted exactly once.
        /// </summary>
        public LicenseValidationException(string formatString, params object[] args) : base(string.Format(formatString, args)) { }

        public LicenseValidationException(string error) : base(error) { }

        public LicenseValidationException(Exception inner, string formatString, params object[] args) : base(inner, formatString, args) { }

        public LicenseValidationException(Exception inner, string error) : base(inner, error) { }

        public LicenseValidationException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        public override string ShortMessage
        {
            get
            {
                return "License validation error";
            }
        }
    }

    [Serializable]
    public class FailedToMakeLdapConnection : GalteMexActiveDirectoryException
    {
        public FailedToMakeLdapConnection(string formatString, params object[] args) : base(string.Format(formatString, args)) { }

        public FailedToMakeLdapConnection(string error) : base(error) { }

        public FailedToMakeLdapConnection(Exception inner, string formatString, params object[] args) : base(inner, formatString, args) { }

        public FailedToMakeLdapConnection(Exception inner, string error) : base(inner, error) { }

        public FailedToMakeLdapConnection(SerializationInfo info, StreamingContext context) : base(info, context) { }

        public override string ShortMessage
        {
            get
            {
                return "LDAP connection error";
            }
        }
    }

    [Serializable]
    public class DomainNotMappedToPartition : GalteMexActiveDirectoryException
    {
        /// <summary>
        /// Message and short message both come from the Messages resources, so their wording can
        /// change without touching this code.
        /// </summary>
        public DomainNotMappedToPartition() : base(Messages.DomainNotMappedToPartition) { }

        public override string ShortMessage => Messages.DomainNotMappedToPartition_short;

        public DomainNotMappedToPartition(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class DomainWithoutSCP : GalteMexActiveDirectoryException
    {
        public DomainWithoutSCP() : base(Messages.GalteMexDomainWithoutSCP) { }

        public override string ShortMessage => Messages.GalteMexDomainWithoutSCP_short;

        public DomainWithoutSCP(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class ServersSCPNotFound : GalteMexActiveDirectoryException
    {
        /// <summary>
        /// Uses the base format constructor, so server fills the placeholder in the
        /// Messages.ServersSCPNotFound text.
        /// </summary>
        public ServersSCPNotFound(string server) : base(Messages.ServersSCPNotFound, server) { }

        public override string ShortMessage => Messages.ServersSCPNotFound_short;

        public ServersSCPNotFound(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class ServerWithMultipleSCPs : GalteMexActiveDirectoryException
    {
        /// <summary>
        /// The message is built before the base constructor runs, which is why MakeMessage has to
        /// be static.
        /// </summary>
        public ServerWithMultipleSCPs(string server, SearchResultEntryCollection scps) : base(MakeMessage(server, scps)) { }

        /// <summary>
        /// Puts each SCP's distinguished name on its own line and substitutes the block into the
        /// second placeholder, with server in the first; the StringBuilder is formatted through its
        /// ToString.
        /// </summary>
        private static string MakeMessage(string server, SearchResultEntryCollection scps)
        {
            var scpList = new System.Text.StringBuilder();

            foreach (SearchResultEntry scp in scps)
            {
                scpList.AppendLine(scp.DistinguishedName);
            }

            return Messages.ServerWithMultipleSCPs.F(server, scpList);
        }

        public override string ShortMessage => Messages.ServerWithMultipleSCPs_short;

        public ServerWithMultipleSCPs(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class SchemaMismatch : GalteMexActiveDirectoryException
    {
        /// <summary>
        /// Appends the DN after three newlines, so it shows as a separate block under the resource
        /// text; a null DN becomes "rootDSE".
        /// </summary>
        public SchemaMismatch(string dn) : base(Messages.SchemaMismatch + "\n\n\n" + dnstr(dn)) { }

        public override string ShortMessage => Messages.SchemaMismatch_short;

        public SchemaMismatch(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class AttributeMissing : GalteMexActiveDirectoryException
    {
        /// <summary>
        /// No ShortMessage override, so the short form is the type name; the same holds for
        /// AttributeMultivalued, AttributeNotString and UnrecognisedToken.
        /// </summary>
        public AttributeMissing(string attribute, string dn) : base("The attribute {0} is missing on {1}", attribute, dnstr(dn)) { }

        public AttributeMissing(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class AttributeMultivalued : GalteMexActiveDirectoryException
    {
        public AttributeMultivalued(string attribute, string dn) : base("The attribute {0} is unexpectedly multi-valued on {1}", attribute, dnstr(dn)) { }

        public AttributeMultivalued(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class AttributeNotString : GalteMexActiveDirectoryException
    {
        public AttributeNotString(string attribute, string dn) : base("The attribute {0} isn't a string on {1}", attribute, dnstr(dn)) { }

        public AttributeNotString(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class ObjectNotFound : GalteMexActiveDirectoryException
    {
        public ObjectNotFound(string dn) : base(Messages.ObjectNotFound, dnstr(dn)) { }

        public override string ShortMessage => Messages.ObjectNotFound_short;

        public ObjectNotFound(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }


    [Serializable]
    public class ApiClientCertificateDoesntMatchHash : GalteMexActiveDirectoryException
    {
        public ApiClientCertificateDoesntMatchHash(string dn) : base(Messages.ApiClientCertificateDoesntMatchHash, dnstr(dn)) { }

        public override string ShortMessage => Messages.ApiClientCertificateDoesntMatchHash_short;

        public ApiClientCertificateDoesntMatchHash(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }


    [Serializable]
    public class UnrecognisedToken : GalteMexActiveDirectoryException
    {
        /// <summary>
        /// Lists the object classes comma-separated, e.g. {"top","person"} gives "(classes
        /// top,person)".
        /// </summary>
        public UnrecognisedToken(string[] objectClasses) : base("Unrecognised object, perhaps you need to update this package to the latest version. (classes {0}).", String.Join(",", objectClasses)) { }

        /// <summary>
        /// Same message with the DN first, e.g. "(rootDSE with classes top)" when dn is null.
        /// </summary>
        public UnrecognisedToken(string dn, string[] objectClasses) : base("Unrecognised object, perhaps you need to update this package to the latest version. ({0} with classes {1}).", dnstr(dn), String.Join(",", objectClasses)) { }


        public UnrecognisedToken(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class CannotDeleteNonEmptyContainer : GalteMexActiveDirectoryException
    {
        /// <summary>
        /// No ShortMessage override, so the short form is "CannotDeleteNonEmptyContainer".
        /// </summary>
        public CannotDeleteNonEmptyContainer() : base(Messages.CannotDeleteNonEmptyContainer) { }

        public CannotDeleteNonEmptyContainer(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }


    [Serializable]
    public class NeedToBeGalteMexAdmin : GalteMexActiveDirectoryException
    {
        public NeedToBeGalteMexAdmin() : base(Messages.NeedToBeGalteMexAdmin) { }

        public override string ShortMessage => Messages.NeedToBeGalteMexAdmin_short;

        public NeedToBeGalteMexAdmin(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class NeedToBeDomainAdmin : GalteMexActiveDirectoryException
    {
        public NeedToBeDomainAdmin() : base(Messages.NeedToBeDomainAdmin) { }
        public override string ShortMessage => Messages.NeedToBeDomainAdmin_short;

        public NeedToBeDomainAdmin(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }


    [Serializable]
    public class NoPartitions : GalteMexActiveDirectoryException
    {
        public NoPartitions() : base(Messages.NoPartitions) { }
        public override string ShortMessage => Messages.NoPartitions_short;

        public NoPartitions(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
