/*
 * Reads a set of named key entries from the directory configuration for the soft-token generator,
 * and supplies fixed demo values for the same items. Each entry's DN is a Constants prefix joined
 * to _configSet.ConfigurationDN. The public getters pass that DN to DirectoryUtils.GetAttributes
 * and pick galtemexBlob, galtemexPublicKey or usnChanged from the result. The KEK getters override
 * the base class, and the V5 properties expose the base versions alongside them. Every DN and
 * value accessor checks _disposed first, so once Dispose has run any access throws
 * ObjectDisposedException, and nothing is cached between calls.
 */
using System;
using System.DirectoryServices.AccountManagement;

namespace GalteMex.ActiveDirectory.Library
{
    public class SoftTokenGeneratorV6 : SoftTokenGenerator
    {
        /// <summary>
        /// Set once by Dispose and never cleared; every DN and value accessor below tests it before
        /// touching _configSet.
        /// </summary>
        private bool _disposed;

        #region Static stuff

        #region Static demo certificates

        /// <summary>
        /// The demo properties run HexStringToBytes on a fixed string at every get; no array is
        /// stored on the class.
        /// </summary>
        public static byte[] DemoKEK
        {
            get { return GalteMex.ActiveDirectory.Library.MiscExtensionMethods.HexStringToBytes("<DEMO_KEK_HEX>"); }
        }

        /// <summary>
        /// Unlike the other demo values this one is returned as text, matching KekCustomerId, which
        /// is read as a string attribute.
        /// </summary>
        public static string DemoCustomerUid
        {
            get { return "5b03efbd-a1b6-c277-4eb3-1b4e9206a5c2"; }
        }

        public static byte[] DemoKSK
        {
            get { return GalteMex.ActiveDirectory.Library.MiscExtensionMethods.HexStringToBytes("<DEMO_KSK_HEX>"); }
        }

        /// <summary>
        /// DemoCIK and DemoCPK are separate demo values here, while the directory side keeps CIK
        /// and CPK in one entry (see CpkDN).
        /// </summary>
        public static byte[] DemoCIK
        {
            get { return GalteMex.ActiveDirectory.Library.MiscExtensionMethods.HexStringToBytes("308202313082019AA00302010202100084EDE0E6B8F3D731C10D09A42E3465300D06092A864886F70D01010505003065310B30090603550406130255533123302106092A864886F70D0109011614737570706F7274406D692D746F6B656E2E636F6D31163014060355040A0C0D4D692D546F6B656E20496E632E3119301706035504030C107777772E6D692D746F6B656E2E636F6D301E170D3134303132303039333632365A170D3135303132323039333632365A300F310D300B06035504030C0464656D6F30819F300D06092A864886F70D010101050003818D0030818902818100A2054CCDE97A2D7FCA033B3D0CBFDD5234902084628D04452B622BB0DA45EBCF4C2838FEAD37BD34E9E59A9F6ABAB54AB7A294518F86F580933E4BE07C8E5009FE7D2FE8731F4B5E3397CF922887A6F63DA62E39107BC377DE52C562E1CBE8642C826282B7D20784645E541AF531C8DF9CEF8978EC8769FDCE5169E338B507D90203010001A3383036301F0603551D230418301680146E8FEB291A5814AB0DEFD285AA82126FAE368D3630130603551D25040C300A06082B06010505070302300D06092A864886F70D01010505000381810046813F4EC428BBF965FD68EE9F55A11827D55E87657D3AA7E1F5ED436B3D85860A672F30A10D07D8990E62ACC49272FC77158D0E79ACFAA537F13269C793ECE179711BB92C5BB3C47F69334EEB62DB6459ACF2BA25762A4E4717C312E4300B8830452F702D09C8410DAB751AEBE6731A5AFAD8D2F496E661081C13766C19199D"); }
        }

