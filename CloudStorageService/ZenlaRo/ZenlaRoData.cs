/*
 * Describes the JSON messages exchanged with the cloud storage service as plain field-only
 * classes: access tokens, account and per-service quotas, file listings, tracked share links,
 * bookmarks, account checks and error bodies. Replies nest: UserInfo holds a CloudStorage with an
 * array of Service entries, and FileList and TrackShareLinkFileList wrap arrays of their item
 * types. Each DataMember Name is the exact JSON key and may differ from the field name, so a field
 * can be renamed freely but changing a Name changes which key is read or written.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

/**
 * Implementation of the data models used by the CloudStorage App.
 * These models are serialized to JSON using the System.Runtime.Serialization
 * module in .Net (its the namespace that begins with the "using" word above)
 * or deserialized from JSON to .Net objects.
 */
namespace CloudStorageService.ZenlaRo
{
    [DataContract]
    class AuthorizationInfo
    {
        [DataMember(Name ="accessToken")] // Qualifies the element name.
        public string accessToken;
        [DataMember(Name = "expires")]
        public string expiresTimestamp;
    }
    [DataContract]
    class ChangePwdAuthorizationInfo
    {
        [DataMember(Name = "accessToken")]
        public string accessToken;
        /// <summary>
        /// Same fields as AuthorizationInfo, but the expiry is read from a different key, spelled
        /// exactly as here; with the other class's key this field would stay null.
        /// </summary>
        [DataMember(Name = "expirytimeStmap")]
        public string expiresTimestamp;
    }
    /// <summary>
    /// Inherits maxUpload, totalSpace and usedSpace from ServiceQuota, which is also a
    /// DataContract, so the account-wide quota keys sit in the same JSON object as email.
    /// </summary>
    [DataContract]
    class UserInfo : ServiceQuota
    {
        [DataMember(Name = "email")]
        public string email;
        /// <summary>
        /// The field is named accountType but is filled from the subscriptionType key.
        /// </summary>
        [DataMember(Name = "subscriptionType")]
        public string accountType;
        [DataMember(Name = "cloudStorage")]
        public CloudStorage cloudStorage;
    }
    [DataContract]
    class CloudStorage
    {
        /// <summary>
        /// The key is capitalised and names are matched by case, so a lower-case services key would
        /// leave this array null.
        /// </summary>
        [DataMember(Name = "Services")]
        public Service[] services;
    }
    [DataContract]
    class Service : ServiceQuota
    {
        [DataMember(Name = "Name")]
        public string serviceName;
        [DataMember(Name = "sharingEnabled")]
        public bool sharingEnabled;       
    }
    [DataContract]
    class ServiceQuota
    {
        /// <summary>
        /// Sizes are long, so values above about 2 GB, such as 5368709120 for 5 GB, fit without
        /// overflow.
        /// </summary>
        [DataMember(Name = "maxUpload")]
        public long maxUpload;
        [DataMember(Name = "totalSpace")]
        public long totalSpace;
        [DataMember(Name = "usedSpace")]
        public long usedSpace;
    }
    // Not data contract. Does not need serialize/de-serialize
    class ServerInfo
    {
        public string serverVersion;
        public string apiVersion; 
        public string serverTime;
        public Dictionary<string, string> stringList;
    }
    [DataContract]
    class UpgradeOffer
    {
        /*
         {
        "status": "OK",
        "data": {
            "url": "http://..."
        }
        }*/
        [DataMember(Name = "url")]
        public string url;
         /// <summary>
         /// The example above wraps url inside data; these fields line up with the keys of that
         /// inner object, not with status.
         /// </summary>
         [DataMember(Name = "callbackurl")]
        public string callbackUrl;
        [DataMember(Name = "offerType")]
        public string offerType;
    }
    [DataContract]
    class FileInfo
    {
        [DataMember(Name = "id")]
        public string id;
        [DataMember(Name = "parentId")]
        public string parentId;
        /// <summary>
        /// Missing keys are not an error: the serializer leaves this at 0 and string fields at
        /// null.
        /// </summary>
        [DataMember(Name = "fileSize")]
        public long fileSize;
        [DataMember(Name = "name")]
        public string name;
        /// <summary>
        /// Times stay as the raw strings sent, and nothing here parses them.
        /// </summary>
        [DataMember(Name = "createTime")]
        public string createTime;
        [DataMember(Name = "modifiedTime")]
        public string modifiedTime;
        [DataMember(Name = "url")]
        public string url;
        [DataMember(Name = "cloud")]
        public string cloud;
        [DataMember(Name = "cloudUserId")]
        public string cloudUserId;
    }
    [DataContract]
    class FileList
    {
        /// <summary>
        /// Stays null rather than empty when the reply has no items key.
        /// </summary>
        [DataMember(Name = "items")]
        public FileInfo[] items;
    }
    [DataContract]
    class TrackShareLinkFileMetadata
    {
        [DataMember(Name = "id")]
        public string id;
        [DataMember(Name = "name")]
        public string name;
        [DataMember(Name = "shareUrl")]
        public string shareUrl;
        [DataMember(Name = "size")]
        public long size;
        [DataMember(Name = "type")]
        public string type;
        [DataMember(Name = "created")]
        public string created;
        [DataMember(Name = "modified")]
        public string modified;
        [DataMember(Name = "openWithApp")]
        public string openWithApp;
    }
    [DataContract]
    class TrackShareLinkFileInfo 
    {
        [DataMember(Name = "id")]
        public string id;
        [DataMember(Name = "linkUrl")]
        public string linkUrl;
        [DataMember(Name = "trackingUrl")]
        public string trackingUrl;
        [DataMember(Name = "trackingUrlExpiry")]
        public string trackingUrlExpiry;
        [DataMember(Name = "cloudName")]
        public string cloudName;
        /// <summary>
        /// The key ends in capital ID, unlike cloudUserId on FileInfo, so the two classes cannot
        /// share one key spelling.
        /// </summary>
        [DataMember(Name = "cloudUserID")]
        public string cloudUserID;
        [DataMember(Name = "src")]
        public string src;
        [DataMember(Name = "name")]
        public string name;
        [DataMember(Name = "description")]
        public string description;
        [DataMember(Name = "created")]
        public string created;
        [DataMember(Name = "modified")]
        public string modified;
        [DataMember(Name = "fileMetadata")]
        public TrackShareLinkFileMetadata fileMetadata;
    }
    [DataContract]
    class TrackShareLinkFileList
    {
        /// <summary>
        /// Read separately from data and not checked against data.Length, so the two can disagree.
        /// </summary>
        [DataMember(Name = "count")]
        public int count;
        [DataMember(Name = "data")]
        public TrackShareLinkFileInfo[] data;
    }
    [DataContract]
    class Error
    {
        /// <summary>
        /// Kept as a string, so numeric codes must be compared as text.
        /// </summary>
        [DataMember(Name = "code")]
        public string code;
        [DataMember(Name = "message")]
        public string message;
        [DataMember(Name = "status")]
        public string status;
        [DataMember(Name = "type")]
        public string type;
    }
    [DataContract]
    class AccountExists
    {
        /// <summary>
        /// Both flags are strings rather than bool, so callers compare the text value.
        /// </summary>
        [DataMember(Name = "exists")]
        public string exists;
        [DataMember(Name = "emailValidated")]
        public string emailValidated;
        [DataMember(Name = "subscriptionType")]
        public string subscriptionType;
    }
    [DataContract]
    class Bookmark
    {
        [DataMember(Name = "id")]
        public string id;
        /// <summary>
        /// Capitalised because object is a C# keyword; the JSON key stays lower case.
        /// </summary>
        [DataMember(Name = "object")]
        public string Object;
        [DataMember(Name = "name")]
        public string name;
        [DataMember(Name = "description")]
        public string description;
        [DataMember(Name = "src")]
        public string src;
        [DataMember(Name = "originalUrl")]
        public string originalUrl;
        [DataMember(Name = "trackedUrl")]
        public string trackedUrl;
        [DataMember(Name = "created")]
        public string created;
        /// <summary>
        /// The key is matched exactly as spelled here and fills the field named modified.
        /// </summary>
        [DataMember(Name = "modefied")]
        public string modified;
        /// <summary>
        /// Counts arrive as strings and must be parsed before any arithmetic.
        /// </summary>
        [DataMember(Name = "viewCount")]
        public string viewCount;
        [DataMember(Name = "sharesCount")]
        public string sharesCount;
        [DataMember(Name = "shares_url")]
        public string shares_url;
    }
}
