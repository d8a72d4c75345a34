using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Security.Tests
{
    /// <summary>The network helpers the test classes share.</summary>
    public static class TestNet
    {
        /// <summary>A TCP port on 127.0.0.1 that is free at the time of the call.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Sends the request with the body (if any); the response also when its status is an error.</summary>
        public static HttpWebResponse Send(HttpWebRequest request, byte[] body)
        {
            if (body != null)
                using (System.IO.Stream s = request.GetRequestStream())
                    s.Write(body, 0, body.Length);
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                return (HttpWebResponse)ex.Response;
            }
        }
    }

    /// <summary>Token values the test classes share.</summary>
    public static class TestOtp
    {
        /// <summary>The HOTP value (RFC 4226, 6 digits) of the key at the counter.</summary>
        public static string Hotp(byte[] key, long counter)
        {
            byte[] message = BitConverter.GetBytes(counter);
            Array.Reverse(message);
            byte[] hash;
            using (var hmac = new HMACSHA1(key))
                hash = hmac.ComputeHash(message);
            int offset = hash[hash.Length - 1] & 0x0f;
            int binary = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
            return (binary % 1000000).ToString("D6");
        }

        /// <summary>Random bytes (seeds, keys).</summary>
        public static byte[] RandomBytes(int count)
        {
            byte[] data = new byte[count];
            using (var rng = new RNGCryptoServiceProvider())
                rng.GetBytes(data);
            return data;
        }
    }
}
