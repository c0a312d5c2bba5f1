/*
 * Maps the body of a metadata reply to the single File entry it returns, read by XmlSerializer
 * with the same File shape that folder listings use.
 */
using System.Xml.Serialization;


namespace CloudStorageService.CloudMe
{
    #region FileMetadataBody

    public class FileMetadataBody
    {
        [XmlElement(ElementName = "loadMetadataResponse", Namespace = "http://xcerion.com/xcRepository.xsd")]
        public LoadMetadataResponse loadMetadataResponse;
    }
    #endregion

    #region LoadMetadataResponse
    public class LoadMetadataResponse
    {
        [XmlElement(ElementName = "entry", Namespace = "http://www.w3.org/2005/Atom")]
        public File file;
    }
    #endregion
}
