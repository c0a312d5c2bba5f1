/*
 * Declares the data-contract shapes that the service's JSON replies are read into: session token,
 * system limits, account details, file and folder info, share links, upload and poll results,
 * folder and file listings, search hits, resumable-upload checks, instant-upload replies and
 * errors. Every reply type pairs an outer class with a single "response" member and an inner
 * content class, and most inner classes repeat the "action" and "result" keys beside the
 * call-specific payload. Each DataMember Name gives the exact JSON key, so a field name can differ
 * from its key. No member is marked required, so a key absent from a payload leaves its field at
 * null or zero.
 */
using System;
using System.Runtime.Serialization;

namespace CloudStorageService.MediaFire
{
    #region MediaFire Session
    /// <summary>
    /// Outer wrapper of the session reply; the token is reached through responseContent.
    /// </summary>
    [DataContract]
    internal class GetSessionResponseMessage
    {
        [DataMember(Name = "response")]
        public GetSessionResponseMessageContent responseContent;
    }

    [DataContract]
    internal class GetSessionResponseMessageContent
    {
        [DataMember(Name = "action")]
        public string requestActionString;
        /// <summary>
        /// Holds the session_token text, and stays null when a reply carries no such key, as an
        /// error-shaped reply would.
        /// </summary>
        [DataMember(Name = "session_token")]
        public string tokenString;
        /// <summary>
        /// result is kept as raw text and nothing here checks it, so comparing it against a success
        /// value is up to whoever reads this object.
        /// </summary>
        [DataMember(Name = "result")]
        public string resultString;
    }
    #endregion

    #region MediaFire System Info
    /// <summary>
    /// Both limits are read as long so that byte counts beyond the int range still fit.
    /// </summary>
    [DataContract]
    internal class SystemLimits
    {
        [DataMember(Name = "max_chunk_filesize")]
        public long maxChunkFileSize;
        [DataMember(Name = "max_total_filesize")]
        public long maxTotalFileSize;
    }

    [DataContract]
    internal class SystemLimitsResponseMessageContent
    {
        [DataMember(Name = "action")]
        public string requestActionString;
        [DataMember(Name = "limits")]
        public SystemLimits limits;
        [DataMember(Name = "result")]
        public string resultString;
    }

    [DataContract]
    internal class SystemLimitsResponseMessage
    {
        [DataMember(Name = "response")]
        public SystemLimitsResponseMessageContent responseContent;
    }
    #endregion

    #region MediaFire Account Info
    /// <summary>
    /// Flags such as premium, validated, tos_accepted and storage_limit_exceeded, and dates such as
    /// birth_date and created, are declared as strings, so they hold the service's text unparsed;
    /// any conversion to bool or DateTime happens outside this type.
    /// </summary>
    [DataContract]
    internal class AccountDetailedInfo
    {
        [DataMember(Name = "email")]
        public string email;
        [DataMember(Name = "first_name")]
        public string firstName;
        [DataMember(Name = "last_name")]
        public string lastName;
        [DataMember(Name = "display_name")]
        public string displayName;
        [DataMember(Name = "gender")]
        public string gender;
        [DataMember(Name = "birth_date")]
        public string birthDateString;
        [DataMember(Name = "location")]
        public string location;
        [DataMember(Name = "website")]
        public string website;
        [DataMember(Name = "premium")]
        public string premium;
        [DataMember(Name = "bandwidth")]
        public long bandwidth;
        [DataMember(Name = "created")]
        public string createdDate;
        [DataMember(Name = "validated")]
        public string hasValidated;
        [DataMember(Name = "tos_accepted")]
        public string tosAccepted;
        /// <summary>
        /// The storage counters are longs so sizes above the int range fit.
        /// </summary>
        [DataMember(Name = "used_storage_size")]
        public long usedStorageSize;
        [DataMember(Name = "base_storage")]
        public long baseStorage;
        [DataMember(Name = "bonus_storage")]
        public long bonusStorage;
        [DataMember(Name = "storage_limit")]
        public long storageLimit;
        [DataMember(Name = "storage_limit_exceeded")]
        public string storageLimitExceeded;
        [DataMember(Name = "options")]
        public string options;
    }

    [DataContract]
    internal class AccountInfoResponseMessageContent
    {
        [DataMember(Name = "action")]
        public string requestActionString;
        [DataMember(Name = "user_info")]
        public AccountDetailedInfo detailedInfo;
        [DataMember(Name = "result")]
        public string resultString;
    }

