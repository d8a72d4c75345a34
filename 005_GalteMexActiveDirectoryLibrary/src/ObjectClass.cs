namespace GalteMex.ActiveDirectory.Library
{
    /// <summary>
    /// lDAPDisplayNames of the schema classes the token containers hold. Token.cs and Setup.cs
    /// spell the same names out as literals.
    /// </summary>
    public static class ObjectClass
    {
        public const string container = "container";
        public const string galtemexSoftTokensContainer = "galtemexSoftTokensContainer";
        public const string galtemexMobileSoftToken = "galtemexMobileSoftToken";
        public const string galtemexHOTPToken = "galtemexHOTPToken";
        public const string galtemexTOTPToken = "galtemexTOTPToken";
        public const string galtemexBLEToken = "galtemexBLEToken";
        public const string galtemexYubiKeyToken = "galtemexYubiKeyToken";
        public const string galtemexMicroLatchToken = "galtemexMicroLatchToken";
        public const string galtemexSAEToken = "galtemexSAEToken";
    }
}
