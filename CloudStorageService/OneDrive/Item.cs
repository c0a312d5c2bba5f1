/*
 * Data-contract classes for a drive item's JSON and its nested facets, read by a serializer that
 * matches each field to its DataMember Name. Item is the central type, and its facets (folder,
 * file, photo, root, remoteItem, shared) stay null when their key is absent, so a caller can tell
 * an item's kind by which of them are set. Children wraps an array of Items together with a link
 * to further results, and ParentReference places an item within its drive.
 */
using System;
using System.Runtime.Serialization;

namespace CloudStorageService.OneDrive
{

    [DataContract]
    internal class FileSystemInfo
    {
        /// <summary>
        /// Timestamps are kept as raw strings and nothing here parses them, so callers must convert
        /// them to dates themselves.
        /// </summary>
        [DataMember(Name = "createdDateTime")]
        public string createdDateTime;
        [DataMember(Name = "lastModifiedDateTime")]
        public string lastModifiedDateTime;
    }

    /// <summary>
    /// Describes the item that a remoteItem facet points at, with the same identity, size and facet
    /// fields as Item but no name.
    /// </summary>
    [DataContract]
    internal class RemoteItem
    {
        [DataMember(Name = "fileSystemInfo")]
        public FileSystemInfo fileSystemInfo;
        [DataMember(Name = "folder")]
        public Folder folder;
        [DataMember(Name = "file")]
        public File file;
        [DataMember(Name = "id")]
        public string id;
        [DataMember(Name = "parentReference")]
        public ParentReference parentReference;
        [DataMember(Name = "size")]
        public Int64 size;
    }

    [DataContract]
    internal class Shared
    {
        [DataMember(Name = "sharedDateTime")]
        public string sharedDateTime;
        [DataMember(Name = "owner")]
        public Owner owner;
    }
        
    [DataContract]
    internal class Item
    {
        [DataMember(Name = "fileSystemInfo")]
        public FileSystemInfo fileSystemInfo;
        [DataMember(Name = "id")]
        public string id;
        [DataMember(Name = "name")]
        public string name;
        [DataMember(Name = "parentReference")]
        public ParentReference parentReference;
        /// <summary>
        /// Int64 so values beyond Int32 range fit, and it stays 0 when the key is missing.
        /// </summary>
        [DataMember(Name = "size")]
        public Int64 size;
        [DataMember(Name = "folder")]
        public Folder folder;
        [DataMember(Name = "file")]
        public File file;
        [DataMember(Name = "photo")]
        public Photo photo;
        /// <summary>
        /// Non-null only when the JSON contains a root key, even though Root has no members to
        /// fill.
        /// </summary>
        [DataMember(Name = "root")]
        public Root root;
        [DataMember(Name = "createdDateTime")]
        public string createdDateTime;
        [DataMember(Name = "lastModifiedDateTime")]
        public string lastModifiedDateTime;
        [DataMember(Name = "remoteItem")]
        public RemoteItem remoteItem;
        [DataMember(Name = "shared")]
        public Shared shared;
    }


    [DataContract]
    internal class ParentReference
    {
        [DataMember(Name = "driveId")]
        public string driveId;
        [DataMember(Name = "id")]
        public string id;
        [DataMember(Name = "path")]
        public string path;
    }

    [DataContract]
    internal class Children
    {
        /// <summary>
        /// Holds the OData paging link and stays null when the response carries no such key.
        /// </summary>
        [DataMember(Name = "@odata.nextLink")]
        public string nextLink;
        [DataMember(Name = "value")]
        public Item[] value;
    }

    [DataContract]
    public class Folder
    {
        [DataMember(Name = "childCount")]
        public int childCount;
    }

    [DataContract]
    internal class File
    {
        [DataMember(Name = "hashes")]
        public Hashes hashes;
        [DataMember(Name = "mimeType")]
        public string mimeType;
        [DataMember(Name = "processingMetadata")]
        public string processingMetadata;
    }

    // the facet that marks the drive's root: an empty object
    [DataContract]
    internal class Root
    {
    }

    [DataContract]
    internal class Photo
    {
        [DataMember(Name = "takenDateTime")]
        public string takenDateTime;
    }

    [DataContract]
    internal class Hashes
    {
        [DataMember(Name = "sha1Hash")]
        public string sha1Hash;
    }

}