    [DataContract]
    internal class AccountInfoResponseMessage
    {
        [DataMember(Name = "response")]
        public AccountInfoResponseMessageContent responseContent;
    }
    #endregion

    #region MediaFire File Info
    /// <summary>
    /// Per-file record reused by FileInfoResponseMessageContent, by FileListedContent's files array
    /// and, as a base class, by SearchEntry.
    /// </summary>
    [DataContract]
    internal class FileInfo
    {
        [DataMember(Name = "quickkey")]
        public string quickKey;
        [DataMember(Name = "filename")]
        public string fileName;
        [DataMember(Name = "created")]
        public string createdDateString;
        [DataMember(Name = "downloads")]
        public long downloadTimes;
        [DataMember(Name = "description")]
        public string fileDescription;
        [DataMember(Name = "filetype")]
        public string fileType;
        [DataMember(Name = "tags")]
        public string tags;
        /// <summary>
        /// size is a long here, while PollUploadResult keeps its size as a string.
        /// </summary>
        [DataMember(Name = "size")]
        public long fileSize;
        [DataMember(Name = "flag")]
        public string flag;
        [DataMember(Name = "parent_folderkey")]
        public string parentFolderKey;
    }

    [DataContract]
    internal class FileInfoResponseMessageContent
    {
        [DataMember(Name = "action")]
        public string requestActionString;
        [DataMember(Name = "file_info")]
        public FileInfo fileInfo;
        [DataMember(Name = "result")]
        public string resultString;
    }

    [DataContract]
    internal class FileInfoResponseMessage
    {
        [DataMember(Name = "response")]
        public FileInfoResponseMessageContent responseContent;
    }
    #endregion

    #region MediaFire Get Share Links
    /// <summary>
    /// An entry has a separate error member, so it can carry a per-file error beside or instead of
    /// its URLs.
    /// </summary>
    [DataContract]
    internal class SingleFileShareLinks
    {
        [DataMember(Name = "normal_download")]
        public string normalDownloadURLString;
        [DataMember(Name = "direct_download")]
        public string directDownloadURLString;
        [DataMember(Name = "error")]
        public string error;
    }

    [DataContract]
    internal class GetShareLinksResponseMessageContent
    {
        [DataMember(Name = "action")]
        public string requestActionString;
        /// <summary>
        /// Array under the links key; it is null when the key is missing, so it must be checked
        /// before indexing.
        /// </summary>
        [DataMember(Name = "links")]
        public SingleFileShareLinks[] allFileLinks;
        [DataMember(Name = "result")]
        public string resultString;
    }

    [DataContract]
    internal class GetShareLinksResponseMessage
    {
        [DataMember(Name = "response")]
        public GetShareLinksResponseMessageContent responseContent;
    }
    #endregion

    #region MediaFire Folder Operation
    /// <summary>
    /// Folder record shared by single-folder info and by FolderListedContent's folders array.
    /// </summary>
    [DataContract]
    internal class FolderInfo
    {
        [DataMember(Name = "folderkey")]
        public string folderKey;
        [DataMember(Name = "name")]
        public string folderName;
        [DataMember(Name = "created")]
        public string createdDateTimeString;
        [DataMember(Name = "parent_folderkey")]
        public string parentFolderKey;
    }

    [DataContract]
    internal class FolderInfoResponseMessageContent
    {
        [DataMember(Name = "action")]
        public string requestActionString;
        [DataMember(Name = "folder_info")]
        public FolderInfo folderInfo;
        [DataMember(Name = "result")]
        public string resultString;
    }

    [DataContract]
    internal class FolderInfoResponseMessage
    {
        [DataMember(Name = "response")]
        public FolderInfoResponseMessageContent responseContent;
    }

    /// <summary>
    /// UploadedResponseMessageContent and PollUploadResponseMessageContent bind the same doupload
    /// key but into different shapes: this one reads result as an int next to a key string, the
    /// poll one reads every field as text.
    /// </summary>
    [DataContract]
    internal class UploadedResult
    {
        [DataMember(Name = "result")]
        public int resultId;
        [DataMember(Name = "key")]
        public string uploadedKey;
    }

    [DataContract]
    internal class UploadedResponseMessageContent
    {
        [DataMember(Name = "action")]
        public string requestActionString;
        [DataMember(Name = "doupload")]
        public UploadedResult uploadedResult;
        [DataMember(Name = "result")]
        public string resultString;
    }

