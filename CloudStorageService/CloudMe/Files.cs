/*
 * Maps a folder query reply for XmlSerializer: the body holds the query response, which holds a
 * Feed. File and FileLink describe one entry's name, times, parent, id, download link and size.
 */
using System.Xml.Serialization;

namespace CloudStorageService.CloudMe
{
    #region FileBody

    public class FileBody
    {
        [XmlElement(ElementName = "queryFolderResponse", Namespace = "http://xcerion.com/xcRepository.xsd")]
        public QueryFolderResponse queryFolderResponse;
    }
    #endregion

    #region QueryFolderResponse

    public class QueryFolderResponse
    {
        [XmlElement(ElementName = "feed", Namespace = "http://www.w3.org/2005/Atom")]
        public Feed feed;
    }
    #endregion

    #region File
    public class File
    {
        /// <summary>
        /// Elements given no namespace of their own are read in the namespace of the enclosing
        /// entry element.
        /// </summary>
        [XmlElement("title")]
        public string name;

        [XmlElement("published")]
        public string createTime;

        [XmlElement("updated")]
        public string lastModifiedTime;

        [XmlElement("link")]
        public FileLink fileLink;

        [XmlElement(ElementName = "folder", Namespace = "http://xcerion.com/directory.xsd")]
        public string parentId;

        [XmlElement(ElementName = "document", Namespace = "http://xcerion.com/directory.xsd")]
        public string id;
    }
    #endregion

    #region FileLink
    public class FileLink
    {
        [XmlAttribute("href")]
        public string downloadUrl;

        /// <summary>
        /// A missing length leaves size at 0, and a non-numeric length makes deserialization fail.
        /// </summary>
        [XmlAttribute("length")]
        public long size;
    }
    #endregion
}
