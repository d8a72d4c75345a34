using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GalteMex.SoftTokens.Hosted.Request
{
    /// <summary>
    /// The device kind the provisioning site prepares the token for.
    /// </summary>
    public enum UserSelectedDeviceType
    {
        None = 0,
        Mobile = 1,
        AndroidPawnProduction = 2
    }

    /// <summary>
    /// Builds the link a user opens to download a hosted soft token. The token secret travels
    /// encrypted with the customer's key-encryption key (the cipher is handed in with Key and IV
    /// already set), so only the hosting site holding that key can read it:
    ///   TokenURL = linkBase + "?cid=" + customerId + "&amp;req=" + base64url(E_kek(payload))
    ///   payload  = version 1 | device type | request id (16 bytes) | UTC time (ticks, 8 bytes LE)
    ///              | secret length | secret
    /// Dispose wipes the buffers that held the secret.
    /// </summary>
    public class HostedSoftTokenRequest : IDisposable
    {
        private const byte VERSION = 1;

        private byte[] payload;
        private byte[] encrypted;

        public string TokenURL { get; private set; }

        public HostedSoftTokenRequest(string customerId, string linkBase, UserSelectedDeviceType deviceType, SymmetricAlgorithm kek, byte[] seed, Guid requestId, DateTime time)
        {
            if (String.IsNullOrEmpty(customerId))
                throw new ArgumentException("customerId must be given", "customerId");
            if (String.IsNullOrEmpty(linkBase))
                throw new ArgumentException("linkBase must be given", "linkBase");
            if (kek == null)
                throw new ArgumentNullException("kek");
            if (seed == null || seed.Length == 0 || seed.Length > 255)
                throw new ArgumentException("seed must hold 1 to 255 bytes", "seed");

            using (var ms = new MemoryStream())
            {
                ms.WriteByte(VERSION);
                ms.WriteByte((byte)deviceType);
                ms.Write(requestId.ToByteArray(), 0, 16);
                byte[] ticks = BitConverter.GetBytes(time.ToUniversalTime().Ticks);
                if (!BitConverter.IsLittleEndian)
                    Array.Reverse(ticks);
                ms.Write(ticks, 0, ticks.Length);
                ms.WriteByte((byte)seed.Length);
                ms.Write(seed, 0, seed.Length);
                payload = ms.ToArray();
            }

            using (ICryptoTransform encryptor = kek.CreateEncryptor())
                encrypted = encryptor.TransformFinalBlock(payload, 0, payload.Length);

            string request = Convert.ToBase64String(encrypted).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var url = new StringBuilder(linkBase);
            url.Append(linkBase.IndexOf('?') >= 0 ? '&' : '?');
            url.Append("cid=").Append(Uri.EscapeDataString(customerId));
            url.Append("&req=").Append(request);
            TokenURL = url.ToString();
        }

        public void Dispose()
        {
            if (payload != null)
                Array.Clear(payload, 0, payload.Length);
            if (encrypted != null)
                Array.Clear(encrypted, 0, encrypted.Length);
            payload = encrypted = null;
        }
    }
}
