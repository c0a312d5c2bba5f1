/*
 * Reduces the SOAP reply to a folder creation down to one string, the new folder's id, through
 * envelope, body and response contracts read by DataContractSerializer.
 */
using System.Runtime.Serialization;

namespace CloudStorageService.CloudMe
{
    #region Envelope
    [DataContractAttribute(Name = "Envelope", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
    class CreateFolderEnvelope
    {
        [DataMemberAttribute(Name = "Body")]
        public NewFolderBody body;
    }
    #endregion

    #region Body
    [DataContractAttribute(Name = "Body", Namespace = "http://xcerion.com/xcRepository.xsd")]
    class NewFolderBody
    {
        [DataMemberAttribute(Name = "newFolderResponse")]
        public NewFolderResponse newFolderResponse;
    }
    #endregion

    #region NewFolderResponse
    /// <summary>
    /// The empty namespace means newFolderId is read as an unqualified element, and a missing
    /// element leaves id null.
    /// </summary>
    [DataContractAttribute(Name = "newFolderResponse", Namespace = "")]
    class NewFolderResponse
    {
        [DataMemberAttribute(Name = "newFolderId")]
        public string id;
    }
    #endregion
}