        public static byte[] DemoCPK
        {
            get { return GalteMex.ActiveDirectory.Library.MiscExtensionMethods.HexStringToBytes("<DEMO_CPK_PRIVATE_KEY_HEX>"); }
        }

        /// <summary>
        /// The ENC and SIG demo values come as pub/prv pairs, mirroring EncPubBytes/EncPrvBytes and
        /// SigPubBytes/SigPrvBytes, which read two attributes of one entry each.
        /// </summary>
        public static byte[] DemoENCpub
        {
            get { return GalteMex.ActiveDirectory.Library.MiscExtensionMethods.HexStringToBytes("3082022F30820198A003020102021000DCB16CE7AC7B0576468DD99DCB1C5D300D06092A864886F70D01010505003065310B30090603550406130255533123302106092A864886F70D0109011614737570706F7274406D692D746F6B656E2E636F6D31163014060355040A0C0D4D692D546F6B656E20496E632E3119301706035504030C107777772E6D692D746F6B656E2E636F6D3020170D3134303132303137353031375A180F32313134303132323137353031375A300F310D300B06035504030C0464656D6F30819F300D06092A864886F70D010101050003818D0030818902818100CA7E00E647EAEFF8341CF326CC13606F61F50E3FCC440DF5562F7BA745C565EE72EABCF972D1F52D01D9D599D1C6F097AE577367AF5983D36841B88A25D417B5829CF64D3A34F92D37C308F270F3EBC43CD8407DDE38B435634C25F6D34BFD0E7A2612788FC80ECA1A78135D01C168BFDA98B4DC36537944B7D3E9409AEF4A1B0203010001A3343032301F0603551D23041830168014DC275C87D32051C9E5F6FE41D8C81A6EEDD37619300F0603551D25040830060604551D2500300D06092A864886F70D01010505000381810055C7CEC59593D87E61116CC8ADE5CADB7ABCA97F86400DD549BF1BA2B6CDF2ECD420DAB4254C68FB81E6D5EAA0E061C41447FED3A5E815037FD3D557833453FE419DFA437398AF603B62E49F30325E9B1D4DF15388D51F65BEBBFF3192A87CEE841CE24FD22D86DE95D3AA55D60318A5E8BCB86ABC8129E46D3C97498E477A6B"); }
        }

        public static byte[] DemoENCprv
        {
            get { return GalteMex.ActiveDirectory.Library.MiscExtensionMethods.HexStringToBytes("<DEMO_ENC_PRIVATE_KEY_HEX>"); }
        }

        public static byte[] DemoSIGpub
        {
            get { return GalteMex.ActiveDirectory.Library.MiscExtensionMethods.HexStringToBytes("3082022F30820198A003020102021000D1AA038661537758F3522F7BBEF0B7300D06092A864886F70D01010505003065310B30090603550406130255533123302106092A864886F70D0109011614737570706F7274406D692D746F6B656E2E636F6D31163014060355040A0C0D4D692D546F6B656E20496E632E3119301706035504030C107777772E6D692D746F6B656E2E636F6D3020170D3134303132313136343932335A180F32313134303132333136343932335A300F310D300B06035504030C0464656D6F30819F300D06092A864886F70D010101050003818D00308189028181009AF24737FD5F82A9A6FD304626C51925031C5E368A9D104CEB27C3DED3566983C8B8959CB9A5247E79BB6B3A8DDF089EE86E92B02622667A20015EE7DDC950ABB6E4A83717518575F73A91ED43E9BBD6FD748C9877F12F178C74E4A2A0EA9237B7F51BE88E2642BB0B792F69F6BA48064544B7ADF677579AC2805A80EC20FF250203010001A3343032301F0603551D230418301680141E4A68F6721C1934851B383076EB6B09F74A8B92300F0603551D25040830060604551D2500300D06092A864886F70D0101050500038181001978E45222DF948B4B36AB36B7C64573751F4B533B5865579D53C2222F38877B1E37B825AF7F95C7B2D92CFF173F538E8D6AAAA7D18851D1B606F76A835F115D833DED0798DBECB34C0780AB90A9E8382861F025AF82865BDCE3717990378D646BCE91C982D768A03FFE226DF6C5984ABBA18C1094C0161336EECBA5E86DD1AE"); }
        }

