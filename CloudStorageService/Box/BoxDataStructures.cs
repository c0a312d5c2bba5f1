/*
 * Defines the shapes of the storage service's JSON responses as data contracts, so that a
 * DataContractJsonSerializer can fill them field by field. Each class only mirrors a response
 * body. The DataMember names give the exact JSON keys, and field names may differ from them.
 * Nested objects such as shared links, session endpoints and upload parts are contracts too, so
 * they are filled during the same read. A key missing from the JSON leaves its field at the
 * default: null for strings and objects, zero for numbers, false for booleans.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;

namespace CloudStorageService.Box
{
    /// <summary>
    /// Account details. The JSON key login is read into email. Space figures are long, so values
    /// above about 2.1 billion still fit.
    /// </summary>
    [DataContract]
    internal class UserStatus
    {
        [DataMember(Name = "type")]
        public string type;

        [DataMember(Name = "id")]
        public string id;

        [DataMember(Name = "name")]
        public string name;

        [DataMember(Name = "login")]
        public string email;

        /// <summary>
        /// Timestamps stay as raw strings and are not parsed here, so any caller that needs dates
        /// must parse them itself.
        /// </summary>
        [DataMember(Name = "created_at")]
        public string createdAt;

        [DataMember(Name = "modified_at")]
        public string modifiedAt;

        [DataMember(Name = "space_amount")]
        public long spaceAmount;

        [DataMember(Name = "space_used")]
        public long spaceUsed;

        [DataMember(Name = "max_upload_size")]
        public long maxUploadSize;

        [DataMember(Name = "timezone")]
        public string timezone;

        [DataMember(Name = "role")]
        public string role;
    };


    /// <summary>
    /// A minimal reference to an object by type, id and name. File reuses it for created_by,
    /// owned_by, parent and similar keys, so only these three keys of those nested objects are read
    /// and the rest are dropped.
    /// </summary>
    [DataContractAttribute]
    internal class Item
    {
        [DataMember(Name = "type")]
        public string type;

        [DataMember(Name = "id")]
        public string id;

        [DataMember(Name = "name")]
        public string name;
    }

    /// <summary>
    /// Inherits type, id and name from Item, which the serializer accepts because Item is also a
    /// data contract.
    /// </summary>
    [DataContractAttribute]
    internal class File : Item
    {
        [DataMember(Name = "path")]
        public string path;

        [DataMember(Name = "path_id")]
        public string pathId;

        [DataMember(Name = "shared_link_enabled")]
        public bool sharedLinkEnabled;

        [DataMember(Name = "shared_link")]
        public SharedLink sharedLink;
 
        [DataMember(Name = "etag")]
        public string etag;

        [DataMember(Name = "created_at")]
        public string createAt;

        [DataMember(Name = "modified_at")]
        public string modifiedAt;

        [DataMember(Name = "content_modified_at")]
        public string contentModifiedAt;

        [DataMember(Name = "description")]
        public string description;

        [DataMember(Name = "size")]
        public long size;

        [DataMember(Name = "created_by")]
        public Item createdBy;

        [DataMember(Name = "modified_by")]
        public Item modifiedBy;

        [DataMember(Name = "owned_by")]
        public Item ownedBy;

        [DataMember(Name = "parent")]
        public Item parent;
    }

    /// <summary>
    /// One page of a listing. For example, with limit 100 and total_count 250, offsets 0, 100 and
    /// 200 cover the whole set.
    /// </summary>
    [DataContractAttribute]
    internal class FileCollection
    {
        [DataMember(Name = "limit")]
        public int limit;

        [DataMember(Name = "offset")]
        public int offset;

        [DataMember(Name = "total_count")]
        public int totalCount;

        /// <summary>
        /// Reads the JSON key entries. An empty array gives a zero-length array, while a missing
        /// key leaves the field null.
        /// </summary>
        [DataMember(Name = "entries")]
        public File[] files;
    }

    [DataContractAttribute]
    internal class SharedLink
    {
        [DataMember(Name = "url")]
        public string url;

        [DataMember(Name = "download_url")]
        public string downloadUrl;

        [DataMember(Name = "access")]
        public string access;
    }

    /// <summary>
    /// Describes a chunked upload session: how many parts of part_size bytes make up the data, and
    /// the endpoint URLs used for the later steps.
    /// </summary>
    [DataContractAttribute]
    internal class ChunkedUploadSessionInfo
    {
        [DataMember(Name = "total_parts")]
        public int totalParts;

        [DataMember(Name = "part_size")]
        public int partSize;

        [DataMember(Name = "session_endpoints")]
        public SessionEndpoints sessionEndpoints;

        [DataMember(Name = "session_expires_at")]
        public string sessionExpiresAt;

        [DataMember(Name = "id")]
        public string id;

        [DataMember(Name = "type")]
        public string type;

        [DataMember(Name = "num_parts_processed")]
        public int numPartsProcessed;
    }

    [DataContractAttribute]
    internal class SessionEndpoints
    {
        [DataMember(Name = "list_parts")]
        public string listParts;

        [DataMember(Name = "commit")]
        public string commit;

        [DataMember(Name = "log_event")]
        public string logEvent;

        [DataMember(Name = "upload_part")]
        public string uploadPart;

        [DataMember(Name = "status")]
        public string status;

        [DataMember(Name = "abort")]
        public string abort;
    }

    /// <summary>
    /// A paged list of uploaded parts, using the same limit, offset and total_count scheme as
    /// FileCollection.
    /// </summary>
    [DataContractAttribute]
    internal class ListParts
    {
        [DataMember(Name = "entries")]
        public UploadPart[] entries;

        [DataMember(Name = "offset")]
        public int offset;

        [DataMember(Name = "total_count")]
        public int totalCount;

        [DataMember(Name = "limit")]
        public int limit;
    }

    /// <summary>
    /// Wraps a single UploadPart under the key part, matching a body that nests the part one level
    /// deep.
    /// </summary>
    [DataContractAttribute]
    internal class Part
    {
        [DataMember(Name = "part")]
        public UploadPart part;
    }

    [DataContractAttribute]
    internal class UploadPart
    {
        [DataMember(Name = "part_id")]
        public string partId;

        /// <summary>
        /// Offset and size are long, so positions beyond 2 GiB in large uploads still fit.
        /// </summary>
        [DataMember(Name = "offset")]
        public long offset;

        [DataMember(Name = "size")]
        public long size;

        [DataMember(Name = "sha1")]
        public string sha1;
    }

    [DataContractAttribute]
    internal class FileVersion
    {
        [DataMember(Name = "type")]
        public string type;
        [DataMember(Name = "id")]
        public string id;
        [DataMember(Name = "sha1")]
        public string sha1;
    }

    /// <summary>
    /// Error body. The key request_id is read into requestId.
    /// </summary>
    [DataContractAttribute]
    internal class Error
    {
        [DataMember(Name = "type")]
        public string type;

        [DataMember(Name = "status")]
        public string status;

        [DataMember(Name = "code")]
        public string code;

        [DataMember(Name = "message")]
        public string message;

        [DataMember(Name = "request_id")]
        public string requestId;
    }
}
