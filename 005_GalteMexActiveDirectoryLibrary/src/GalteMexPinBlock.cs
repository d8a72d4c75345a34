using System;
using System.Security.Cryptography;
using System.Text;

namespace GalteMex.ActiveDirectory.Library
{
    /// <summary>
    /// The value stored in a token's galtemexPIN. Layout (all of it written here, read by whoever
    /// checks a PIN):
    ///   byte 0       format version, 1
    ///   byte 1       1 when the PIN is stored reversibly, else 0
    ///   bytes 2-5    iteration count, little-endian
    ///   bytes 6-25   PBKDF2-HMAC-SHA1(UTF-8 PIN, salt = token objectGUID bytes, iterations), 20 bytes
    ///   bytes 26-    reversible only: the UTF-8 PIN itself, protected only by the directory's access
    ///                rules on galtemexPIN
    /// </summary>
    public class GalteMexPinBlock
    {
        private const byte VERSION = 1;
        private const int HASH_LENGTH = 20;

        public byte[] EncodedPinBlock { get; private set; }

        public GalteMexPinBlock(string pin, Guid tokenGuid, int iterations, bool reversible)
        {
            if (String.IsNullOrEmpty(pin))
                throw new ArgumentException("pin must not be empty", "pin");
            if (iterations < 1)
                throw new ArgumentOutOfRangeException("iterations");

            byte[] pinBytes = Encoding.UTF8.GetBytes(pin);
            byte[] hash;
            using (var kdf = new Rfc2898DeriveBytes(pinBytes, tokenGuid.ToByteArray(), iterations))
                hash = kdf.GetBytes(HASH_LENGTH);

            byte[] block = new byte[6 + HASH_LENGTH + (reversible ? pinBytes.Length : 0)];
            block[0] = VERSION;
            block[1] = (byte)(reversible ? 1 : 0);
            BitConverter.GetBytes(iterations).CopyTo(block, 2);
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(block, 2, 4);
            hash.CopyTo(block, 6);
            if (reversible)
                pinBytes.CopyTo(block, 6 + HASH_LENGTH);

            Array.Clear(pinBytes, 0, pinBytes.Length);
            EncodedPinBlock = block;
        }

        /// <summary>
        /// Whether pin is the PIN a stored block was made from (same token GUID). Throws
        /// FormatException for a block that is not in the layout above.
        /// </summary>
        public static bool Matches(byte[] encodedPinBlock, string pin, Guid tokenGuid)
        {
            if (encodedPinBlock == null || encodedPinBlock.Length < 6 + HASH_LENGTH || encodedPinBlock[0] != VERSION)
                throw new FormatException("not a GalteMex PIN block");
            byte[] count = new byte[4];
            Array.Copy(encodedPinBlock, 2, count, 0, 4);
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(count);
            int iterations = BitConverter.ToInt32(count, 0);
            if (iterations < 1)
                throw new FormatException("not a GalteMex PIN block");
            if (String.IsNullOrEmpty(pin))
                return false;

            byte[] expected = new GalteMexPinBlock(pin, tokenGuid, iterations, false).EncodedPinBlock;
            int difference = 0;
            for (int i = 6; i < 6 + HASH_LENGTH; i++)
                difference |= expected[i] ^ encodedPinBlock[i];
            return difference == 0;
        }
    }
}
