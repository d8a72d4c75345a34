using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using GalteMex.ActiveDirectory.Library;
using GalteMex.ActiveDirectory.Library.Licensing;
using GalteMex.API.Authentication;

namespace GalteMex.ActiveDirectory.WCF.Server
{
    /// <summary>
    /// The one verification path of the server: every verify-like REST handler and the SOAP
    /// VerifyOTP come here. For each candidate token it reads the seed from galtemexBlob, checks
    /// the OTP (HOTP with a look-ahead window, TOTP with time step, epoch and drift, Yubico OTP for
    /// YubiKeys), then the PIN, and only then stores the new counter/drift.
    /// </summary>
    internal class OtpVerifier
    {
        /// <summary>How many counter values past the last used one an event token may be.</summary>
        internal const int HotpLookAhead = 10;
        /// <summary>How many time steps either side of the token's clock are accepted.</summary>
        internal const int TotpWindow = 1;

        private const string ModHex = "cbdefghijklnrtuv";
        private readonly GalteMexConfigurationSet _configSet;
        private readonly LdapConnection _conn;

        internal OtpVerifier(GalteMexConfigurationSet configSet)
        {
            _configSet = configSet;
            _conn = configSet.Connection;
        }

        #region Algorithms
        /// <summary>RFC 4226: HMAC-SHA1 of the big-endian counter, dynamic truncation, last digits.</summary>
        internal static string Hotp(byte[] key, long counter, int digits)
        {
            byte[] message = BitConverter.GetBytes(counter);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(message);
            byte[] hash;
            using (HMACSHA1 hmac = new HMACSHA1(key))
                hash = hmac.ComputeHash(message);
            int offset = hash[hash.Length - 1] & 0x0f;
            long binary = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
            return (binary % (long)Math.Pow(10, digits)).ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');
        }

