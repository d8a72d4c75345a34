namespace GalteMex.ActiveDirectory.WCF.Server
{
    /// <summary>
    /// One id per REST function, in the order of the entry points. The numbers are what the
    /// "Skip Verification" registry value may list (names work too), so they must not change.
    /// </summary>
    internal enum APIFunctionID
    {
        verify = 1,
        phoneVerify = 2,
        sendSMS = 3,
        generateOTP = 4,
        assign = 5,
        createsofttoken = 6,
        Delete = 7,
        list = 8,
        listunassigned = 9,
        unassign = 10,
        disable = 11,
        enable = 12,
        groups = 13,
        setPIN = 14,
        getchallenge = 15,
        newsession = 16,
        closesession = 17,
        AnonVerifyOTPCached = 18,
        AnonGetGroupSID = 19,
        checkUser = 20,
        getVersion = 21,
        deleteUnassigned = 22,
        findSerial = 23,
        getLicenseStatus = 24,
        tokenLastUsedGraph = 25,
        POCGenerateOTPCache = 26,
        anonVerifyBlankOTP = 27,
        anonVerifyOTPEx = 28,
        whoAmI = 29,
        AnonGenerateBLEHash = 30,
        AnonVerifyBLEHashResponse = 31,
        AnonVerifyOTP = 32,
        AnonAutoInit = 33,
        AnonAutoRequest = 34,
        AnonStatus = 35
    }
}
