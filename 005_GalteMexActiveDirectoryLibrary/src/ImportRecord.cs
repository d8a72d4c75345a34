using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using System.DirectoryServices.Protocols;
using System.IO;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace GalteMex.ActiveDirectory.Library
{
    /// <summary>
    /// An abstract representation of a "row" in a spreadsheet imported or exported by Import / Export.
    /// </summary>
    public abstract class ImportRecord
    {
        /// <summary>
        /// Base for every row type handled by Import / Export.
        /// </summary>
        protected ImportRecord() { }
    }

    /// <summary>
    /// A definition of a new token from an import file.  The attributes collection stores all the attributes not defined
    /// as methods, including objectclass.
    /// </summary>
    public class NewTokenImportRecord : ImportRecord
    {
        /// <summary>
        /// For tokens, the display name.
        /// </summary>
        public string CN { get; private set; }

        /// <summary>
        /// The primary key for tokens.
        /// </summary>
        public String SerialNumber { get; private set; }

        /// <summary>
        /// A group of additional properties beyond the basics (objectclass, cn and serial).
        /// </summary>
        internal DirectoryAttributeCollection Attributes { get; private set; }

        /// <summary>
        /// False unless the caller sets it; the constructor resets it.
        /// </summary>
        public bool DoEncrypt { get; set; }

        /// <summary>
        /// If this token is already known (ie. an import of all user attributes and their assigned
        /// tokens) the outputStreams token backup (original token.zip) can be here.
        /// </summary>
        public byte[] rawData { get; set; }

        /// <summary>
        /// objectClass is always the first attribute. SerialNumber stays null until
        /// galtemexSerialNumber is added through the string overload.
        /// </summary>
        public NewTokenImportRecord(String cn, String objectClass)
        {
            CN = cn;
            Attributes = new DirectoryAttributeCollection();
            Attributes.Add(new DirectoryAttribute("objectClass", objectClass));
            DoEncrypt = false;
            rawData = null;
        }

        public NewTokenImportRecord AddAttribute(String name, String value)
        {
            // Iterates over a ToList snapshot so removing from Attributes inside the loop does not
            // alter the collection being enumerated.
            foreach (DirectoryAttribute a in Attributes.Cast<DirectoryAttribute>().ToList())
            {
                // Names are compared case-sensitively here, while the serial check below ignores
                // case.
                if (a.Name == name)
                    Attributes.Remove(a); //since we don't have set, remove the old one and add a new
            }

            if (name.Equals("galtemexSerialNumber", StringComparison.OrdinalIgnoreCase))
                SerialNumber = value;
            
            Attributes.Add(new DirectoryAttribute(name, value));
            return this;
        }

        /// <summary>
        /// Stores the decimal text of the value; unlike the string overload, it never sets
        /// SerialNumber.
        /// </summary>
        public NewTokenImportRecord AddAttribute(String name, int value)
        {
            foreach (DirectoryAttribute a in Attributes.Cast<DirectoryAttribute>().ToList())
            {
                if (a.Name == name)
                    Attributes.Remove(a); //since we don't have set, remove the old one and add a new
            }
            Attributes.Add(new DirectoryAttribute(name, value.ToString()));
            return this;
        }

        public NewTokenImportRecord AddAttribute(string name, byte[] value)
        {
            DirectoryAttribute current = null;
            foreach (DirectoryAttribute a in Attributes)
            {
                if (a.Name == name)
                {
                    current = a;
                    // Stops at the first match and removes it after the loop, so the live
                    // collection is never changed while being enumerated.
                    break;
                }
            }
            if (current != null)
                Attributes.Remove(current);
            // A null value only removes the attribute, which gives callers a way to clear it.
            if (value != null)
                Attributes.Add(new DirectoryAttribute(name, value));
            return this;
        }

    }

    /// <summary>
    /// Reads lines of "serial,username" (comma or tab separated), trimming quotes and spaces.
    /// "ABC123", jdoe gives serial ABC123 and username jdoe. Lines with fewer than two fields are
    /// skipped and extra fields are ignored.
    /// </summary>
    public class BatchTokenAssignment: ImportRecord
    {
        public List<AssignmentInfo> input;

        public BatchTokenAssignment(Stream fs)
        {
            input = new List<AssignmentInfo>();

            // The reader is not disposed, so fs stays open and remains the caller's to close.
            var reader = new StreamReader(fs);
            string line;

            while ((line = reader.ReadLine()) != null) 
            {
                string[] splitted = line.Split(new char[]{',','\t'});
                if (splitted.Length >= 2)
                {
                    string tokenserial = splitted[0].Trim('"', ' ');
                    string username = splitted[1].Trim('"', ' ');

                    input.Add(new AssignmentInfo() {
                        TokenSerial = tokenserial,
                        Username = username,
                        failed = false
                    });
                }
            }
            
            //resolving user list
            using (PrincipalContext context = new PrincipalContext(ContextType.Domain))
            {
                foreach (var assignement in input)
                {
                    if (assignement.failed)
                        continue;

                    Principal found = null;
                    try
                    {
                        PrincipalSearcher ps = new PrincipalSearcher(new UserPrincipal(context) { SamAccountName = assignement.Username });
                        found = ps.FindOne();

                    }
                    catch (Exception)
                    {
                        
                    }

                    if (found == null)
                    {
                        assignement.failed = true;
                        continue;
                    }

                    // Format "d" gives the hyphenated 36-character GUID form.
                    assignement.UserGUID = found.Guid.Value.ToString("d");
                }
            }
        }

    }
    public class LicenseImportRecord : ImportRecord
    {
        internal byte[] EncodedLicense { get; private set; }

        public LicenseImportRecord(byte[] EncodedLicense)
        {
            this.EncodedLicense = EncodedLicense;
        }
    }

    /// <summary>
    /// Each subclass constructor fills exactly one of Key, PublicKey or CustomerId and leaves the
    /// others null.
    /// </summary>
    public abstract class MasterKeyImportRecord : ImportRecord
    {
        /// <summary>
        /// The secret key, should be null if only the public key or customer ID are used
        /// </summary>
        internal byte[] Key { get; set; }

        /// <summary>
        /// The public key, null if only Key is used
        /// </summary>
        internal byte[] PublicKey { get; set; }

        /// <summary>
        /// Id of the customer
        /// </summary>
        internal String CustomerId { get; set; }

        protected MasterKeyImportRecord() { }
    }

    /// <summary>
    /// Record for assigning multiple tokens to users at once
    /// </summary>
    public class AssignmentRecord : ImportRecord
    {
        public String userDetails { get; set; } //userDetailType specify rather it's stored as userDetailType
        public UserDetailType userDetailType { get; set; }
        public String tokenSerial { get; set; }

        public AssignmentRecord() { }
    }

    public class AssignmentInfo
    {
        public string Username { get; set; }
        public string TokenSerial { get; set; }

        public string UserGUID { get; set; }
        public string TokenDN { get; set; }
        public string CurrentlyAssignedGUID { get; set; }

        public bool failed { get; set; }
        public string failureReason { get; set; }
    }

    public class HostedSoftTokensKeyImportRecord : MasterKeyImportRecord
    {
        public HostedSoftTokensKeyImportRecord(byte[] key) { Key = key; }
        public HostedSoftTokensKeyImportRecord(string customerId) { CustomerId = customerId; }
    }

    public class SMSKeyImportRecord : MasterKeyImportRecord
    {
        public SMSKeyImportRecord(byte[] key) { Key = key; }
    }

    public class SoftCryptoKeyImportRecord : MasterKeyImportRecord
    {
        public SoftCryptoKeyImportRecord(byte[] key) { Key = key; }
    }

    public class SoftTokensKekImportRecord : MasterKeyImportRecord
    {
        public SoftTokensKekImportRecord(byte[] key) { Key = key; }
        public SoftTokensKekImportRecord(string customerId) { CustomerId = customerId; }
    }

    public class SoftTokensKskImportRecord : MasterKeyImportRecord
    {
        public SoftTokensKskImportRecord(byte[] key) { Key = key; }
    }

    public class SoftTokensCikImportRecord : MasterKeyImportRecord
    {
        public SoftTokensCikImportRecord(byte[] key) { PublicKey = key; }
    }

    public class SoftTokensCpkImportRecord : MasterKeyImportRecord
    {
        public SoftTokensCpkImportRecord(byte[] key) { Key = key; }
    }

    public class SoftTokensSvkImportRecord : MasterKeyImportRecord
    {
        public SoftTokensSvkImportRecord(byte[] key) { PublicKey = key; }
    }

    public class SoftTokensDekImportRecord : MasterKeyImportRecord
    {
        public SoftTokensDekImportRecord(byte[] key) { PublicKey = key; }
    }

    public class SoftTokensSigPubImportRecord : MasterKeyImportRecord
    {
        public SoftTokensSigPubImportRecord(byte[] key) { PublicKey = key; }
    }

    public class SoftTokensSigPrvImportRecord : MasterKeyImportRecord
    {
        public SoftTokensSigPrvImportRecord(byte[] key) { Key = key; }
    }

    public class SoftTokensEncPubImportRecord : MasterKeyImportRecord
    {
        public SoftTokensEncPubImportRecord(byte[] key) { PublicKey = key; }
    }

    public class SoftTokensEncPrvImportRecord : MasterKeyImportRecord
    {
        public SoftTokensEncPrvImportRecord(byte[] key) { Key = key; }
    }
}