    [DataContract]
    internal class UploadedResponseMessage
    {
        [DataMember(Name = "response")]
        public UploadedResponseMessageContent responseContent;
    }

    [DataContract]
    internal class PollUploadResponseMessage
    {
        [DataMember(Name = "response")]
        public PollUploadResponseMessageContent responseContent;
    }

    /// <summary>
    /// All poll fields are strings, including result and size, so numeric values stay unparsed; the
    /// quickkey key lands in fileId.
    /// </summary>
    [DataContract]
    internal class PollUploadResult
    {
        [DataMember(Name = "result")]
        public string resultCode;
        [DataMember(Name = "status")]
        public string uploadStatus;
        [DataMember(Name = "description")]
        public string description;
        [DataMember(Name = "fileerror")]
        public string fileError;
        [DataMember(Name = "quickkey")]
        public string fileId;
        [DataMember(Name = "created")]
        public string createdDateString;
        [DataMember(Name = "size")]
        public string fileSize;
    }

    [DataContract]
    internal class PollUploadResponseMessageContent
    {
        [DataMember(Name = "action")]
        public string requestActionString;
        [DataMember(Name = "doupload")]
        public PollUploadResult pollUploadResult;
        [DataMember(Name = "result")]
        public string resultString;
    }

    /// <summary>
    /// Folder creation puts folder_key, name and created directly in the content rather than in a
    /// nested FolderInfo, and uses folder_key where FolderInfo uses folderkey.
    /// </summary>
    [DataContract]
    internal class FolderCreatedResponseMessageContent
    {
        [DataMember(Name = "action")]
        public string requestActionString;
        [DataMember(Name = "result")]
        public string resultString;
        [DataMember(Name = "folder_key")]
        public string folderKey;
        [DataMember(Name = "name")]
        public string folderName;
        [DataMember(Name = "created")]
        public string createdDateTimeString;
    }

    [DataContract]
    internal class FolderCreatedResponseMessage
    {
        [DataMember(Name = "response")]
        public FolderCreatedResponseMessageContent responseContent;
    }
    #endregion

    #region MediaFire List File And Folder
    /// <summary>
    /// chunk_size and chunk_number are read as longs alongside the folders array of one listing
    /// reply.
    /// </summary>
    [DataContract]
    internal class FolderListedContent
    {
        [DataMember(Name = "chunk_size")]
        public long chunkSize;
        [DataMember(Name = "chunk_number")]
        public long chunkNumber;
        [DataMember(Name = "folders")]
        public FolderInfo[] folders;
    }

    [DataContract]
    internal class FolderListedResponseMessageContent
    {
        [DataMember(Name = "action")]
        public string requestActionString;
        /// <summary>
        /// FileListedResponseMessageContent binds this same folder_content key; which inner array
        /// gets filled depends on which outer type the reply is read as.
        /// </summary>
        [DataMember(Name = "folder_content")]
        public FolderListedContent folderContent;
        [DataMember(Name = "result")]
        public string resultString;
    }

    [DataContract]
    internal class FolderListedResponseMessage
    {
        [DataMember(Name = "response")]
        public FolderListedResponseMessageContent responseContent;
    }
    #endregion

    #region MediaFire Search Folder
    /// <summary>
    /// A search hit inherits every FileInfo member and adds folder members, so one array can hold
    /// file and folder hits; members a given hit does not send stay null or zero, and type is read
    /// as text beside them.
    /// </summary>
    [DataContract]
    internal class SearchEntry : FileInfo
    {
        [DataMember(Name = "folderkey")]
        public string folderKey;
        [DataMember(Name = "name")]
        public string folderName;
        [DataMember(Name = "type")]
        public string type;
    }

    [DataContract]
    internal class FolderSearchContent
    {
        [DataMember(Name = "action")]
        public string requestActionString;
        [DataMember(Name = "result")]
        public string resultString;
        [DataMember(Name = "results")]
        public SearchEntry[] searchEntry;
        /// <summary>
        /// results_count is read on its own and is not checked against the length of searchEntry.
        /// </summary>
        [DataMember(Name = "results_count")]
        public int resultsCount;
    }

    [DataContract]
    internal class FolderSearchResponseMessage
    {
        [DataMember(Name = "response")]
        public FolderSearchContent responseContent;
    }
    #endregion

