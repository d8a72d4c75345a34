/*
 * Holds a key byte array and zeroes it on Dispose; FromExisting wraps the caller's array without
 * copying, and GenerateNew fills a fresh array with cryptographically random bytes.
 */
using System;
using System.Text;

namespace GalteMex.ActiveDirectory.Library
{
    public class KeyWrapper : IDisposable
    {
        private byte[] key;

        public byte[] Bytes
        {
            get
            {
                return key;
            }
        }

        private KeyWrapper(byte[] key)
        {
            this.key = key;
        }

        public void Dispose()
        {
            // Clears in place, so the caller's original array and any reference taken from Bytes
            // read as zeros afterwards.
            Array.Clear(key, 0, key.Length);
        }

        public static KeyWrapper FromExisting(byte[] key)
        {
            return new KeyWrapper(key);
        }

        public static KeyWrapper GenerateNew(int sizeInBytes)
        {
            byte[] keyBytes = new byte[sizeInBytes];
            System.Security.Cryptography.RNGCryptoServiceProvider provider = new System.Security.Cryptography.RNGCryptoServiceProvider();
            provider.GetBytes(keyBytes);
            return new KeyWrapper(keyBytes);
        }
    }
}
