/*
 * Maps the SOAP reply to a document copy, read by DataContractSerializer: the envelope holds a
 * body, the body holds the copy response, and that response holds the copied entry as a NewFile.
 */
using System.Runtime.Serialization;

namespace CloudStorageService.CloudMe
{
    #region Envelope
    [DataContractAttribute(Name = "Envelope", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
    class CopyFileEnvelope
    {
        [DataMemberAttribute(Name = "Body")]
        public CopyFileBody body;
    }
    #endregion

    #region Body
    [DataContractAttribute(Name = "Body", Namespace = "http://xcerion.com/xcRepository.xsd")]
    class CopyFileBody
    {
        [DataMemberAttribute(Name = "copyDocumentResponse")]
        public CopyDocumentResponse copyDocumentResponse;
    }
    #endregion
    
    #region CopyDocumentResponse
    /// <summary>
    /// The Atom namespace here applies to the entry child. The copyDocumentResponse element itself
    /// takes the body contract's namespace.
    /// </summary>
    [DataContractAttribute(Name = "copyDocumentResponse", Namespace = "http://www.w3.org/2005/Atom")]
    class CopyDocumentResponse
    {
        [DataMemberAttribute(Name = "entry")]
        public NewFile file;
    }
    #endregion
}
