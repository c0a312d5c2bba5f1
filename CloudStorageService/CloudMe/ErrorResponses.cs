/*
 * Maps a SOAP fault reply for DataContractSerializer: the envelope's body carries a Fault whose
 * code, message and detail text land in Error and ErrorDetails.
 */
using System.Runtime.Serialization;

namespace CloudStorageService.CloudMe
{
    #region Envelope
    [DataContractAttribute(Name = "Envelope", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
    class ErrorEnvelope
    {
        [DataMemberAttribute(Name = "Body")]
        public Body body;
    }
    #endregion

    #region Body
    /// <summary>
    /// Unlike the success bodies, this contract stays in the SOAP envelope namespace, because SOAP
    /// defines Fault there rather than in the repository namespace.
    /// </summary>
    [DataContractAttribute(Name = "Body", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
    class Body
    {
        [DataMemberAttribute(Name = "Fault")]
        public Error error;
    }
    #endregion

    #region Error
    /// <summary>
    /// Order fixes the sequence faultcode, faultstring, detail, and elements arriving out of that
    /// sequence are not read into their fields. The empty namespace matches the unqualified
    /// children of a SOAP 1.1 fault.
    /// </summary>
    [DataContractAttribute(Name = "Fault", Namespace = "")]
    class Error
    {
        [DataMemberAttribute(Name = "faultcode", Order = 0)]
        public string faultcode;

        [DataMemberAttribute(Name = "faultstring", Order = 1)]
        public string faultstring;

        [DataMemberAttribute(Name = "detail", Order = 2)]
        public ErrorDetails errorDetails;
    }
    #endregion

    #region ErrorDetails
    /// <summary>
    /// The detail holds one error element, and its text becomes errorMessage.
    /// </summary>
    [DataContractAttribute(Name = "detail", Namespace = "")]
    class ErrorDetails
    {
        [DataMemberAttribute(Name = "error")]
        public string errorMessage;
    }
    #endregion
}