    #region MediaFire List File
    /// <summary>
    /// Same paging members as FolderListedContent, with files in place of folders.
    /// </summary>
    [DataContract]
    internal class FileListedContent
    {
        [DataMember(Name = "chunk_size")]
        public long chunkSize;
        [DataMember(Name = "chunk_number")]
        public long chunkNumber;
        [DataMember(Name = "files")]
        public FileInfo[] files;
    }

    [DataContract]
    internal class FileListedResponseMessageContent
    {
        [DataMember(Name = "action")]
        public string requestActionString;
        /// <summary>
        /// Shares the folder_content key with FolderListedResponseMessageContent, but reads it as
        /// FileListedContent.
        /// </summary>
        [DataMember(Name = "folder_content")]
        public FileListedContent fileContent;
        [DataMember(Name = "result")]
        public string resultString;
    }

    [DataContract]
    internal class FileListedResponseMessage
    {
        [DataMember(Name = "response")]
        public FileListedResponseMessageContent responseContent;
    }
    #endregion

    #region MediaFire Instant Upload
    /// <summary>
    /// The words array carries the bitmap as 16-bit unsigned values.
    /// </summary>
    [DataContract]
    internal class UploadBitmap
    {
        [DataMember(Name = "words")]
        public UInt16[] words;
    }

    /// <summary>
    /// number_of_units, unit_size and the bitmap line up with the unit count, unit length and
    /// bitmap that ResumableUploadContext's constructor takes.
    /// </summary>
    [DataContract]
    internal class ResumableUploadDetails
    {
        [DataMember(Name = "number_of_units")]
        public long numberOfUnits;
        [DataMember(Name = "unit_size")]
        public long eachUnitSize;
        [DataMember(Name = "bitmap")]
        public UploadBitmap uploadBitmap;
    }

    /// <summary>
    /// Pre-upload check reply; hash_exists, in_account, in_folder and file_exists are text flags,
    /// and duplicate_quickkey is read into existedFileId.
    /// </summary>
    [DataContract]
    internal class PreResumableUploadResponseMessageContent
    {
        [DataMember(Name = "action")]
        public string requestActionString;
        [DataMember(Name = "resumable_upload")]
        public ResumableUploadDetails resumableUploadDetails;
        [DataMember(Name = "duplicate_quickkey")]
        public string existedFileId;
        [DataMember(Name = "result")]
        public string resultString;
        [DataMember(Name = "hash_exists")]
        public string hashExistsString;
        [DataMember(Name = "in_account")]
        public string inAccount;
        [DataMember(Name = "in_folder")]
        public string inFolder;
        [DataMember(Name = "file_exists")]
        public string fileExists;

    }

    [DataContract]
    internal class PreResumableUploadResponseMessage
    {
        [DataMember(Name = "response")]
        public PreResumableUploadResponseMessageContent responseContent;
    }

    /// <summary>
    /// Unlike the other contents it has no action member, and error is text here, whereas
    /// ErrorResponseMessageContent reads error as an int.
    /// </summary>
    [DataContract]
    internal class FileInstantMessageContent
    {
        [DataMember(Name = "quickkey")]
        public string quickkey;
        [DataMember(Name = "filename")]
        public string filename;
        [DataMember(Name = "error")]
        public string error;
        [DataMember(Name = "message")]
        public string message;
        [DataMember(Name = "deprecated")]
        public string deprecated;
        [DataMember(Name = "result")]
        public string result;
    }

    [DataContract]
    internal class FileInstantMessage
    {
        [DataMember(Name = "response")]
        public FileInstantMessageContent fileInstant;
    }
    #endregion

    #region MediaFire Error
    /// <summary>
    /// Generic error shape; it uses the same response, action and result keys as the other replies,
    /// so a reply can also be read as this type to get message and the numeric error code.
    /// </summary>
    [DataContract]
    internal class ErrorResponseMessage
    {
        [DataMember(Name = "response")]
        public ErrorResponseMessageContent responseContent;
    }

    [DataContract]
    internal class ErrorResponseMessageContent
    {
        [DataMember(Name = "action")]
        public string requestActionString;
        [DataMember(Name = "message")]
        public string errorMessageString;
        [DataMember(Name = "error")]
        public int errorCode;
        [DataMember(Name = "result")]
        public string resultString;
    }
    #endregion
}
