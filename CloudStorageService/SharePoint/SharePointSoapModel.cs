/*
 * Maps SharePoint SOAP replies for XmlSerializer. Each reply is a chain of small classes rooted at
 * an Envelope class, which carries XmlRoot in the SOAP envelope namespace. The chain runs through
 * Body and the operation's Response and Result elements down to the payload: ListItem, FileItem or
 * User. Callers reach data by following the fields in turn, and any field is null when its element
 * is absent. The namespace constants are shared by the attributes so every level matches the
 * reply's XML names. ErrorStatus reads a SOAP fault's detail instead of a result.
 */
using System.Xml.Schema;
using System.Xml.Serialization;

namespace CloudStorageService.SharePoint.PluginHelper { }

namespace CloudStorageService.SharePoint
{
    //xml parsing classes for the replies of Lists.asmx and UserGroup.asmx
    #region SOAPXMLClasses
    static class SoapNamespaces
    {
        /// <summary>
        /// SOAP 1.1 envelope namespace; all root classes here declare it.
        /// </summary>
        public const string Envelope = "http://schemas.xmlsoap.org/soap/envelope/";
        /// <summary>
        /// Namespace of the Lists.asmx response elements, and of the fault detail's children.
        /// </summary>
        public const string Lists = "http://schemas.microsoft.com/sharepoint/soap/";
        /// <summary>
        /// UserGroup.asmx answers in this namespace, not in Lists.
        /// </summary>
        public const string Directory = "http://schemas.microsoft.com/sharepoint/soap/directory/";
        public const string Rowset = "urn:schemas-microsoft-com:rowset";
        /// <summary>
        /// The z:row elements are in this namespace, while their rs:data parent is in Rowset.
        /// </summary>
        public const string Row = "#RowsetSchema";
    }

    // <List> of GetListCollection, GetList and AddList
    public class ListItem
    {
        /// <summary>
        /// Every attribute is read as a string, and a missing attribute leaves null; parsing is
        /// left to callers.
        /// </summary>
        [XmlAttribute("ID")] public string id;
        [XmlAttribute("Title")] public string title;
        [XmlAttribute("Created")] public string createdDate;
        [XmlAttribute("Modified")] public string modifiedDate;
        [XmlAttribute("BaseType")] public string BaseType;
        [XmlAttribute("ServerTemplate")] public string serverTemplate;
        [XmlAttribute("DefaultViewUrl")] public string defaultViewUrl;
        [XmlAttribute("WebFullUrl")] public string webFullUrl;
    }

    // <z:row> of GetListItems and UpdateListItems; the ows_ values are "<id>;#<value>" but for the size
    public class FileItem
    {
        [XmlAttribute("ows_ID")] public string owsId;
        /// <summary>
        /// Like the other ows_ strings, this value must have its "&lt;id&gt;;#" prefix split off
        /// before use.
        /// </summary>
        [XmlAttribute("ows_FileLeafRef")] public string fileName;
        [XmlAttribute("ows_FileRef")] public string filePath;
        [XmlAttribute("ows_Created Date")] public string createdDate;
        [XmlAttribute("ows_Last Modified")] public string lastModifiedDate;
        [XmlAttribute("ows_FSObjType")] public string itemType;
        /// <summary>
        /// The only numeric field; XmlSerializer parses it directly, and a non-numeric value makes
        /// deserialization throw InvalidOperationException.
        /// </summary>
        [XmlAttribute("ows_FileSizeDisplay")] public long size;
    }

    /// <summary>
    /// Path: Envelope/Body/GetListCollectionResponse/GetListCollectionResult/Lists/List.
    /// </summary>
    [XmlRoot("Envelope", Namespace = SoapNamespaces.Envelope)]
    public class AllLists { [XmlElement("Body")] public AllListsBody listsBody; }
    public class AllListsBody { [XmlElement("GetListCollectionResponse", Namespace = SoapNamespaces.Lists)] public AllListsResponse listsResponse; }
    public class AllListsResponse { [XmlElement("GetListCollectionResult")] public AllListsResult listsResult; }
    public class AllListsResult { [XmlElement("Lists")] public AllListsLists lists; }
    /// <summary>
    /// XmlElement on an array maps List elements that sit directly in Lists; when there are none,
    /// the array stays null.
    /// </summary>
    public class AllListsLists { [XmlElement("List")] public ListItem[] listItems; }

    [XmlRoot("Envelope", Namespace = SoapNamespaces.Envelope)]
    public class ListInfo { [XmlElement("Body")] public ListInfoBody listBody; }
    public class ListInfoBody { [XmlElement("GetListResponse", Namespace = SoapNamespaces.Lists)] public ListInfoResponse listResponse; }
    public class ListInfoResponse { [XmlElement("GetListResult")] public ListInfoResult listResult; }
    /// <summary>
    /// GetList answers with a single List element.
    /// </summary>
    public class ListInfoResult { [XmlElement("List")] public ListItem listItem; }

