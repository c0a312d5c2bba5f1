/*
 * Represents one MediaFire file and turns each ICloudFile operation into a MediaFireAPI or
 * MediaFireResumableUpload call keyed by the id after the last colon of _id. Results are delivered
 * through task completion sources resolved inside the API continuations. Calls that return fresh
 * metadata pass it to OnLoad, which refreshes name, size and dates, and sets the parent folder
 * when there is none. Upload and WriteStream call Load first when _name is null, so the update
 * request has a name and parent id. Move returns a new MediaFireFile instead of changing this one.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using System.Net.NetworkInformation;
using System.Linq;
using System.Security.Cryptography;

namespace CloudStorageService.MediaFire
{
    // This class represent a MediaFire file, it's a subclass of MediaFireEntry
    class MediaFireFile : MediaFireEntry, ICloudFile, ICloudFileDownloadUpload, ICloudFileDownloadUploadExternal
    {
        private long _fileSize;


        public MediaFireFile(string id, MediaFireFolder parentFolder, MediaFireService service, string fileName = null) : base(id, parentFolder, service, fileName)
        {
        }

        /// <summary>
        /// Builds an already loaded file straight from server metadata, keyed by its quickKey.
        /// </summary>
        public MediaFireFile(FileInfo detailedInfo, MediaFireFolder parentFolder, MediaFireService service) : base(detailedInfo.quickKey, parentFolder, service)
        {
            OnLoad(detailedInfo);
        }

        public override EntryCapability Capability { get { return base.Capability | EntryCapability.ShareLink; } }

        public long FileSize { get { return _fileSize; } }

        /// <summary>
        /// Fetches file info for the trimmed id and applies it through OnLoad before the returned
        /// task completes.
        /// </summary>
        public override Task Load()
        {
            return Task.Factory.StartNewTCS<VoidTaskResult>(tcs =>
            {
                MediaFireAPI.GetFileInfo(ExtractId(_id), _service).ContinueWithTCS(tcs, fileInfo =>
                {
                    // setup file and folder attributes from retrieved file info
                    OnLoad(fileInfo);
                    tcs.SetResult();
                });
            });
        }

        // must be invoked after getting file detailed info
        protected void OnLoad(FileInfo detailedInfo)
        {
            // MediaFire REST API doesn't return "root"
            _name = detailedInfo.fileName;
            _fileSize = detailedInfo.fileSize;
            // Convert.ToDateTime parses the string with the current culture, so a date format it
            // cannot read throws here.
            _createDate = Convert.ToDateTime(detailedInfo.createdDateString);
            _modifiedDate = _createDate; // MediaFire REST API doesn't return modified time

            // An entry built without a parent gets a new parent folder object from
            // parentFolderKey; an empty or missing key maps to the root id "myfiles".
            if (_parentFolder == null)
            {
                _parentFolder = new MediaFireFolder(string.IsNullOrEmpty(detailedInfo.parentFolderKey)?"myfiles":detailedInfo.parentFolderKey, null, _service);
            }

            _loaded = true;
        }

        /// <summary>
        /// The cached name changes only after the server accepts the rename, and the same object is
        /// returned.
        /// </summary>
        public override Task<ICloudEntry> Rename(string name)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                MediaFireAPI.RenameFile(ExtractId(_id), name, _service).ContinueWithTCS(tcs, () =>
                {
                    _name = name;
                    tcs.TrySetResult(this);
                });
            });
        }

        /// <summary>
        /// The server call moves the file, and the result is a new MediaFireFile rebuilt from this
        /// one's cached name, size, date and id, so this instance still points at the old parent.
        /// </summary>
        public override Task<ICloudEntry> Move(ICloudFolder folder)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs => 
            {
                string selfFileId = ExtractId(_id);
                MediaFireAPI.MoveFile(selfFileId, ExtractId(folder.Id), _service).ContinueWithTCS(tcs, () =>
                {
                    FileInfo fileInfo = new FileInfo();
                    // The date goes through ToString here and back through Convert.ToDateTime in
                    // OnLoad, both in the current culture, so fractions of a second are dropped.
                    fileInfo.createdDateString = _createDate.ToString();
                    fileInfo.fileName = _name;
                    fileInfo.fileSize = _fileSize;
                    fileInfo.quickKey = selfFileId;
                    // If the target is not a MediaFireFolder the cast gives null, and OnLoad then
                    // derives a parent from parentFolderKey, which is not set here, falling back
                    // to the root when that key is empty.
                    tcs.TrySetResult(new MediaFireFile(fileInfo, folder as MediaFireFolder, _service));
                });
            });
        }

        /// <summary>
        /// On success the entry is marked unloaded; the value handed to the completion source is
        /// this entry, though callers only see a plain Task.
        /// </summary>
        public override Task Delete(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                MediaFireAPI.DeleteFile(ExtractId(_id), _service, cancellationToken).ContinueWithTCS(tcs, () =>
                {
                    _loaded = false;
                    tcs.TrySetResult(this);
                });
            });
        }

        /// <summary>
        /// Asks the server for a share link and wraps the returned string in a Uri, which throws if
        /// the string is not a valid absolute URI.
        /// </summary>
        public override Task<Uri> GetSharedLink()
        {
            return Task<Uri>.Factory.StartNewTCS(tcs =>
            {
                MediaFireAPI.ShareFile(ExtractId(_id), _service).ContinueWithTCS(tcs, (shareLink) =>
                {
                    tcs.TrySetResult(new Uri(shareLink));
                });
            });
        }

        /// <summary>
        /// Streams the requested byte range into the caller's stream through Utils.DownloadAction,
        /// which also receives the token and progress callback.
        /// </summary>
        public Task Download(long rangeOffset, long rangeSize, Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return MediaFireAPI.DownloadFile(ExtractId(_id), rangeOffset, rangeSize, Utils.DownloadAction(stream, cancellationToken, progress), _service, cancellationToken);
        }

        public Task<ICloudFile> Upload(Stream stream, CancellationToken cancellationToken, Action<long> progress, object extraResumableData = null)
        {
            // Whichever branch runs, the returned task resolves to this same object once UploadTCS
            // has applied the server's file info.
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                // If file is not loaded since we updated its parent folder in cache instead of file,
                // we must load it firstly and then update its metadata

                // if _name == null, this file hasn't been loaded since it's constructed by id and parent.
                if (_name == null)
                {
                    // load it and then update
                    Load().ContinueWithTCS(tcs, () =>
                    {
                        // fileInfo.Load can guarentee that both
                        // the fields in fileInfo and its parent folder are complete              
                        // invoke update semantics
                        UploadTCS(tcs, stream, cancellationToken, progress, extraResumableData);
                    });
                }
                else
                {
                    UploadTCS(tcs, stream, cancellationToken, progress, extraResumableData);
                }
                    
            });
        }

        /// <summary>
        /// Unlike Download, the caller's readAction is handed to the API unchanged, with no
        /// progress or stream wrapper.
        /// </summary>
        public Task ReadStream(Func<long, Stream, Task> readAction, long rangeOffset, long rangeSize, CancellationToken cancellationToken)
        {
            return MediaFireAPI.DownloadFile(ExtractId(_id), rangeOffset, rangeSize, readAction, _service, cancellationToken);
        }

        /// <summary>
        /// Same load-then-update flow as Upload, but the caller fixes the byte count and supplies
        /// writeAction to fill the request stream.
        /// </summary>
        public Task<ICloudFile> WriteStream(long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                if (_name == null)
                {
                    // load it and then update
                    Load().ContinueWithTCS(tcs, () =>
                    {
                        // fileInfo.Load can guarentee that both
                        // the fields in fileInfo and its parent folder are complete              
                        // invoke update semantics
                        WriteStreamTCS(tcs, length, writeAction, cancellationToken);
                    });
                }
                else
                {
                    // invoke update semantics directly
                    WriteStreamTCS(tcs, length, writeAction, cancellationToken);
                }

            });
        }

        /// <summary>
        /// Unlike Upload, no Load runs first, so the update uses the _name and ParentId the entry
        /// holds now, and cached metadata is not refreshed afterwards.
        /// </summary>
        public Task<ICloudFile> UploadExternal(Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                // invoke udpate semantics directly
                MediaFireAPI.UpdateFileExternal(ExtractId(_id), _name, ParentId, stream, cancellationToken, progress, _service).ContinueWithTCS(tcs, () =>
                  {                            
                      tcs.SetResult(this);                                           
                  });              
            });
        }

        public Task DownloadExternal(Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return MediaFireAPI.DownloadExternalFile(ExtractId(_id), stream, cancellationToken, progress, _service);
        }

        /// <summary>
        /// Sends length bytes produced by writeAction as an update to the existing file id and
        /// parent, then refreshes this entry from the returned info.
        /// </summary>
        private void WriteStreamTCS(TaskCompletionSource<ICloudFile> tcs, long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            MediaFireAPI.UpdateFile(ExtractId(_id), _name, ParentId, length, writeAction, _service, cancellationToken).ContinueWithTCS(tcs, (fileInfo) =>
            {
                OnLoad(fileInfo);
                tcs.SetResult(this);
            });
        }

        /// <summary>
        /// Picks the upload path: an empty stream becomes a one-byte padded update, no resume data
        /// starts a fresh resumable upload targeting this file's id, and any resume data continues
        /// an interrupted one.
        /// </summary>
        private void UploadTCS(TaskCompletionSource<ICloudFile> tcs, Stream stream, CancellationToken cancellationToken, Action<long> progress, object extraResumableData = null)
        {
            Task<FileInfo> updateTask;
            if (stream.Length == 0)
            {
                // MediaFire API says show file size at least 1 byte
                updateTask = MediaFireAPI.UpdateFile(ExtractId(_id), _name, ParentId, 1, MediaFireEntry.OneBytePadUploadAction, _service, cancellationToken);
            }
            else if (extraResumableData == null)
            {
                // Every non-empty stream takes a resumable path here, whatever its size, unlike
                // CreateFileUpload on a folder, which sends small files in one request.
                updateTask = MediaFireResumableUpload.UploadFileResumable(_name, ParentId, stream, cancellationToken, progress, _service, ExtractId(_id));
            }
            else
            {
                // extraResumableData must be a ResumableUploadContext; any other type makes this
                // cast throw InvalidCastException.
                updateTask = MediaFireResumableUpload.PerformUploadFileInterruptedResumable(_name, (ResumableUploadContext)extraResumableData, stream, cancellationToken, progress, _service);
            }
            // All three paths end the same way: the returned FileInfo refreshes this entry through
            // OnLoad before the task resolves to it.
            updateTask.ContinueWithTCS(tcs, (fileInfo) =>
            {
                // setup file and folder attributes from retrieved file info
                OnLoad(fileInfo);
                tcs.SetResult(this);
            });
        }
    }
}
