/*
 * Declares data-contract types for Google Drive JSON: file metadata with nested permission flags
 * and photo metadata, a page of files, and an error body with per-reason details. Each DataMember
 * Name gives the exact JSON key a DataContract serializer maps to the field. Dates stay as strings
 * here and are parsed by the entry classes.
 */
using System;
using System.Runtime.Serialization;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization.Formatters.Binary;

using CloudStorageService.HttpHelper.HTTPForm;

namespace CloudStorageService.GoogleDrive
{
    /// <summary>
    /// Permission flags for one file, nested under File.capabilities.
    /// </summary>
    [DataContract]
    class Capabilities
    {
        [DataMember(Name = "canEdit")]
        public bool canEdit;
        [DataMember(Name = "canComment")]
        public bool canComment;
        [DataMember(Name = "canShare")]
        public bool canShare;
        [DataMember(Name = "canCopy")]
        public bool canCopy;
        [DataMember(Name = "canReadRevisions")]
        public bool canReadRevisions;
       
    }

    /// <summary>
    /// Metadata for one file or folder; GoogleDriveEntry reads mimeType to choose folder or file,
    /// and reads parents, trashed and ownedByMe to resolve the parent and loading.
    /// </summary>
    [DataContract]
    class File
    {
        [DataMember(Name = "id")]
        public string id;
        [DataMember(Name = "name")]
        public string name;
        [DataMember(Name = "mimeType")]
        public string mimeType;
        [DataMember(Name = "trashed")]
        public bool trashed;
        [DataMember(Name = "parents")]
        public string[] parents;
        [DataMember(Name = "thumbnailLink")]
        public Uri thumbnailLink;
        /// <summary>
        /// Kept as text; GoogleDriveEntry turns createdTime and modifiedTime into DateTime with
        /// Convert.ToDateTime.
        /// </summary>
        [DataMember(Name = "createdTime")]
        public string createdTime;
        [DataMember(Name = "modifiedTime")]
        public string modifiedTime;
        [DataMember(Name = "ownedByMe")]
        public bool ownedByMe;
        [DataMember(Name = "viewersCanCopyContent")]
        public bool viewersCanCopyContent;
        [DataMember(Name = "size")]
        public long size;
        [DataMember(Name = "capabilities")]
        public Capabilities capabilities;
        /// <summary>
        /// Null for files without image metadata; GoogleDriveEntry.GetDateTaken then leaves the
        /// date taken null.
        /// </summary>
        [DataMember(Name = "imageMediaMetadata")]
        public ImageMediaMetadata imageMediaMetadata;
        [DataMember(Name = "shared")]
        public bool shared;
       
    }

    /// <summary>
    /// One page of a file listing; nextPageToken holds the key for the following page.
    /// </summary>
    [DataContract]
    class FileList
    {
        [DataMember(Name = "kind")]
        public string kind;
        [DataMember(Name = "nextPageToken")]
        public string nextPageToken;
        [DataMember(Name = "files")]
        public File[] files;
    }

    [DataContract]
    class ImageMediaMetadata
    {
        [DataMember(Name = "width")]
        public int width;
        [DataMember(Name = "height")]
        public int height;        
        /// <summary>
        /// Expected as "yyyy:MM:dd HH:mm:ss" text with no time zone, as parsed by
        /// GoogleDriveEntry.GetDateTaken.
        /// </summary>
        [DataMember(Name = "time")]
        public string time;
    }

    /// <summary>
    /// Outer error body, whose single "error" key holds the code, message and detail list.
    /// </summary>
    [DataContract]
    class Error
    {
        [DataMember(Name = "error")]
        public ErrorInfo error;
    }

    [DataContract]
    class ErrorInfo
    {
        [DataMember(Name = "code")]
        public int code;
        [DataMember(Name = "message")]
        public string message;
        [DataMember(Name = "errors")]
        public SpecificError[] errors;
    }

    /// <summary>
    /// One detail entry of an error; reason names the specific failure within domain.
    /// </summary>
    [DataContract]
    class SpecificError
    {
        [DataMember(Name = "domain")]
        public string domain;
        [DataMember(Name = "reason")]
        public string reason;
        [DataMember(Name = "message")]
        public string message;
    }

}
