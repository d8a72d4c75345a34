/*
 * Exposes token management over WCF on top of an LDAP-backed token partition. Every public
 * operation first resolves the caller's partition through GetPartition, which reads the partition
 * name from ApiClientContext.Current, so calls only work inside a request context that names one.
 * Lookups build LDAP filter strings, escaping user text first, and FindToken requires exactly one
 * match. Token objects are mapped to TokenInfo by SendTokensList. CreateSoftToken generates a
 * random seed, stores an unassigned token in the partition's mobile container, and returns a
 * download URL built from the seed, the container's key and the customer id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GalteMex.API.Management;
using GalteMex.ActiveDirectory.Library;
using System.Diagnostics;
using System.ServiceModel;
using GalteMex.ActiveDirectory.WCF.Utils;
using GalteMex.SoftTokens.Hosted.Request;
using System.Security.Cryptography;

namespace GalteMex.ActiveDirectory.WCF.WindowsService
{
	internal class GalteMexManagementServiceImpl : IGalteMexManagement
	{
		/// <summary>
		/// Filled from GalteMexConfigurationExtension when the instance is constructed.
		/// </summary>
		string _adamServer;
		GalteMexConfigurationSet _adamConfigSet;
		TraceSource _traceSource;

		public IEnumerable<TokenInfo> ListTokens()
		{
			return SendTokensList(GetPartition().GetTokens());
		}
		/// <summary>
		/// Matches tokens whose galtemexUserId or galtemexMultiUserId equals userId, combined with
		/// an LDAP OR filter.
		/// </summary>
		public IEnumerable<TokenInfo> ListTokensForUser(string userId)
		{
			var sb = new StringBuilder(64);
			sb.Append("(|(galtemexUserId=");
			sb.AppendLdapClause(Encoding.UTF8.GetBytes(userId));
			sb.Append(")(galtemexMultiUserId=");
			sb.AppendLdapClause(Encoding.UTF8.GetBytes(userId));
			sb.Append("))");

			return SendTokensList(GetPartition().GetTokens(sb.ToString()));
		}
		/// <summary>
		/// An iterator, so each token is mapped to a TokenInfo only as the caller enumerates the
		/// result.
		/// </summary>
		private IEnumerable<TokenInfo> SendTokensList(IEnumerable<IToken> enumerator)
		{
			foreach (var token in enumerator)
			{
				var tokenInfo = new TokenInfo
				{
					TokenName = token.DisplayName,
					TokenId = token.TokenId,
					TokenSerial = token.Serial,
					AssignedUserId = token.AssignedUserId
				};
				yield return tokenInfo;
			}
		}
		/// <summary>
		/// Lookup and assignment failures are each wrapped in an exception that names the token id,
		/// keeping the original as the inner exception.
		/// </summary>
		public void AssignToken(string tokenId, string userId)
		{
			IToken token;
			try
			{
				token = FindToken(tokenId);
			}
			catch (Exception e)
			{
				throw new Exception("Could not find token with id " + tokenId, e);
			}
			if (token == null)
				throw new Exception("Could not find token with id " + tokenId);
			try
			{
				token.AssignTo(userId);
			}
			catch (Exception e)
			{
				throw new Exception(String.Format("Failed to assign token {0} to user {1}", tokenId, userId), e);
			}
		}
		public void UnassignToken(string tokenId)
		{
			var token = FindToken(tokenId);
			token.Unassign();
		}

		public void DeleteToken(string tokenId)
		{
			IToken token = FindToken(tokenId);
			token.Delete();
		}

		public string GetUserGUID(string userName)
		{
			return ActiveDirectory.Library.userGrabber.GetGUID(userName);
		}
		/// <summary>
		/// Single throws when no token or more than one token matches, so callers get an exception
		/// rather than null for an unknown id.
		/// </summary>
		private IToken FindToken(string tokenId)
		{
			var filter = new StringBuilder(64);

			Guid tmpGuid;
			// A GUID-shaped id may be either the object's directory GUID or a serial number, so
			// both attributes are OR-ed; any other id is matched only as a serial number.
			if (Guid.TryParse(tokenId, out tmpGuid))
			{
				filter.Append("(|(objectGuid=");
				filter.AppendLdapClause(new Guid(tokenId).ToByteArray());
				filter.Append(")");
				filter.Append("(galtemexSerialNumber=" + EscapeLdapFilterValue(tokenId) + "))");
			}
			else
				filter.Append("(galtemexSerialNumber=" + EscapeLdapFilterValue(tokenId) + ")");

			return GetPartition().GetTokens(filter.ToString()).Single();

		}

		/// <summary>
		/// Escapes the LDAP filter special characters as backslash plus two hex digits, for example
		/// "a*(b" becomes "a\2a\28b", so input cannot change the filter's structure.
		/// </summary>
		private static string EscapeLdapFilterValue(string value)
		{
			if (value == null)
				return null;

			var escaped = new StringBuilder(value.Length);
			foreach (char ch in value)
			{
				switch (ch)
				{
					case '\\': escaped.Append("\\5c"); break;
					case '*': escaped.Append("\\2a"); break;
					case '(': escaped.Append("\\28"); break;
					case ')': escaped.Append("\\29"); break;
					case '\0': escaped.Append("\\00"); break;
					default: escaped.Append(ch); break;
				}
			}
			return escaped.ToString();
		}

		public NewSoftTokenInfo CreateSoftToken()
		{
			// The 20 random bytes are the token seed; the same array is stored with the token and
			// passed to the download request below.
			byte[] inputSeedBytes = new byte[20];
			var rng = new RNGCryptoServiceProvider();
			rng.GetBytes(inputSeedBytes);
			TripleDESCryptoServiceProvider desProvider = new TripleDESCryptoServiceProvider();
			// TripleDES has a 64-bit block, so this sets an 8-byte all-zero IV.
			desProvider.IV = new byte[desProvider.BlockSize / 8];

			try
			{
				var partition = GetPartition();
				var rootTokenContainer = partition.GetRootTokensContainer();
				TokensContainer mobileContainer = null;
				// Takes the first subcontainer of the root that is flagged as holding mobile soft
				// tokens.
				foreach (var child in rootTokenContainer.GetSubcontainers())
					if (child.IsMobileSoftTokensContainer)
					{
						mobileContainer = child;
						break;
					}

				if (mobileContainer == null)
					throw new Exception("Could not find mobile tokens container for partition " + partition.DN);

				string customerId;
				Guid tokenGuid;
				using (var tokenGenerator = new SoftTokenGenerator(mobileContainer))
				{
					// The key comes from the container's generator; customerId must be present to
					// build the download request.
					desProvider.Key = tokenGenerator.KekBytes;
					customerId = tokenGenerator.KekCustomerId;
					var DemoKek = desProvider.Key.BytesEqual(SoftTokenGenerator.DemoKEK);

					if (customerId == null)
						throw new Exception("galtemexCustomerId is not set");

					tokenGuid = Guid.NewGuid();

					tokenGenerator.CreateUnassignedTokenForHostedDownload(inputSeedBytes, tokenGuid, DemoKek, true);
				}

				// Reads the new token back by serial number, so this lookup expects the generator
				// to have stored the token with its GUID, in "D" format, as the serial.
				var serialFilter = "(galtemexSerialNumber=" + tokenGuid.ToString("D") + ")";

				var token = mobileContainer.GetTokens(serialFilter).Single();

				var dUrl = "https://mobile.galtemex.com/4/";
				var url = new HostedSoftTokenRequest(customerId, dUrl, UserSelectedDeviceType.None, desProvider, inputSeedBytes, tokenGuid, DateTime.Now);

				var result = new NewSoftTokenInfo { DownloadUrl = url.TokenURL, Token = SendTokensList(new[] { token }).Single() };

				return result;
			}
			catch (Exception)
			{
				throw;
			}
		}
		public GalteMexManagementServiceImpl()
		{
			_traceSource = new TraceSource("GalteMex.ActiveDirectory.WCF.Server");
			_adamServer = GalteMexConfigurationExtension.AdamServer;
			_adamConfigSet = GalteMexConfigurationExtension.ConfigSet;
		}
		/// <summary>
		/// Throws NoPartitionForManagementFault when the current client context has no partition
		/// name, null or empty.
		/// </summary>
		private GalteMexPartition GetPartition()
		{
			var partitionName = ApiClientContext.Current.TokensPartitionToIsolateIn;
			if (String.IsNullOrEmpty(partitionName))
				throw new NoPartitionForManagementFault();

			return _adamConfigSet.GetPartition(partitionName);
		}
	}

}
