/*
 * Defines the management data contracts: token details, and a newly created soft token with its
 * download URL. IExtensibleDataObject keeps unknown incoming members across a round trip, and
 * ToString prints each object as XML.
 */
using System.Runtime.Serialization;

namespace GalteMex.API.Management {
	[DataContract(
		 Namespace = NS.Management)]
	public class NewSoftTokenInfo : IExtensibleDataObject {
		[DataMember]
		public string DownloadUrl;
		[DataMember]
		public TokenInfo Token;
		public virtual ExtensionDataObject ExtensionData { get; set; }
		public override string ToString()
		{
			return DiagnosticUtils.DumpObject(this);
		}
	}
	[DataContract(
		Namespace = NS.Management)]
	public class TokenInfo : IExtensibleDataObject {
		[DataMember]
		public string TokenName { get; set; }
		[DataMember]
		public string TokenId { get; set; }
		[DataMember]
		public string TokenSerial { get; set; }
		[DataMember]
		public string AssignedUserId { get; set; }

		public virtual ExtensionDataObject ExtensionData { get; set; }
		public override string ToString()
		{
			return DiagnosticUtils.DumpObject(this);
		}
	}
	public class NS {
		/// <summary>
		/// Shared by the service contract and the data contracts; changing it changes the wire
		/// namespace that clients must match.
		/// </summary>
		public const string Management = "http://vendor.example/schemas/API/2010/09/01/Management";
	}
}
