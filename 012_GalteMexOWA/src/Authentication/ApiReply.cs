using System.Runtime.Serialization;

namespace GalteMex.OWA.Authentication
{
    /// <summary>
    /// The API service's JSON reply: {"result" : "success"|"error", "details" : ...}.
    /// </summary>
    [DataContract]
    internal class ApiReply
    {
        [DataMember(Name = "result")]
        internal string Result { get; set; }

        [DataMember(Name = "details")]
        internal string Details { get; set; }

        internal bool Succeeded
        {
            get { return Result == "success"; }
        }
    }
}
