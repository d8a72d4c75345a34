/*
 * Declares the WCF management service contract: list tokens overall or per user, look up a user's
 * GUID by name, assign, unassign and delete tokens, and create soft tokens.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace GalteMex.API.Management {
	[ServiceContract(
		 Namespace = NS.Management)]
	public interface IGalteMexManagement {
		[OperationContract]
		IEnumerable<TokenInfo> ListTokens();
		[OperationContract]
		IEnumerable<TokenInfo> ListTokensForUser(string userId);
		[OperationContract]
		string GetUserGUID(string userName);
		[OperationContract]
		void AssignToken(string tokenId, string userId);
		[OperationContract]
		void UnassignToken(string tokenId);
		[OperationContract]
		void DeleteToken(string tokenId);
		/// <summary>
		/// The result carries the new token's details together with a download URL.
		/// </summary>
		[OperationContract]
		NewSoftTokenInfo CreateSoftToken();
	}
}
