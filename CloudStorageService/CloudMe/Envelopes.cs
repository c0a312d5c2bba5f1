/*
 * Shapes that XmlSerializer maps CloudMe's responses onto: SOAP envelopes whose Body holds the
 * payload, and Atom feeds and entries.
 */
using System.Xml.Serialization;

namespace CloudStorageService.CloudMe
{
    #region Files
    /// <summary>
    /// Root of a SOAP response whose body is read as FileBody.
    /// </summary>
    [XmlRoot(ElementName = "Envelope", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
    public class Files
    {
        [XmlElement(ElementName = "Body", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
        public FileBody fileBody;
    }
    #endregion

    #region Feed
    /// <summary>
    /// Atom feed listing file entries. The count is read from the OpenSearch namespace, not the
    /// Atom one.
    /// </summary>
    [XmlType(Namespace = "http://www.w3.org/2005/Atom")]
    public class Feed
    {
        [XmlElement(ElementName = "totalResults", Namespace = "http://a9.com/-/spec/opensearch/1.1/")]
        public int totalResults;

        /// <summary>
        /// Each Atom entry element becomes one File.
        /// </summary>
        [XmlElement(ElementName = "entry", Namespace = "http://www.w3.org/2005/Atom")]
        public File[] files;
    }
    #endregion

    #region FileMetadata
    [XmlRoot(ElementName = "Envelope", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
    public class FileMetadata
    {
        [XmlElement(ElementName = "Body", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
        public FileMetadataBody fileBody;
    }
    #endregion

    #region UploadFileMeta
    /// <summary>
    /// A File read from an Atom entry that is itself the document root.
    /// </summary>
    [XmlRoot(ElementName = "entry", Namespace = "http://www.w3.org/2005/Atom")]
    public class UploadFileMeta : File
    {
    }
    #endregion

    #region UserEntryEnvelope
    [XmlRoot(ElementName = "Envelope", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
    public class UserEntryEnvelope
    {
        [XmlElement(ElementName = "Body", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
        public UserEntryBody body;
    }
    #endregion

    #region Folder
    /// <summary>
    /// Folder data is carried in XML attributes, not elements.
    /// </summary>
    public class Folder
    {
        [XmlAttribute("id")]
        public string id;

        [XmlAttribute("name")]
        public string name;

        [XmlAttribute("system")]
        public string system;
    }
    #endregion

    #region FolderType
    /// <summary>
    /// Member names are written exactly as they are spelled.
    /// </summary>
    enum FolderType
    {
        normal,
        root,
        desktop,
        documents
    }
    #endregion
}
