/*
 * Carries RSA key components as a JSON data contract. A Base64 string is decoded, read as JSON
 * into this class, and then cast explicitly to the framework RSAParameters structure, so callers
 * chain two casts: (RSAParameters)(SerializableRSAParameters)text.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using log4net;

namespace GalteMex.ActiveDirectory.GUI.Import
{
	/// <summary>
	/// A serializable version of the .Net <code>RSAParameters</code> structure.
	/// </summary>
	[DataContract]
	internal class SerializableRSAParameters
	{
		public static explicit operator RSAParameters(SerializableRSAParameters p)
		{
			RSAParameters ret = new RSAParameters();
			
			ret.Modulus = p.Modulus;
			ret.P = p.P;
			ret.Q = p.Q;
			ret.DP = p.DP;
			ret.DQ = p.DQ;
			ret.InverseQ = p.InverseQ;
			ret.D = p.D;
			ret.Exponent = p.Exponent;
			
			return ret;
		}
		
		public static explicit operator SerializableRSAParameters(string str)
		{
            SerializableRSAParameters parms;
		    
			// Invalid Base64 throws here, before the try block, so that error is not logged below
			// and reaches the caller as the framework's own exception.
			byte[] bytes = System.Convert.FromBase64String(str);
			
			using(MemoryStream ms = new MemoryStream(bytes))
			{
                try {
        			DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(SerializableRSAParameters));
                    // The as-cast yields null when the JSON does not read as this type; that case
                    // is turned into a SerializationException just below.
                    parms = serializer.ReadObject(ms) as SerializableRSAParameters;
                    
                    if(parms == null) {
                        throw new SerializationException("CPK deserialisation failed (<null>");
                    }
                } catch(SerializationException e) {
                    // The bare throw rethrows the original exception, including the one raised for
                    // a null result, after logging it.
                    log.Error("CPK deserialisation error: " + (e.Message ?? "no description"));
                    throw;
                }
			}
			
            return parms;
		}
		
        [IgnoreDataMember] private static readonly ILog log = LogManager.GetLogger(typeof(SerializableRSAParameters));

		/// <summary>
		/// These members are private but still serialized because they carry DataMember; the JSON
		/// keys are these property names.
		/// </summary>
		[DataMember] byte[] Modulus { get; set; }
		[DataMember] byte[] P { get; set; }
		[DataMember] byte[] Q { get; set; }
		[DataMember] byte[] DP { get; set; }
		[DataMember] byte[] DQ { get; set; }
		[DataMember] byte[] InverseQ { get; set; }
		[DataMember] byte[] D { get; set; }
		[DataMember] byte[] Exponent { get; set; }
	}
}