        /// <summary>RFC 6238: the number of whole time steps from the epoch (Unix seconds) to now.</summary>
        internal static long TimeStepAt(DateTime utcNow, long epoch, int timeStep)
        {
            long unixSeconds = (long)Math.Floor((utcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);
            return (long)Math.Floor((unixSeconds - epoch) / (double)timeStep);
        }

        internal enum Kind { Event, Time, YubiKey, Temporary, Unusable }

        internal static Kind KindOf(IToken token)
        {
            // SoftTokenGenerator.CreateTempToken: a fixed code valid from galtemexEpoch for
            // galtemexTimeStep seconds, kept under CN=Temporary Tokens.
            if (token.DistinguishedName.IndexOf(",CN=Temporary Tokens,", StringComparison.OrdinalIgnoreCase) > 0)
                return Kind.Temporary;
            if (token is YubiKeyToken)
                return Kind.YubiKey;
            // HOTP and MicroLatch keep a counter; a BLE token counts events too, its drift on top.
            if (token is ITokenWithCounter || token is BLEToken)
                return Kind.Event;
            if (token is MobileSoftToken)
                return token.TimeStep == -1 ? Kind.Event : Kind.Time;
            if (token is TOTPToken)
                return Kind.Time;
            return Kind.Unusable;
        }

        internal static int StepOf(IToken token)
        {
            return token.TimeStep > 0 ? token.TimeStep : 30;
        }

        internal static long EpochOf(IToken token)
        {
            // A missing epoch reads as uint.MaxValue (the BLE marker); time tokens then count from
            // the Unix epoch.
            return token.Epoch == uint.MaxValue ? 0 : token.Epoch;
        }
        #endregion

        #region Stored token state
        internal class Stored
        {
            internal byte[] Seed;
            internal bool HasCounter;
            internal long Counter;
            internal int Drift;
            internal byte[] PinBlock;
        }

        internal Stored Read(IToken token)
        {
            SearchResultEntry entry = DirectoryUtils.GetAttributes(token.DistinguishedName, _conn,
                "galtemexBlob", "galtemexCryptoType", "galtemexKeyLength", "galtemexLastUsedCounter", "galtemexDriftSteps", "galtemexPIN");
            Stored stored = new Stored();
            stored.Seed = DirectoryUtils.GetSingleOptionalBinaryAttribute(entry, "galtemexBlob");
            string counter = DirectoryUtils.GetSingleOptionalStringAttribute(entry, "galtemexLastUsedCounter");
            stored.HasCounter = !string.IsNullOrEmpty(counter);
            stored.Counter = stored.HasCounter ? long.Parse(counter, CultureInfo.InvariantCulture) : 0;
            stored.Drift = DirectoryUtils.GetSingleOptionalIntAttribute(entry, "galtemexDriftSteps") ?? 0;
            stored.PinBlock = DirectoryUtils.GetSingleOptionalBinaryAttribute(entry, "galtemexPIN");
            // galtemexCryptoType 1: AES-CBC under the SoftCrypto key, IV = the key's first 16 bytes,
            // zero-padded to whole blocks, galtemexKeyLength bytes long (TokensContainer.Import).
            if (stored.Seed != null && DirectoryUtils.GetSingleOptionalIntAttribute(entry, "galtemexCryptoType") == 1)
            {
                byte[] key = DirectoryUtils.GetSingleBinaryAttribute("CN=SoftCrypto,CN=Keys,CN=GalteMex,CN=Services," + _configSet.ConfigurationDN, _conn, "galtemexBlob");
                using (AesManaged aes = new AesManaged())
                {
                    byte[] iv = new byte[16];
                    Array.Copy(key, iv, 16);
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.None;
                    aes.Key = key;
                    aes.IV = iv;
                    byte[] plain = aes.CreateDecryptor().TransformFinalBlock(stored.Seed, 0, stored.Seed.Length);
                    int length = DirectoryUtils.GetSingleOptionalIntAttribute(entry, "galtemexKeyLength") ?? plain.Length;
                    Array.Resize(ref plain, length);
                    stored.Seed = plain;
                }
            }
            return stored;
        }

        private void Replace(IToken token, string attribute, long value)
        {
            _conn.SendRequest(new ModifyRequest(token.DistinguishedName, DirectoryAttributeOperation.Replace, attribute, value.ToString(CultureInfo.InvariantCulture)));
        }
        #endregion

        #region Matching
        /// <summary>
        /// A found OTP: the counter or time step it belongs to, applied only after the PIN passed.
        /// </summary>
        private class Match
        {
            internal long Counter;
            internal int NewDrift;
        }

        /// <summary>
        /// The ways the input can end in an OTP: a 44-character Yubico OTP, a temporary code, or 8
        /// or 6 digits.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> Splits(string input, Kind kind, Stored stored)
        {
            if (kind == Kind.Temporary)
            {
                if (input.Length >= stored.Seed.Length)
                    yield return new KeyValuePair<string, string>(input.Substring(0, input.Length - stored.Seed.Length), input.Substring(input.Length - stored.Seed.Length));
                yield break;
            }
            if (kind == Kind.YubiKey)
            {
                if (input.Length >= 44 && input.Substring(input.Length - 44).All(c => ModHex.IndexOf(c) >= 0))
                    yield return new KeyValuePair<string, string>(input.Substring(0, input.Length - 44), input.Substring(input.Length - 44));
                yield break;
            }
            // 8 digits first: the last 6 digits of an 8-digit code are the 6-digit code.
            foreach (int digits in new[] { 8, 6 })
                if (input.Length >= digits && input.Substring(input.Length - digits).All(char.IsDigit))
                    yield return new KeyValuePair<string, string>(input.Substring(0, input.Length - digits), input.Substring(input.Length - digits));
        }

        private static Match FindOtp(IToken token, Kind kind, Stored stored, string otp, DateTime utcNow)
        {
            if (kind == Kind.Event)
            {
                // A BLE token's drift lies on top of its stored counter (BLEToken.ResetDrift folds it in).
                long last = stored.Counter + (token is BLEToken ? stored.Drift : 0);
                long first = stored.HasCounter ? last + 1 : 0;
                for (long counter = first; counter <= first + HotpLookAhead; counter++)
                    if (Hotp(stored.Seed, counter, otp.Length) == otp)
                        return new Match { Counter = counter, NewDrift = token is BLEToken ? (int)(counter - stored.Counter) : stored.Drift };
                return null;
            }
            if (kind == Kind.Time)
            {
                long now = TimeStepAt(utcNow, EpochOf(token), StepOf(token)) + stored.Drift;
                for (int i = 0; i <= 2 * TotpWindow; i++)
                {
                    int offset = (i % 2 == 0 ? 1 : -1) * ((i + 1) / 2);
                    long step = now + offset;
                    // A time step already used is not accepted again.
                    if (stored.HasCounter && step <= stored.Counter)
                        continue;
                    if (Hotp(stored.Seed, step, otp.Length) == otp)
                        return new Match { Counter = step, NewDrift = stored.Drift + offset };
                }
                return null;
            }
            if (kind == Kind.YubiKey)
                return FindYubiKeyOtp(token, stored, otp);
            if (kind == Kind.Temporary)
            {
                long age = TimeStepAt(utcNow, token.Epoch, 1);
                bool valid = age >= 0 && age < token.TimeStep && Encoding.ASCII.GetString(stored.Seed) == otp;
                return valid ? new Match { Counter = stored.Counter, NewDrift = stored.Drift } : null;
            }
            return null;
        }

        /// <summary>
        /// Yubico OTP: modhex public id (the token's hex serial) then 32 modhex characters, the AES-128
        /// block of private id, use counter, timestamp, session counter, random and CRC-16.
        /// </summary>
        private static Match FindYubiKeyOtp(IToken token, Stored stored, string otp)
        {
            if (otp.Length > 32 && !string.Equals(YubiKeyToken.ExtractHexSerial(otp), token.Serial, StringComparison.OrdinalIgnoreCase))
                return null;
            byte[] cipher = new byte[16];
            for (int i = 0; i < 16; i++)
                cipher[i] = (byte)((ModHex.IndexOf(otp[otp.Length - 32 + 2 * i]) << 4) | ModHex.IndexOf(otp[otp.Length - 31 + 2 * i]));
            byte[] block;
            using (AesManaged aes = new AesManaged())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                aes.Key = stored.Seed.Take(16).ToArray();
                block = aes.CreateDecryptor().TransformFinalBlock(cipher, 0, 16);
            }
            ushort crc = 0xffff;
            foreach (byte b in block)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1);
            }
            if (crc != 0xf0b8)
                return null;
            // Key bytes past the 16 of the AES key are the private id.
            if (stored.Seed.Length >= 22 && !stored.Seed.Skip(16).Take(6).SequenceEqual(block.Take(6)))
                return null;
            long counter = ((block[6] | (block[7] << 8)) << 8) | block[11];
            if (stored.HasCounter && counter <= stored.Counter)
                return null;
            return new Match { Counter = counter, NewDrift = stored.Drift };
        }

        private void Apply(IToken token, Kind kind, Stored stored, Match match)
        {
            if (kind == Kind.Temporary)
                return;
            if (token is ITokenWithCounter)
                ((ITokenWithCounter)token).SetCounter((int)match.Counter);
            else if (token is BLEToken)
                Replace(token, "galtemexDriftSteps", match.NewDrift);
            else
                Replace(token, "galtemexLastUsedCounter", match.Counter);
            if (kind == Kind.Time && match.NewDrift != stored.Drift)
                Replace(token, "galtemexDriftSteps", match.NewDrift);
        }

        /// <summary>
        /// The PIN is what stands right before the OTP: the whole rest of the input when the input
        /// carries no password, otherwise its shortest tail that matches.
        /// </summary>
        private static bool PinMatches(IToken token, Stored stored, string prefix, bool prefixHoldsPassword, out string rest)
        {
            Guid tokenGuid = new Guid(token.TokenId);
            rest = prefix;
            if (!prefixHoldsPassword)
            {
                rest = "";
                return prefix.Length > 0 && GalteMexPinBlock.Matches(stored.PinBlock, prefix, tokenGuid);
            }
            for (int length = 1; length <= prefix.Length; length++)
            {
                if (GalteMexPinBlock.Matches(stored.PinBlock, prefix.Substring(prefix.Length - length), tokenGuid))
                {
                    rest = prefix.Substring(0, prefix.Length - length);
                    return true;
                }
            }
            return false;
        }
        #endregion

        /// <summary>
        /// The licence as LicensingStatus decides: null when it allows verification, else the reason.
        /// </summary>
        internal string LicenceRefusal()
        {
            LicensingStatus status = new GalteMex.ActiveDirectory.Library.Licensing.Licensing(_configSet).GetStoredLicensingStatus();
            return status.IsLicenseConsideredValid() ? null : (status.ShortMessage ?? status.Message ?? status.State.ToString());
        }

        /// <summary>
        /// Checks input against the candidate tokens. prefixHoldsPassword: the input may start with
        /// the user's password (VerifyOTP); otherwise only a PIN may stand before the OTP. With
        /// autoAssignTo set, a token that accepts the OTP is assigned to that user id.
        /// </summary>
        internal VerifyResult Verify(IEnumerable<IToken> candidates, string input, bool prefixHoldsPassword, string autoAssignTo)
        {
            List<VerifyResultForToken> perToken = new List<VerifyResultForToken>();
            VerifyResult result = new VerifyResult { RelevantTokens = perToken };
            string refusal = LicenceRefusal();
            if (refusal != null)
            {
                result.Result = VerificationResult.Error;
                result.Details = refusal;
                return result;
            }
            List<IToken> tokens = candidates.ToList();
            if (tokens.Count == 0)
            {
                result.Result = VerificationResult.NoTokens;
                return result;
            }
            if (string.IsNullOrEmpty(input))
            {
                result.Result = VerificationResult.NoPassword;
                return result;
            }
            DateTime now = DateTime.UtcNow;
            foreach (IToken token in tokens)
            {
                VerifyResultForToken one = new VerifyResultForToken { TokenName = token.DisplayName, TokenId = token.TokenId, TokenSerial = token.Serial };
                perToken.Add(one);
                Kind kind = KindOf(token);
                if (kind == Kind.Unusable)
                {
                    one.Result = TokenVerificationResult.Error;
                    one.Details = "token could not be loaded";
                    continue;
                }
                if (token.IsDisabled)
                {
                    one.Result = TokenVerificationResult.Disabled;
                    one.Details = token.ReasonDisabled;
                    continue;
                }
                Stored stored = Read(token);
                if (stored.Seed == null || stored.Seed.Length == 0)
                {
                    one.Result = TokenVerificationResult.TokenNotActivated;
                    continue;
                }
                one.Result = TokenVerificationResult.ErrorIncorrectOTP;
                foreach (KeyValuePair<string, string> split in Splits(input, kind, stored))
                {
                    Match match = FindOtp(token, kind, stored, split.Value, now);
                    if (match == null)
                        continue;
                    string rest = split.Key;
                    if (token.IsPinSet)
                    {
                        try
                        {
                            if (!PinMatches(token, stored, split.Key, prefixHoldsPassword, out rest))
                            {
                                one.Result = TokenVerificationResult.ErrorInvalidPin;
                                break;
                            }
                        }
                        catch (Exception)
                        {
                            one.Result = TokenVerificationResult.ErrorInvalidPinBlock;
                            break;
                        }
                    }
                    else if (!prefixHoldsPassword && rest.Length > 0)
                    {
                        continue;
                    }
                    Apply(token, kind, stored, match);
                    if (autoAssignTo != null)
                    {
                        token.AssignTo(autoAssignTo);
                        one.AutoAssigned = true;
                    }
                    one.Result = TokenVerificationResult.Success;
                    result.Result = VerificationResult.Success;
                    result.InputWithoutOTP = rest;
                    return result;
                }
            }
            result.Result = VerificationResult.TokenErrors;
            return result;
        }
    }
}