        public static byte[] DemoSIGprv
        {
            get { return GalteMex.ActiveDirectory.Library.MiscExtensionMethods.HexStringToBytes("<DEMO_SIG_PRIVATE_KEY_HEX>"); }
        }

        /// <summary>
        /// SVK and DEK have one demo value each, matching the directory getters, which read only
        /// galtemexPublicKey for those entries.
        /// </summary>
        public static byte[] DemoSVK
        {
            get { return GalteMex.ActiveDirectory.Library.MiscExtensionMethods.HexStringToBytes("3082022F30820198A003020102021000A4C09385D1BB382BCFCCC16487213B300D06092A864886F70D01010505003065310B30090603550406130255533123302106092A864886F70D0109011614737570706F7274406D692D746F6B656E2E636F6D31163014060355040A0C0D4D692D546F6B656E20496E632E3119301706035504030C107777772E6D692D746F6B656E2E636F6D3020170D3134303132313136343932325A180F32313134303132333136343932325A300F310D300B06035504030C0464656D6F30819F300D06092A864886F70D010101050003818D0030818902818100B0A52388BAC243F5BB45452163F674339ACD336A68ADB6C7B00D35FADC981085D44FAC360EFEB00ED9BB7F960A790C8088209B1FE9BE7D7A33B70FDD63C3C49AFE4052D248DCBB2092B3B4998A6297E693E5AFC7FB0ED98B83BF353697599C601D1ADC4FCF540F3DA2F290D8F5C24B21AFC1D6F1312062DA721C4492512BA43B0203010001A3343032301F0603551D23041830168014C687BFB6B3F8BC26E21E719C4646ABC9F2BE104C300F0603551D25040830060604551D2500300D06092A864886F70D01010505000381810023664F15EADE93BFDC832297387D0D4BCA9BC4E7BE65069D21345E77D6FF9397C65805BF4B7D27F0435E1B03BB130B4032C51DCFDB082771AB3EDE288BFD83B9940FEB91C9A85B97EA62DEAEA4D19D886D5F40165BF94D958CE5FAA3D4B8292E25E5D96F0B1270563E371DF16C13D0992CFC9223A6E1F5D2B85D2C7F201B082E"); }
        }
        public static byte[] DemoDEK
        {
            get { return GalteMex.ActiveDirectory.Library.MiscExtensionMethods.HexStringToBytes("3082022F30820198A003020102021000ED8EE2FBC4EE27603EBF1373AA93F5300D06092A864886F70D01010505003065310B30090603550406130255533123302106092A864886F70D0109011614737570706F7274406D692D746F6B656E2E636F6D31163014060355040A0C0D4D692D546F6B656E20496E632E3119301706035504030C107777772E6D692D746F6B656E2E636F6D3020170D3134303132303137353031365A180F32313134303132323137353031365A300F310D300B06035504030C0464656D6F30819F300D06092A864886F70D010101050003818D0030818902818100E50594E153FD6B89D1D1475470F7200F3C7EED93318CB43460E9314B3955E0A31D5E810AC778A786BB7B3E9F94AAC4B94815B48ECDF3304B13E098CD28E266FA2E37A7A74206A576D86589153338EA09B4B6435FDB83C3A4786DA4BDBF2813EE7F1EA8800A26084F4FABBEBF868F5BC2CB91CA6A982707498DD4BC65D3C558690203010001A3343032301F0603551D23041830168014CA631B02CA03261D9CAF947AFC9B7CC11F2A3D5A300F0603551D25040830060604551D2500300D06092A864886F70D0101050500038181000266D15CEC2351F5E43844A9DAF99FB573C429DB44C90B902D79C6D2E5BF24F0ABB7D6B71E5B645F60618409902A8B6F557A9B452CEB7DD693D12ACD3CF06563E6B777F695FF970ABA7B29E3ADCC5201E04A6F4D184450F0E2486BF435817A6386196692706D208AE2A9A3DCA3DE0F1B0953EFBE4EB8B2C0C6E7FBA383A5B5DC"); }
        }

