// Stand-in for the third-party System.Net.Radius client library: the members 016's ProxyTestResults calls.
// A real RFC 2865 client: Access-Request with User-Name and a PAP User-Password, sent over UDP, the reply's
// Response Authenticator checked against the shared secret.
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace System.Net.Radius
{
	public enum RadiusCode : byte
	{
		// the request sent and the answers to it, whose names 016 shows
		ACCESS_REQUEST = 1, ACCESS_ACCEPT = 2, ACCESS_REJECT = 3, ACCESS_CHALLENGE = 11
	}

	public class RadiusPacket
	{
		public RadiusCode Type { get; private set; }
		public byte Identifier { get; private set; }
		public byte[] Authenticator { get; private set; }
		/// <summary>The whole packet as sent or received.</summary>
		public byte[] RawData { get; private set; }

		internal RadiusPacket(byte[] raw)
		{
			RawData = raw;
			Type = (RadiusCode)raw[0];
			Identifier = raw[1];
			Authenticator = new byte[16];
			Array.Copy(raw, 4, Authenticator, 0, 16);
		}
	}

	public class RadiusClient
	{
		const int USER_NAME = 1, USER_PASSWORD = 2, NAS_IP_ADDRESS = 4;
		static readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();
		readonly string server;
		readonly int authPort;
		readonly byte[] secret;
		readonly int timeoutSeconds;

		public RadiusClient(string server, string sharedSecret) : this(server, 1812, 1813, sharedSecret, 3) { }

		/// <param name="timeout">seconds to wait for each reply</param>
		public RadiusClient(string server, int authPort, int acctPort, string sharedSecret, int timeout)
		{
			this.server = server;
			this.authPort = authPort;
			this.secret = Encoding.UTF8.GetBytes(sharedSecret ?? "");
			this.timeoutSeconds = timeout;
		}

		/// <summary>Builds an Access-Request for the user with the password hidden as RFC 2865 §5.2 says.</summary>
		public RadiusPacket Authenticate(string username, string password)
		{
			byte[] auth = new byte[16];
			rng.GetBytes(auth);
			byte[] id = new byte[1];
			rng.GetBytes(id);
			var attrs = new List<byte>();
			AddAttribute(attrs, USER_NAME, Encoding.UTF8.GetBytes(username));
			AddAttribute(attrs, USER_PASSWORD, HidePassword(Encoding.UTF8.GetBytes(password), auth));
			AddAttribute(attrs, NAS_IP_ADDRESS, IPAddress.Loopback.GetAddressBytes());
			int len = 20 + attrs.Count;
			var raw = new byte[len];
			raw[0] = (byte)RadiusCode.ACCESS_REQUEST;
			raw[1] = id[0];
			raw[2] = (byte)(len >> 8);
			raw[3] = (byte)len;
			Array.Copy(auth, 0, raw, 4, 16);
			attrs.CopyTo(raw, 20);
			return new RadiusPacket(raw);
		}

		/// <summary>Sends the packet, up to retries times, each waiting the timeout. Returns the verified
		/// reply, or null when none came.</summary>
		public RadiusPacket SendAndReceivePacket(RadiusPacket packet, int retries)
		{
			using (var udp = new UdpClient())
			{
				udp.Client.ReceiveTimeout = timeoutSeconds * 1000;
				udp.Connect(server, authPort);
				for (int attempt = 0; attempt < Math.Max(1, retries); attempt++)
				{
					udp.Send(packet.RawData, packet.RawData.Length);
					var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
					while (DateTime.UtcNow < deadline)
					{
						byte[] reply;
						try
						{
							IPEndPoint from = null;
							reply = udp.Receive(ref from);
						}
						catch (SocketException e)
						{
							if (e.SocketErrorCode == SocketError.TimedOut || e.SocketErrorCode == SocketError.WouldBlock)
								break;
							throw;
						}
						if (IsReplyTo(reply, packet))
							return new RadiusPacket(reply);
					}
				}
			}
			return null;
		}

		bool IsReplyTo(byte[] reply, RadiusPacket request)
		{
			if (reply.Length < 20 || reply[1] != request.Identifier)
				return false;
			int len = (reply[2] << 8) | reply[3];
			if (len < 20 || len > reply.Length)
				return false;
			// Response Authenticator = MD5(Code+ID+Length+RequestAuth+Attributes+Secret)
			var buf = new byte[len + secret.Length];
			Array.Copy(reply, buf, len);
			Array.Copy(request.Authenticator, 0, buf, 4, 16);
			Array.Copy(secret, 0, buf, len, secret.Length);
			byte[] expected;
			using (var md5 = MD5.Create())
				expected = md5.ComputeHash(buf);
			for (int i = 0; i < 16; i++)
				if (expected[i] != reply[4 + i])
					return false;
			return true;
		}

		byte[] HidePassword(byte[] password, byte[] requestAuthenticator)
		{
			int n = Math.Max(16, (password.Length + 15) / 16 * 16);
			var padded = new byte[n];
			Array.Copy(password, padded, password.Length);
			var result = new byte[n];
			byte[] prev = requestAuthenticator;
			using (var md5 = MD5.Create())
			{
				for (int i = 0; i < n; i += 16)
				{
					var input = new byte[secret.Length + 16];
					Array.Copy(secret, input, secret.Length);
					Array.Copy(prev, 0, input, secret.Length, 16);
					byte[] b = md5.ComputeHash(input);
					for (int j = 0; j < 16; j++)
						result[i + j] = (byte)(padded[i + j] ^ b[j]);
					prev = new byte[16];
					Array.Copy(result, i, prev, 0, 16);
				}
			}
			return result;
		}

		static void AddAttribute(List<byte> attrs, int type, byte[] value)
		{
			attrs.Add((byte)type);
			attrs.Add((byte)(value.Length + 2));
			attrs.AddRange(value);
		}
	}
}