    [XmlRoot("Envelope", Namespace = SoapNamespaces.Envelope)]
    public class NewList { [XmlElement("Body")] public NewListBody newListBody; }
    public class NewListBody { [XmlElement("AddListResponse", Namespace = SoapNamespaces.Lists)] public NewListResponse newListResponse; }
    public class NewListResponse { [XmlElement("AddListResult")] public NewListResult newListResult; }
    /// <summary>
    /// AddList answers with the created List element.
    /// </summary>
    public class NewListResult { [XmlElement("List")] public ListItem newList; }

    [XmlRoot("Envelope", Namespace = SoapNamespaces.Envelope)]
    public class UserInfo { [XmlElement("Body")] public UserInfoBody userBody; }
    /// <summary>
    /// User replies come in the Directory namespace, not Lists.
    /// </summary>
    public class UserInfoBody { [XmlElement("GetUserInfoResponse", Namespace = SoapNamespaces.Directory)] public UserInfoResponse userInfoResponse; }
    public class UserInfoResponse { [XmlElement("GetUserInfoResult")] public UserInfoResult userInfoResult; }
    /// <summary>
    /// The GetUserInfo element is nested inside the result element.
    /// </summary>
    public class UserInfoResult { [XmlElement("GetUserInfo")] public UserInfoItem userItem; }
    public class UserInfoItem { [XmlElement("User")] public User user; }
    public class User
    {
        [XmlAttribute("LoginName")] public string loginName;
        [XmlAttribute("Email")] public string email;
        [XmlAttribute("ID")] public string userId;
        /// <summary>
        /// Read as a string, not a bool.
        /// </summary>
        [XmlAttribute("IsSiteAdmin")] public string isSiteAdmin;
    }

    [XmlRoot("Envelope", Namespace = SoapNamespaces.Envelope)]
    public class Items { [XmlElement("Body")] public ItemsBody itemBody; }
    public class ItemsBody { [XmlElement("GetListItemsResponse", Namespace = SoapNamespaces.Lists)] public ItemsResponse listItemsResponse; }
    public class ItemsResponse { [XmlElement("GetListItemsResult")] public ItemsResult listItemsResult; }
    public class ItemsResult { [XmlElement("listitems")] public ItemsList listItems; }
    /// <summary>
    /// Path continues listitems/rs:data/z:row, with data in the Rowset namespace.
    /// </summary>
    public class ItemsList { [XmlElement("data", Namespace = SoapNamespaces.Rowset)] public ItemsData data; }
    public class ItemsData
    {
        [XmlElement("row", Namespace = SoapNamespaces.Row)] public FileItem[] fileItems;
        /// <summary>
        /// Read from the data element itself; null when the attribute is absent.
        /// </summary>
        [XmlAttribute("ListItemCollectionPositionNext")] public string nextPagePosition;
    }

    [XmlRoot("Envelope", Namespace = SoapNamespaces.Envelope)]
    public class UpdateItems { [XmlElement("Body")] public UpdateItemsBody itemBody; }
    public class UpdateItemsBody { [XmlElement("UpdateListItemsResponse", Namespace = SoapNamespaces.Lists)] public UpdateItemsResponse listItemsResponse; }
    public class UpdateItemsResponse { [XmlElement("UpdateListItemsResult")] public UpdateItemsResult listItemsResult; }
    public class UpdateItemsResult { [XmlElement("Results")] public UpdateItemsResults results; }
    /// <summary>
    /// Result elements are flat children of Results; with none, the array stays null.
    /// </summary>
    public class UpdateItemsResults { [XmlElement("Result")] public Result[] result; }
    public class Result
    {
        /// <summary>
        /// Unattributed fields map to child elements of the same names.
        /// </summary>
        public string ErrorCode;
        public string ErrorText;
        [XmlElement("row", Namespace = SoapNamespaces.Row)] public FileItem fileItem;
    }

    [XmlRoot("Envelope", Namespace = SoapNamespaces.Envelope)]
    public class ErrorStatus { [XmlElement("Body")] public ErrorBody errorBody; }
    public class ErrorBody { [XmlElement("Fault")] public ErrorFault errorFault; }
    /// <summary>
    /// Unqualified because the detail element carries no namespace, while its children do.
    /// </summary>
    public class ErrorFault { [XmlElement("detail", Form = XmlSchemaForm.Unqualified)] public ErrorDetail errorDetail; }
    public class ErrorDetail
    {
        /// <summary>
        /// Element names come from the field names, errorstring and errorcode, in the Lists
        /// namespace.
        /// </summary>
        [XmlElement(Namespace = SoapNamespaces.Lists)] public string errorstring;
        [XmlElement(Namespace = SoapNamespaces.Lists)] public string errorcode;
    }
    #endregion
}
