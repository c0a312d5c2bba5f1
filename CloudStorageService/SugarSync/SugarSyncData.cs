/*
 * XML-serializable shapes for the SugarSync user record, paged folder listings and the details of
 * one folder or file, plus an in-memory token holding the access token and the top-level
 * collection URLs. UserStatus and TopCollectionsURL carry the same five URLs: one is read from
 * XML, the other is kept with the token. RootPages and ItemPages share the collectionContents root
 * and the paging attributes of PagesInfo, so the type a caller deserializes into decides which
 * child elements are read.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CloudStorageService.SugarSync
{
    // The SugarSync XML representations that SugarSyncAPI reads, and the client's own token state.

    [Flags]
    enum SugarSyncFolderType
    {
        /// <summary>
        /// SyncFolders is 0, so it is not a bit: HasFlag(SyncFolders) is true for every value, and
        /// it can only stand for no other flag being set.
        /// </summary>
        SyncFolders = 0,
        Root = 1,
        MagicBriefcase = 2,
        MobilePhotos = 4,
        WebArchive = 8,
    }

    /// <summary>
    /// Being a struct, assigning OAuthToken.topCollectionsURL copies the five strings rather than
    /// sharing them.
    /// </summary>
    struct TopCollectionsURL
    {
        public string syncfoldersUrl;
        public string deletedItemsUrl;
        public string magicBriefcaseUrl;
        public string webArchiveUrl;
        public string mobilePhotosUrl;
    }

    class OAuthToken
    {
        public string accessToken;
        public TopCollectionsURL topCollectionsURL;
    }

    [XmlRoot("user")]
    public class UserStatus
    {
        [XmlElement("username")] public string userName;
        /// <summary>
        /// Fields without XmlElement bind to an element spelled exactly like the field, case
        /// included, as with nickname and quota here.
        /// </summary>
        public string nickname;
        public Quota quota;
        [XmlElement("syncfolders")] public string syncfoldersUrl;
        [XmlElement("deleted")] public string deletedItemsUrl;
        [XmlElement("magicBriefcase")] public string magicBriefcaseUrl;
        [XmlElement("webArchive")] public string webArchiveUrl;
        [XmlElement("mobilePhotos")] public string mobilePhotosUrl;
    }

    public class Quota
    {
        public long limit;
        public long usage;
    }

    public class ItemRough
    {
        public string displayName;
        [XmlElement("ref")] public string refLink;
    }

    public class FolderRough : ItemRough { }

    public class FileRough : ItemRough
    {
        public long size;
        public string lastModified;
        public string mediaType;
    }

    public class Folders : List<FolderRough> { }

    // The attributes of <collectionContents>: the next page starts after endPos.
    public class PagesInfo
    {
        [XmlAttribute("hasMore")] public string hasMore;
        [XmlAttribute("end")] public int endPos;

        /// <summary>
        /// Lets a RootPages or ItemPages be handed on as its paging part alone; XmlIgnore keeps it
        /// out of serialization.
        /// </summary>
        [XmlIgnore] public PagesInfo pageInfo { get { return this; } }
    }

    [XmlRoot("collectionContents")]
    public class RootPages : PagesInfo
    {
        /// <summary>
        /// XmlElement on a list reads repeated collection elements directly under the root, with no
        /// wrapper element; this type skips file elements.
        /// </summary>
        [XmlElement("collection")] public Folders folders = new Folders();
    }

    [XmlRoot("collectionContents")]
    public class ItemPages : PagesInfo
    {
        [XmlElement("collection")] public List<FolderRough> folders = new List<FolderRough>();
        [XmlElement("file")] public List<FileRough> files = new List<FileRough>();
    }

    public class ItemDetails
    {
        public string displayName;
        public string dsid;
        public string timeCreated;
        [XmlElement("parent")] public string parentUrl;
    }

    [XmlRoot("folder")]
    public class FolderDetails : ItemDetails { }

    [XmlRoot("file")]
    public class FileDetails : ItemDetails
    {
        public long size;
        public string lastModified;
        public string mediaType;
        public PublicLink publicLink;
    }

    public class PublicLink
    {
        /// <summary>
        /// A missing enabled attribute leaves false, and the link URL is the element's text.
        /// </summary>
        [XmlAttribute] public bool enabled;
        [XmlText] public string url;
    }
}
