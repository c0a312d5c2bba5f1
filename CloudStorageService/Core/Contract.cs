/*
 * Declares the contract a storage provider fulfils. ICloudService covers the account as a whole:
 * sign-in, known folders, quota and lookups by id. ICloudEntry, with its ICloudFolder and
 * ICloudFile branches, covers single items. A set of smaller interfaces each add one further
 * operation without deriving from ICloudEntry. Flag enums describe what a service, an entry or a
 * search supports, and plain structs carry account and quota data. LoadWithAllParent uses Loaded,
 * Load and Parent together to fill in a whole chain of ancestors.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    // The service and entry contract that every provider implements.

    public interface ICloudService
    {
        Task Login();
        Task Logout();
        CloudCapability GetCapability();
        /// <summary>
        /// This is a flags value, so several folders combine with |, and a single one is tested
        /// with &amp; or HasFlag.
        /// </summary>
        KnownFolderKey SupportedFolders { get; }
        Task<CloudAccountInfo> GetAccountInfo();
        Task<ICloudFolder> GetKnownFolder(KnownFolderKey key);
        /// <summary>
        /// Unlike the calls around it, this returns synchronously rather than as a Task. Loaded and
        /// Load on the result are the way to find out whether its details are filled in.
        /// </summary>
        ICloudFile GetFileById(string fileId, string filename = null);
        ICloudFolder GetFolderById(string folderId, string foldername = null);
        Task<CloudQuota> GetQuota();
        Task<long> GetMaxUploadSize();
    }

    // Enterprise data protection: the host name the data of an entry comes from.
    public interface IEDPService
    {
        string GetDomain(ICloudEntry cloudEntry);
    }

    public interface ICloudEntry
    {
        string Id { get; }
        /// <summary>
        /// LoadWithAllParent checks this to skip Load for an entry that is already filled in.
        /// </summary>
        bool Loaded { get; }
        string Name { get; }
        /// <summary>
        /// A null Parent is the only thing that ends the upward walk in LoadWithAllParent, so the
        /// topmost folder has to report null here.
        /// </summary>
        ICloudFolder Parent { get; }
        DateTime CreateDate { get; }
        DateTime ModifiedDate { get; }
        EntryCapability Capability { get; }
        Task Load();
        /// <summary>
        /// Rename, Move, Copy and Restore hand back an ICloudEntry, so the entry after the change
        /// comes back as a value and not only through this object.
        /// </summary>
        Task<ICloudEntry> Rename(string name);
        Task<ICloudEntry> Move(ICloudFolder folder);
        Task<ICloudEntry> Copy(ICloudFolder folder);
        /// <summary>
        /// Delete and MoveToRecycleBin return a plain Task, and their cancellation token defaults
        /// to none.
        /// </summary>
        Task Delete(CancellationToken cancellationToken = default(CancellationToken));
        Task MoveToRecycleBin(IntPtr owner, CancellationToken cancellationToken = default(CancellationToken));
        Task<ICloudEntry> Restore();
        Task<Uri> GetSharedLink();
    }

    public interface ICloudEntryFullPath
    {
        string[] FullPath { get; }
    }

    public interface ICloudFolder : ICloudEntry
    {
        /// <summary>
        /// Of these three, only CreateFile has no default for its token, so every caller must pass
        /// one.
        /// </summary>
        Task<ICloudEntry[]> List(CancellationToken cancellationToken = default(CancellationToken));
        Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken);
        Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken = default(CancellationToken));
    }

    public interface ICloudFolderFind
    {
        Task<ICloudEntry[]> Find(string name);
    }

    public interface ICloudFolderSearch
    {
        Task<ICloudFile> SearchFile(string fileName);
    }

    public interface ICloudFolderSearchFiles
    {
        /// <summary>
        /// These flags say which kinds of search SearchFiles supports; a caller can read them
        /// before building SearchOptions.
        /// </summary>
        SearchCapability SearchCapability { get; }

        // With enumCloudEntryVirtualizationAction each page of results goes to it and the task ends with an empty array.
        Task<ICloudEntry[]> SearchFiles(string searchName, SearchOptions searchOptions,
            Action<ICloudEntry[]> enumCloudEntryVirtualizationAction,
            CancellationToken cancellationToken = default(CancellationToken));
    }

    public interface ICloudFolderCreateFileWrite
    {
        /// <summary>
        /// The length is given up front, and writeAction receives a long and the stream into which
        /// the content goes.
        /// </summary>
        Task<ICloudFile> CreateFileWriteStream(string name, long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken);
    }

    public interface ICloudFolderCreateFileUpload
    {
        /// <summary>
        /// extraResumableData is how a retry passes back the ResumableData that a failed upload
        /// left on its CloudException through ICloudResumableException.
        /// </summary>
        Task<ICloudFile> CreateFileUpload(string name, Stream stream, CancellationToken cancellationToken, Action<long> progress, object extraResumableData = null);
    }

    /// <summary>
    /// The External variants here and on ICloudFileDownloadUploadExternal go through the transfers
    /// the host supplies in ExternalManager.ExternalTransfer.
    /// </summary>
    public interface ICloudFolderCreateFileUploadExternal
    {
        Task<ICloudFile> CreateFileUploadExternal(string name, Stream stream, CancellationToken cancellationToken, Action<long> progress);
    }

    public interface ICloudFolderListTrackShareLink
    {
        Task<ICloudEntry[]> ListTrackShareLinkFiles(CancellationToken cancellationToken = default(CancellationToken));
    }

    public interface ICloudFile : ICloudEntry
    {
        long FileSize { get; }
    }

    public interface ICloudFileReadWrite
    {
        /// <summary>
        /// rangeOffset and rangeSize pick the part of the file to read, and readAction receives a
        /// long and the stream.
        /// </summary>
        Task ReadStream(Func<long, Stream, Task> readAction, long rangeOffset, long rangeSize, CancellationToken cancellationToken);
        Task<ICloudFile> WriteStream(long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken);
    }

    public interface ICloudFileDownloadUpload
    {
        /// <summary>
        /// Download takes a range and a destination stream and reports progress through a long
        /// callback. Upload returns the resulting file entry and takes extraResumableData as
        /// CreateFileUpload does.
        /// </summary>
        Task Download(long rangeOffset, long rangeSize, Stream stream, CancellationToken cancellationToken, Action<long> progress);
        Task<ICloudFile> Upload(Stream stream, CancellationToken cancellationToken, Action<long> progress, object extraResumableData = null);
    }

    public interface ICloudFileDownloadUploadExternal
    {
        Task DownloadExternal(Stream stream, CancellationToken cancellationToken, Action<long> progress);
        Task<ICloudFile> UploadExternal(Stream stream, CancellationToken cancellationToken, Action<long> progress);
    }

    public interface ICloudFileLocalCache
    {
        Task<string> GetLocalCachePath(CancellationToken cancellationToken);
    }

    public interface ICloudFileThumbnail
    {
        Task<Bitmap> GetThumbnail(CancellationToken cancellationToken = default(CancellationToken));
    }

    public interface ICloudFileImageDateTaken
    {
        Task<DateTime?> GetImageDateTaken(CancellationToken cancellationToken = default(CancellationToken));
    }

    public interface ICloudFileStopShare { Task StopShare(); }
    public interface ICloudFileReShare { Task<Uri> GetReShareUri(Uri uri); }
    public interface ICloudFileTrackedFile { bool IsTrackedFile { get; } }

    public interface ISharedWithMeEntry
    {
        ICloudFolder GetShared2MeFolder(string name, CancellationToken cancellationToken = default(CancellationToken));
        bool IsSharedWithMeFile();
        bool IsShared2MeFolder();
        bool IsShared2MeFolderShowInRoot();
        bool ShowShared2MeFolderInThisFolder();
        void SetShared2MeFolderName(string name);
    }

    public interface ICloudResumableException
    {
        /// <summary>
        /// It can be both read and written, so it can be filled in after the exception is built;
        /// CloudException implements it for every provider error.
        /// </summary>
        object ResumableData { get; set; }
    }

    public static class CloudFileExtension
    {
        // Loads the entry and every ancestor that is not loaded yet, so that names can be walked up to the root.
        public static Task LoadWithAllParent(this ICloudEntry entry)
        {
            // The walk works upward by recursion. Each level loads itself if needed, then
            // completes tcs from its parent's walk, so the returned task ends only after the
            // topmost ancestor is done.
            return Task.Factory.StartNewTCS(tcs =>
            {
                // This is the stop case: the top folder's Parent is null, and a null entry passed
                // in ends at once.
                if (entry == null)
                {
                    tcs.TrySetResult();
                    return;
                }
                // Example: for a file under folder A under the root, with only the root loaded,
                // Load runs on the file, then on A, then the root is skipped and the walk ends on
                // the root's null Parent.
                Task load = entry.Loaded ? Task.Factory.CompletedTask() : entry.Load();
                load.ContinueWithTCS(tcs, () =>
                {
                    // Parent is read only after this entry's load has finished, so the levels load
                    // one at a time from the bottom up.
                    entry.Parent.LoadWithAllParent().CompleteWithTCS(tcs);
                });
            });
        }
    }

    /// <summary>
    /// The enum is backed by long because its flags reach bit 35. From 1L &lt;&lt; 31 on, the
    /// values no longer fit a positive int, and the 1L operand keeps every shift 64-bit.
    /// </summary>
    [Flags]
    public enum EntryCapability : long
    {
        None = 0,
        Download = 1L << 0, Upload = 1L << 1, Rename = 1L << 2, Move = 1L << 3, Copy = 1L << 4, Delete = 1L << 5,
        MoveToRecycleBin = 1L << 6, Restore = 1L << 7, SharedLink = 1L << 8, CreateSharedLink = 1L << 9,
        CreateNewFolder = 1L << 10, ReadWrite = 1L << 11, DownloadUploadExternal = 1L << 12, RootVolume = 1L << 13,
        Compacity = 1L << 14, AddFolder = 1L << 15, SearchFiles = 1L << 16, Create = 1L << 17, Open = 1L << 18,
        Drag = 1L << 19, RecycleBin = 1L << 20, Write = 1L << 21, CloudMaps = 1L << 22, Read = 1L << 23,
        Update = 1L << 24, CreateFolder = 1L << 25, ListFolder = 1L << 26, CreateFile = 1L << 27, ShareLink = 1L << 28,
        UploadExternal = 1L << 29, AccountInfo = 1L << 30, WritableFile = 1L << 31, AllowCreateFolder = 1L << 32,
        AddChild = 1L << 33, ReadStream = 1L << 34, WriteStream = 1L << 35,
        /// <summary>
        /// All sets all 64 bits, including those with no name, so HasFlag on All is true for every
        /// member.
        /// </summary>
        All = ~0L,
    }

    [Flags]
    public enum CloudCapability
    {
        None = 0,
        EDP = 1 << 0, MaxUploadSize = 1 << 1, Quota = 1 << 2,
        CreateFolder = 1 << 3, DeleteFolder = 1 << 4, RenameFolder = 1 << 5, MoveFolder = 1 << 6,
        CreateFile = 1 << 7, DeleteFile = 1 << 8, RenameFile = 1 << 9, MoveFile = 1 << 10,
        Download = 1 << 11, Upload = 1 << 12, DirectDownloadByUrl = 1 << 13, DirectUploadByUrl = 1 << 14,
        Metro = 1 << 15, DownloadFile = 1 << 16, DirectLink = 1 << 17, UploadFileCapability = 1 << 18,
        CreateFolderCapability = 1 << 19,
    }

    // Root and RootFolder name the same folder: providers use one or the other.
    [Flags]
    public enum KnownFolderKey
    {
        None = 0,
        /// <summary>
        /// RootFolder shares Root's value, so ToString may show either name, and a switch cannot
        /// list both as cases. Bit 9 has no name.
        /// </summary>
        Root = 1 << 0, RootFolder = Root, Recycle = 1 << 1, Personal = 1 << 2, Friends = 1 << 3, Music = 1 << 4, Photos = 1 << 5,
        Documents = 1 << 6, CameraRoll = 1 << 7, AppRootFolder = 1 << 8, UploadFolder = 1 << 10,
        DownloadFolder = 1 << 11, SharedWithMe = 1 << 12, HomeFolder = 1 << 13, MyDevices = 1 << 14, RecentChange = 1 << 15,
        RecycleBin = 1 << 16, MyDocuments = 1 << 17, Desktop = 1 << 18, MyPhotos = 1 << 19, MyMusic = 1 << 20,
        Default = 1 << 21, Folders_Document = 1 << 22, TrashFolder = 1 << 23, PhotoAlbumFolder = 1 << 24, ArchiveFolder = 1 << 25,
    }

    [Flags]
    public enum SearchCapability
    {
        None = 0,
        ExactFile = 1 << 0, Folder = 1 << 1, Name = 1 << 2, FileName = 1 << 3, ModifiedDate = 1 << 4,
        GlobalSearch = 1 << 5, Files = 1 << 6, ListChildrenFiles = 1 << 7, Recursive = 1 << 8, SearchByName = 1 << 9,
    }

    /// <summary>
    /// These are public fields with no constructor, so any field a provider does not set stays
    /// null.
    /// </summary>
    public struct CloudAccountInfo
    {
        public string userName;
        public string email;
        public string userId;
        public string countryId;
        public string groupName;
        public string accountType;
    }

    /// <summary>
    /// available and used are plain longs; only total can be null.
    /// </summary>
    public struct CloudQuota
    {
        public long available;
        public long? total;     // null: unlimited
        public long used;
    }

    /// <summary>
    /// Both options start false, which keeps a search to names within this folder.
    /// </summary>
    public class SearchOptions
    {
        public bool IsSearchContent { get; set; }   // search file contents too
        public bool IsAllSubfolders { get; set; }   // search the whole drive, not only this folder
    }
}
