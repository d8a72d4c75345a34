using System;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Security.Cryptography;
using log4net;

namespace GalteMex.ActiveDirectory.Library
{
    /// <summary>
    /// Creates soft tokens in a tokens container and reads the hosted soft tokens key-encryption
    /// key (the "V5" key location, CN=Hosted Soft Tokens KEK). Soft tokens are time-based
    /// (galtemexTimeStep 30 seconds); their secrets go through TokensContainer.Import, so they
    /// are stored like imported tokens (encrypted with the SoftCrypto key when one is set). Every member throws ObjectDisposedException once the
    /// instance is disposed.
    /// </summary>
    public class SoftTokenGenerator : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SoftTokenGenerator));

        protected const string strDisposed = "SoftTokenGenerator";
        private const string HostedKekPrefix = "CN=Hosted Soft Tokens KEK,CN=Keys,CN=GalteMex,CN=Services,";
        private const int TEMP_TOKEN_DIGITS = 8;
        private const int TIME_STEP_SECONDS = 30;

        protected GalteMexConfigurationSet _configSet;
        private readonly TokensContainer _targetContainer;
        private bool _disposed;

        /// <summary>
        /// No demo key material is in the sources, so this is null; BytesEqual treats null as
        /// "not equal", so no installation runs in demo mode.
        /// </summary>
        public static byte[] DemoKEK
        {
            get { return null; }
        }

        public SoftTokenGenerator()
        {
        }

        public SoftTokenGenerator(TokensContainer targetContainer)
        {
            if (targetContainer == null)
                throw new ArgumentNullException("targetContainer");
            _targetContainer = targetContainer;
            _configSet = targetContainer.Partition.ConfigSet;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            _disposed = true;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(strDisposed);
        }

        protected virtual string KekDN
        {
            get
            {
                ThrowIfDisposed();
                return HostedKekPrefix + _configSet.ConfigurationDN;
            }
        }

        // The key getters below read the V5 entry itself (not the overridable KekDN), so a
        // derived class reaching them through base gets the V5 values.
        private string HostedKekDN
        {
            get
            {
                ThrowIfDisposed();
                return HostedKekPrefix + _configSet.ConfigurationDN;
            }
        }

        public virtual long KekUsn
        {
            get { return long.Parse(DirectoryUtils.GetAttributes(HostedKekDN, _configSet.Connection, "usnChanged").GetSingleStringAttribute("usnChanged")); }
        }

        public virtual byte[] KekBytes
        {
            get { return DirectoryUtils.GetAttributes(HostedKekDN, _configSet.Connection, "galtemexBlob").GetSingleOptionalBinaryAttribute("galtemexBlob"); }
        }

        public virtual string KekCustomerId
        {
            get { return DirectoryUtils.GetAttributes(HostedKekDN, _configSet.Connection, "galtemexCustomerId").GetSingleOptionalStringAttribute("galtemexCustomerId"); }
        }

        /// <summary>
        /// Creates an unassigned soft token whose secret is delivered through the hosted download
        /// link. A demo token is marked as a sample (galtemexIsSample=1). The last flag is passed
        /// by every caller as true; nothing stored depends on it.
        /// </summary>
        public void CreateUnassignedTokenForHostedDownload(byte[] seed, Guid serial, bool demo, bool hostedDownload)
        {
            log.DebugFormat("CreateUnassignedTokenForHostedDownload {0} demo={1} hosted={2}", serial, demo, hostedDownload);
            CreateToken(seed, serial, demo);
        }

        /// <summary>
        /// Creates an unassigned soft token for a secret an API caller hands to the device itself,
        /// and returns its serial.
        /// </summary>
        public Guid CreateActivatedTokenForApi(byte[] seed)
        {
            Guid serial = Guid.NewGuid();
            CreateToken(seed, serial, false);
            return serial;
        }

        /// <summary>
        /// Creates the soft token of a hosted download request (serial = requestId), assigns it to
        /// the user (objectGUID, or the account name when no GUID is known) and sets its PIN when
        /// one is given. The two flags are passed as false by the only caller; nothing stored
        /// depends on them.
        /// </summary>
        public void CreateActivatedTokenForHostedDownload(Guid? userGuid, byte[] seed, Guid requestId, bool demo, string pin,
            bool flag1, bool flag2, string accountNameIfNoGuid)
        {
            string userId = userGuid != null ? userGuid.Value.ToString("D") : accountNameIfNoGuid;
            if (String.IsNullOrEmpty(userId))
                throw new ArgumentException("either a user GUID or an account name is needed");

            IToken token = CreateToken(seed, requestId, demo);
            token.AssignTo(userId);
            if (!String.IsNullOrEmpty(pin))
                token.SetPin(pin, false);
        }

        private IToken CreateToken(byte[] seed, Guid serial, bool demo)
        {
            ThrowIfDisposed();
            if (_targetContainer == null)
                throw new InvalidOperationException("no target container");
            if (seed == null || seed.Length == 0)
                throw new ArgumentException("seed must not be empty", "seed");

            string serialText = serial.ToString("D");
            NewTokenImportRecord record = new NewTokenImportRecord(serialText, ObjectClass.galtemexMobileSoftToken)
                .AddAttribute("galtemexSerialNumber", serialText)
                .AddAttribute("galtemexIsSample", demo ? 1 : 0)
                .AddAttribute("galtemexTimeStep", TIME_STEP_SECONDS)
                .AddAttribute("galtemexBlob", (byte[])seed.Clone());
            record.rawData = (byte[])seed.Clone();

            if (_targetContainer.Import(record) != TokensContainer.ImportResult.IMPORTED)
                throw new GalteMexActiveDirectoryException("a token with serial {0} already exists", serialText);
            Array.Clear(record.rawData, 0, record.rawData.Length);

            return _targetContainer.GetTokensInSubtree("(galtemexSerialNumber=" + serialText + ")", false).Single();
        }

        /// <summary>
        /// Creates a temporary access code for a user, valid for lifespanMinutes from now, and
        /// returns it. It is stored as a time-limited token under CN=Temporary Tokens,CN=Tokens2
        /// of the partition (created on first use): galtemexBlob = the code (ASCII digits),
        /// galtemexUserID = userId, galtemexEpoch = creation time (Unix seconds), galtemexTimeStep
        /// = lifespan in seconds, galtemexAssignmentTime = now.
        /// </summary>
        public static string CreateTempToken(string userId, LdapConnection conn, string partitionDN, uint lifespanMinutes)
        {
            if (String.IsNullOrEmpty(userId))
                throw new ArgumentException("userId must be given", "userId");
            if (lifespanMinutes == 0)
                throw new ArgumentOutOfRangeException("lifespanMinutes");

            string containerDN = "CN=Temporary Tokens,CN=Tokens2," + partitionDN;
            if (!DirectoryUtils.DoesExist(containerDN, conn))
                conn.SendRequest(new AddRequest(containerDN, ObjectClass.container));

            string code = Utils.RandomDigits(TEMP_TOKEN_DIGITS);

            string serial = Guid.NewGuid().ToString("D");
            DateTime now = DateTime.UtcNow;
            long epoch = (long)(now - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            AddRequest add = new AddRequest("CN=" + serial + "," + containerDN,
                new DirectoryAttribute("objectClass", ObjectClass.galtemexTOTPToken),
                new DirectoryAttribute("galtemexSerialNumber", serial),
                new DirectoryAttribute("galtemexUserID", userId),
                new DirectoryAttribute("galtemexBlob", System.Text.Encoding.ASCII.GetBytes(code)),
                new DirectoryAttribute("galtemexEpoch", epoch.ToString()),
                new DirectoryAttribute("galtemexTimeStep", (lifespanMinutes * 60).ToString()),
                new DirectoryAttribute("galtemexAssignmentTime", now.ToString("yyyyMMddHHmmss.0Z")));
            conn.SendRequest(add);
            log.InfoFormat("temporary token {0} created for {1}, {2} minutes", serial, userId, lifespanMinutes);
            return code;
        }
    }
}
