/*
 * Reads a webshare element that has no namespace, taking the share's id and name from its
 * attributes through XmlSerializer.
 */
using System.Xml.Serialization;

namespace CloudStorageService.CloudMe
{
    #region WebshareResponse

    [XmlType(AnonymousType = true, Namespace = "")]
    [XmlRoot(ElementName = "webshare", Namespace = "", IsNullable = false)]
    public class WebshareResponse
    {
        [XmlAttribute("id")]
        public string id;

        [XmlAttribute("name")]
        public string name;
    }
    #endregion
}