        #endregion

        #endregion

        /// <summary>
        /// A second call does nothing because _disposed is already true. With disposing false the
        /// flag is still set, so later accessors throw, but base.Dispose is not called at all; base
        /// cleanup only happens on the disposing path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    base.Dispose(disposing);
                }
                this._disposed = true;
            }
        }

        /// <summary>
        /// Built by plain string concatenation with no separator added, so any comma between the
        /// prefix and ConfigurationDN has to be part of the Constants value; for example a prefix
        /// "CN=A," and a ConfigurationDN "CN=B" give "CN=A,CN=B". KekUsn, KekBytes and
        /// KekCustomerId in this class all read from this DN.
        /// </summary>
        protected override string KekDN
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return GalteMex.ActiveDirectory.Library.Constants.SoftTokenKekDn + this._configSet.ConfigurationDN;
            }
        }

        /// <summary>
        /// Virtual like the other DN properties, so a subclass can point the matching getters
        /// elsewhere; each getter resolves its DN anew on every call.
        /// </summary>
        protected virtual string KskDN
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return GalteMex.ActiveDirectory.Library.Constants.SoftTokenKskDn + this._configSet.ConfigurationDN;
            }
        }

        /// <summary>
        /// CpkDN returns this value too, so overriding CikDN moves both the CIK and the CPK reads.
        /// </summary>
        protected virtual string CikDN
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return GalteMex.ActiveDirectory.Library.Constants.SoftTokenCikDn + this._configSet.ConfigurationDN;
            }
        }

        /// <summary>
        /// The CPK is read from the same entry as the CIK. CpkBytes takes the galtemexBlob
        /// attribute and CikBytes takes galtemexPublicKey, so both values sit in one entry.
        /// </summary>
        protected virtual string CpkDN
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return this.CikDN;
            }
        }

        /// <summary>
        /// SigPubBytes, SigPrvBytes and SigUsn all read this one entry.
        /// </summary>
        protected virtual string SigDN
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return GalteMex.ActiveDirectory.Library.Constants.SoftTokenSigDn + this._configSet.ConfigurationDN;
            }
        }

        /// <summary>
        /// EncPubBytes, EncPrvBytes and EncUsn all read this one entry.
        /// </summary>
        protected virtual string EncDN
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return GalteMex.ActiveDirectory.Library.Constants.SoftTokenEncDn + this._configSet.ConfigurationDN;
            }
        }

        /// <summary>
        /// Only SvkBytes and SvkUsn use this DN; no blob attribute is read from it.
        /// </summary>
        protected virtual string SvkDN
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return GalteMex.ActiveDirectory.Library.Constants.SoftTokenSvkDn + this._configSet.ConfigurationDN;
            }
        }

        /// <summary>
        /// Used by DekBytes and DekUsn.
        /// </summary>
        protected virtual string DekDN
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return GalteMex.ActiveDirectory.Library.Constants.SoftTokenDekDn + this._configSet.ConfigurationDN;
            }
        }

        /// <summary>
        /// Only resets the flag; _configSet is not assigned here, so the connection and
        /// configuration come from the base class.
        /// </summary>
        public SoftTokenGeneratorV6()
        {
            this._disposed = false;
        }

        /// <summary>
        /// Hands the target container to the base constructor, which runs before the flag is reset.
        /// </summary>
        public SoftTokenGeneratorV6(TokensContainer targetContainer)
            : base(targetContainer)
        {
            this._disposed = false;
        }

        /// <summary>
        /// Reads usnChanged of the KEK entry as text and parses it; long.Parse throws if the text
        /// is null, not an integer, or outside the long range, so this getter has no fallback
        /// value.
        /// </summary>
        public override long KekUsn
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return long.Parse(DirectoryUtils.GetSingleStringAttribute(DirectoryUtils.GetAttributes(KekDN, this._configSet.Connection, "usnChanged"), "usnChanged"));
            }
        }

        /// <summary>
        /// Returns base.KekUsn, which calls the base implementation directly instead of the
        /// override above, so both values can be read side by side.
        /// </summary>
        public long KekUsnV5
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return base.KekUsn;
            }
        }

        /// <summary>
        /// Reads galtemexBlob of the KEK entry through the Optional helper, unlike the usn getters,
        /// which use GetSingleStringAttribute and parse the result.
        /// </summary>
        public override byte[] KekBytes
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return DirectoryUtils.GetSingleOptionalBinaryAttribute(DirectoryUtils.GetAttributes(KekDN, this._configSet.Connection, "galtemexBlob"), "galtemexBlob");
            }
        }

        /// <summary>
        /// Non-virtual call to base.KekBytes, the counterpart of the override above.
        /// </summary>
        public byte[] KekBytesV5
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return base.KekBytes;
            }
        }

        /// <summary>
        /// Same lookup pattern as KekBytes, but the attribute is read as a string.
        /// </summary>
        public override string KekCustomerId
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return DirectoryUtils.GetSingleOptionalStringAttribute(DirectoryUtils.GetAttributes(KekDN, this._configSet.Connection, "galtemexCustomerId"), "galtemexCustomerId");
            }
        }

        /// <summary>
        /// Returns base.KekCustomerId so the base value stays reachable next to the override.
        /// </summary>
        public string KekCustomerIdV5
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return base.KekCustomerId;
            }
        }

        /// <summary>
        /// Each get calls GetAttributes on its own; reading KskBytes and KskUsn therefore makes two
        /// separate lookups, and no value is kept between them.
        /// </summary>
        public virtual byte[] KskBytes
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return DirectoryUtils.GetSingleOptionalBinaryAttribute(DirectoryUtils.GetAttributes(KskDN, this._configSet.Connection, "galtemexBlob"), "galtemexBlob");
            }
        }

        /// <summary>
        /// Same parse rule as KekUsn: an unparsable usnChanged throws from long.Parse.
        /// </summary>
        public virtual long KskUsn
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return long.Parse(DirectoryUtils.GetSingleStringAttribute(DirectoryUtils.GetAttributes(KskDN, this._configSet.Connection, "usnChanged"), "usnChanged"));
            }
        }

        /// <summary>
        /// Returns what the Optional helper yields for galtemexPublicKey; the same entry's blob is
        /// exposed separately as CpkBytes.
        /// </summary>
        public virtual byte[] CikBytes
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return DirectoryUtils.GetSingleOptionalBinaryAttribute(DirectoryUtils.GetAttributes(CikDN, this._configSet.Connection, "galtemexPublicKey"), "galtemexPublicKey");
            }
        }

        /// <summary>
        /// No CpkUsn exists in this class; since the CPK sits in the CIK entry, this usnChanged
        /// covers both values.
        /// </summary>
        public virtual long CikUsn
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return long.Parse(DirectoryUtils.GetSingleStringAttribute(DirectoryUtils.GetAttributes(CikDN, this._configSet.Connection, "usnChanged"), "usnChanged"));
            }
        }

        /// <summary>
        /// Goes through CpkDN rather than CikDN directly, so a subclass overriding CpkDN can split
        /// the two values apart.
        /// </summary>
        public virtual byte[] CpkBytes
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return DirectoryUtils.GetSingleOptionalBinaryAttribute(DirectoryUtils.GetAttributes(CpkDN, this._configSet.Connection, "galtemexBlob"), "galtemexBlob");
            }
        }

        /// <summary>
        /// Public half of the SIG entry; SigPrvBytes reads galtemexBlob of the same DN.
        /// </summary>
        public virtual byte[] SigPubBytes
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return DirectoryUtils.GetSingleOptionalBinaryAttribute(DirectoryUtils.GetAttributes(SigDN, this._configSet.Connection, "galtemexPublicKey"), "galtemexPublicKey");
            }
        }

        /// <summary>
        /// One usnChanged for the SIG entry covers both SigPubBytes and SigPrvBytes.
        /// </summary>
        public virtual long SigUsn
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return long.Parse(DirectoryUtils.GetSingleStringAttribute(DirectoryUtils.GetAttributes(SigDN, this._configSet.Connection, "usnChanged"), "usnChanged"));
            }
        }

        /// <summary>
        /// Separate lookup from SigPubBytes, so the two halves are fetched in two calls.
        /// </summary>
        public virtual byte[] SigPrvBytes
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return DirectoryUtils.GetSingleOptionalBinaryAttribute(DirectoryUtils.GetAttributes(SigDN, this._configSet.Connection, "galtemexBlob"), "galtemexBlob");
            }
        }

        /// <summary>
        /// Same pub/prv split as the SIG getters, on the ENC entry.
        /// </summary>
        public virtual byte[] EncPubBytes
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return DirectoryUtils.GetSingleOptionalBinaryAttribute(DirectoryUtils.GetAttributes(EncDN, this._configSet.Connection, "galtemexPublicKey"), "galtemexPublicKey");
            }
        }

        /// <summary>
        /// Covers both EncPubBytes and EncPrvBytes.
        /// </summary>
        public virtual long EncUsn
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return long.Parse(DirectoryUtils.GetSingleStringAttribute(DirectoryUtils.GetAttributes(EncDN, this._configSet.Connection, "usnChanged"), "usnChanged"));
            }
        }

        /// <summary>
        /// galtemexBlob of the ENC entry, fetched with its own GetAttributes call.
        /// </summary>
        public virtual byte[] EncPrvBytes
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return DirectoryUtils.GetSingleOptionalBinaryAttribute(DirectoryUtils.GetAttributes(EncDN, this._configSet.Connection, "galtemexBlob"), "galtemexBlob");
            }
        }

        /// <summary>
        /// Only the galtemexPublicKey attribute is read for the SVK entry.
        /// </summary>
        public virtual byte[] SvkBytes
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return DirectoryUtils.GetSingleOptionalBinaryAttribute(DirectoryUtils.GetAttributes(SvkDN, this._configSet.Connection, "galtemexPublicKey"), "galtemexPublicKey");
            }
        }

        /// <summary>
        /// Same parse rule as the other usn getters.
        /// </summary>
        public virtual long SvkUsn
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return long.Parse(DirectoryUtils.GetSingleStringAttribute(DirectoryUtils.GetAttributes(SvkDN, this._configSet.Connection, "usnChanged"), "usnChanged"));
            }
        }

        /// <summary>
        /// The DEK bytes come from galtemexPublicKey, not galtemexBlob, so only the public part is
        /// read here.
        /// </summary>
        public virtual byte[] DekBytes
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return DirectoryUtils.GetSingleOptionalBinaryAttribute(DirectoryUtils.GetAttributes(DekDN, this._configSet.Connection, "galtemexPublicKey"), "galtemexPublicKey");
            }
        }

        /// <summary>
        /// usnChanged of the DEK entry, parsed with long.Parse like the other usn getters.
        /// </summary>
        public virtual long DekUsn
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(strDisposed);
                return long.Parse(DirectoryUtils.GetSingleStringAttribute(DirectoryUtils.GetAttributes(DekDN, this._configSet.Connection, "usnChanged"), "usnChanged"));
            }
        }
    }
}
