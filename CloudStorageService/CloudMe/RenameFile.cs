/*
 * Maps the SOAP reply to a rename and defines the entry shape that copy and move replies share:
 * fileInfo carries the Atom title and times, and NewFile adds the parent folder and document id.
 * DataContractSerializer reads base members before derived ones, so Order runs from 0 to 4 across
 * both classes.
 */
using System.Runtime.Serialization;

namespace CloudStorageService.CloudMe
{
    #region Envelope
    [DataContractAttribute(Name = "Envelope", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
    class RenameFileEnvelope
    {
        [DataMemberAttribute(Name = "Body")]
        public RenameFileBody body;
    }
    #endregion
    
    #region Body
    [DataContractAttribute(Name = "Body", Namespace = "http://xcerion.com/xcRepository.xsd")]
    class RenameFileBody
    {
        [DataMemberAttribute(Name = "renameDocumentResponse")]
        public RenameDocumentResponse renameDocumentResponse;
    }
    #endregion

    #region RenameDocumentResponse
    [DataContractAttribute(Name = "renameDocumentResponse", Namespace = "http://www.w3.org/2005/Atom")]
    class RenameDocumentResponse
    {
        [DataMemberAttribute(Name = "entry")]
        public NewFile file;
    }
    #endregion

    #region FileInfo
    [DataContractAttribute(Name = "entry", Namespace = "http://www.w3.org/2005/Atom")]
    class fileInfo
    {
        [DataMemberAttribute(Name = "title", Order = 0)]
        public string name;
        [DataMemberAttribute(Name = "published", Order = 1)]
        public string createTime;
        [DataMemberAttribute(Name = "updated", Order = 2)]
        public string lastModifiedTime;
    }
    #endregion

    #region NewFile
    /// <summary>
    /// Each class's namespace applies to the members it declares, so folder and document are read
    /// in the directory namespace while the inherited title and times stay in the Atom namespace.
    /// When an entry is a member, its element name comes from the holding member, not from this
    /// contract's name.
    /// </summary>
    [DataContractAttribute(Name = "entry", Namespace = "http://xcerion.com/directory.xsd")]
    class NewFile : fileInfo
    {
        [DataMemberAttribute(Name = "folder", Order = 3)]
        public string parent;
        [DataMemberAttribute(Name = "document", Order = 4)]
        public string id;
    }
    #endregion
}
