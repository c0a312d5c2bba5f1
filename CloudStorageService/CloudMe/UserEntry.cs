/*
 * Maps the body of a user entry reply for XmlSerializer: the response holds one entry whose group
 * id, user id and email are read in the directory namespace, and whose display name sits inside an
 * Atom author element.
 */
using System.Xml.Serialization;

namespace CloudStorageService.CloudMe
{
    #region UserEntryBody

    /// <summary>
    /// With no XmlRoot attribute, the root element name comes from the class name unless a root is
    /// given when the serializer is created.
    /// </summary>
    public class UserEntryBody
    {
        [XmlElement(ElementName = "getUserEntryResponse", Namespace = "http://xcerion.com/xcRepository.xsd")]
        public UserEntryResponse getUserEntryResponse;
    }
    #endregion

    #region UserEntryresponse

    public class UserEntryResponse
    {
        [XmlElement(ElementName = "entry", Namespace = "http://www.w3.org/2005/Atom")]
        public UserEntry entry;
    }
    #endregion

    #region UserEntry

    public class UserEntry
    {
        [XmlElement(ElementName = "group", Namespace = "http://xcerion.com/directory.xsd")]
        public string groupId;

        [XmlElement(ElementName = "user", Namespace = "http://xcerion.com/directory.xsd")]
        public string userId;

        [XmlElement(ElementName = "author", Namespace = "http://www.w3.org/2005/Atom")]
        public Author author;

        [XmlElement(ElementName = "email", Namespace = "http://xcerion.com/directory.xsd")]
        public string email;
    }
    #endregion

    #region Author

    public class Author
    {
        /// <summary>
        /// name has no namespace of its own, so it is read in the namespace of the author element.
        /// </summary>
        [XmlElement("name")]
        public string name;
    }
    #endregion
}
