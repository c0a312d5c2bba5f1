/*
 * Reads a folder root element whose folder children, with no wrapper element between them, fill
 * the folders array through XmlSerializer.
 */
using System.Xml.Serialization;

namespace CloudStorageService.CloudMe
{
    #region Folders

    [XmlType(AnonymousType = true, Namespace = "http://xcerion.com/folders.xsd")]
    [XmlRoot(ElementName = "folder", Namespace = "http://xcerion.com/folders.xsd", IsNullable = false)]
    public class Folders
    {
        [XmlElement("folder")]
        public Folder[] folders;
    }
    #endregion
}
