/*
 * Classes for XmlSerializer that read a SOAP envelope holding a security token response: Envelope,
 * then Body, then RequestSecurityTokenResponse. That response carries a Lifetime with created and
 * expires text, and a RequestedSecurityToken with BinarySecurityToken text.
 */
using System.Xml.Serialization;

namespace CloudStorageService.SharePoint
{
    //xml parsing classes for login sharepoint
    #region RSTXMLClasses
    [XmlTypeAttribute(AnonymousType=true, Namespace="http://www.w3.org/2003/05/soap-envelope")]
    [XmlRootAttribute(ElementName="Envelope", Namespace="http://www.w3.org/2003/05/soap-envelope", IsNullable=false)]
    public class RST
    {
        [XmlElement(ElementName = "Body")]
        public RSTBody rstBody;
    }
    public class RSTBody
    {
        /// <summary>
        /// The response element sits in a different namespace from the envelope, so the namespace
        /// is named explicitly.
        /// </summary>
        [XmlElement(ElementName = "RequestSecurityTokenResponse", Namespace = "http://schemas.xmlsoap.org/ws/2005/02/trust")]
        public RequestSecurityTokenResponse rstResponse;
    }
    public class RequestSecurityTokenResponse
    {
        [XmlElement(ElementName = "Lifetime")]
        public Lifetime lifeTime;

        [XmlElement(ElementName = "RequestedSecurityToken")]
        public RequestedSecurityToken rst;
    }
    [XmlTypeAttribute(Namespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd")]
    public class Lifetime
    {
        /// <summary>
        /// Both times are kept as raw strings; no date parsing happens here.
        /// </summary>
        [XmlElement(ElementName = "Created")]
        public string created;

        [XmlElement(ElementName = "Expires")]
        public string expires;
    }
    [XmlTypeAttribute(Namespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd")]
    public class RequestedSecurityToken
    {
        /// <summary>
        /// Only the token element's text content is captured, not its attributes.
        /// </summary>
        [XmlElement(ElementName = "BinarySecurityToken")]
        public string bst;
    }
    #endregion
}
