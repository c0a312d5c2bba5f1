/*
 * Maps the SOAP reply to a document move down to the moved entry. Its envelope, body and response
 * contracts mirror the copy reply and reuse NewFile for the entry.
 */
using System.Runtime.Serialization;

namespace CloudStorageService.CloudMe
{
    #region Envelope
    /// <summary>
    /// The Body member is read in this contract's SOAP namespace. The body contract's own namespace
    /// applies only to that body's children.
    /// </summary>
    [DataContractAttribute(Name = "Envelope", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
    class MoveFileEnvelope
    {
        [DataMemberAttribute(Name = "Body")]
        public MoveFileBody body;
    }
    #endregion

    #region Body
    [DataContractAttribute(Name = "Body", Namespace = "http://xcerion.com/xcRepository.xsd")]
    class MoveFileBody
    {
        [DataMemberAttribute(Name = "moveDocumentResponse")]
        public MoveDocumentResponse moveDocumentResponse;
    }
    #endregion

    #region MoveDocumentResponse
    [DataContractAttribute(Name = "moveDocumentResponse", Namespace = "http://www.w3.org/2005/Atom")]
    class MoveDocumentResponse
    {
        [DataMemberAttribute(Name = "entry")]
        public NewFile file;
    }
    #endregion
}
