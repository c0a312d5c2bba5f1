/*
 * Represents a MediaFire folder, including the root "myfiles", and maps listing, search, creation,
 * rename, move and delete onto MediaFireAPI calls for the trimmed id. Listing runs two recursive
 * pagers in turn, folders and then files. Each asks for chunk 1, 2, 3 and so on and appends to one
 * shared list until a page comes back shorter than the chunk size. Children from listing and
 * creation are built already loaded with this folder as parent, while search results get no parent
 * and only a name. CreateFileUpload picks a padded, single-request or resumable upload by stream
 * length.
 */
using CloudStoragePicker.MediaFire;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace CloudStorageService.MediaFire
{
    // This class represents a MediaFire folder, it's a subclass of MediaFireEntry.
    class MediaFireFolder : MediaFireEntry, ICloudFolder, ICloudFolderCreateFileUpload, ICloudFolderCreateFileUploadExternal, ICloudFolderSearchFiles
    {
        /// <summary>
        /// The root needs no server lookup: the constructor marks it loaded, and Load returns at
        /// once for it.
        /// </summary>
        const string ROOT_FOLDER_ID = "myfiles";

        /// <summary>
        /// Only the exact id "myfiles" is treated as root; other folders keep the given name, which
        /// may be null until loaded.
        /// </summary>
        public MediaFireFolder(string folderId, MediaFireFolder parentFolder, MediaFireService service, string folderName = null) : base (folderId, parentFolder, service, folderName)
        {
            // if it's root folder, we must set its name
            if (folderId == ROOT_FOLDER_ID)
            {
                _name = ROOT_FOLDER_ID;
                _loaded = true;
            }
        }

        public MediaFireFolder(FolderInfo folderInfo, MediaFireFolder parentFolder, MediaFireService service) : base (folderInfo.folderKey, parentFolder, service)
        {
            OnLoad(folderInfo);
        }

        public override EntryCapability Capability {
            get
            {
                // A folder with no parent, such as the root or a search result not yet loaded,
                // reports only account info and external upload; any other folder adds external
                // upload to the base set.
                if (_parentFolder != null)
                {
                    return EntryCapability.UploadExternal | base.Capability;
                }
                else
                {
                    return EntryCapability.AccountInfo | EntryCapability.UploadExternal;
                }
            }
        }

        public override Task Load()
        {
            if (_id == ROOT_FOLDER_ID)
            {
                return Task.Factory.CompletedTask();
            }
            return Task.Factory.StartNewTCS(tcs =>
            {
                MediaFireAPI.GetFolderInfo(ExtractId(_id), _service).ContinueWithTCS(tcs, folderInfo =>
                {
                    OnLoad(folderInfo);
                    tcs.SetResult();
                });
            });
        }

        // must be invoked by folderinfo.Load() or folderinof.List()
        protected void OnLoad(FolderInfo folderInfo)
        {
            _name = folderInfo.folderName;
            // The creation date is parsed with the current culture and also serves as the modified
            // date.
            _createDate = Convert.ToDateTime(folderInfo.createdDateTimeString);
            _modifiedDate = _createDate;
            // A folder loaded without a parent gets a new parent folder object from
            // parentFolderKey, or the root when that key is empty.
            if (_parentFolder == null)
            {
                _parentFolder = new MediaFireFolder(string.IsNullOrEmpty(folderInfo.parentFolderKey)?ROOT_FOLDER_ID: folderInfo.parentFolderKey, null, _service);
            }

            _loaded = true;
        }

        /// <summary>
        /// The result lists every subfolder before any file, because ListFiles appends to the list
        /// that ListFolders returned.
        /// </summary>
        public Task<ICloudEntry[]> List(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task<ICloudEntry[]>.Factory.StartNewTCS(tcs =>
            {
                // chunk the requests to restrict the number of http connections                    
                ListFolders(cancellationToken).ContinueWithTCS(tcs, (entries) =>
                {
                    ListFiles(entries, cancellationToken).ContinueWithTCS(tcs, (listedEntries) =>
                    {
                        tcs.SetResult(listedEntries.ToArray());
                    });
                });
            });
        }

        public Task<ICloudEntry[]> SearchFiles(string searchName, SearchOptions searchOptions, Action<ICloudEntry[]> enumCloudEntryVirtualizationAction, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The length check runs before any task is created, so a short name throws
            // synchronously, and a null searchName throws NullReferenceException here.
            if (searchName.Length < 3)
            {
                throw new CloudSearchLengthLimitException(Resources.MEDIAFIRE_SHORT_DESC, 3);
            }
            return Task<ICloudEntry[]>.Factory.StartNewTCS(tcs =>
            {
                List<ICloudEntry> entries = new List<ICloudEntry>();
                ChunkedSearchFoldersTCS(tcs, cancellationToken, enumCloudEntryVirtualizationAction, searchName, entries);
            });
        }

        /// <summary>
        /// The new folder is built from the server's reply with this folder as its parent.
        /// </summary>
        public Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken)
        {
            return Task<ICloudFolder>.Factory.StartNewTCS(tcs =>
            {
                MediaFireAPI.CreateFolder(name, ExtractId(_id), _service, cancellationToken).ContinueWithTCS(tcs, (createdFolderInfo) =>
                {
                    tcs.SetResult(new MediaFireFolder(createdFolderInfo, this, _service));
                });
            });
        }

        /// <summary>
        /// The cached name is updated only after the server confirms the rename.
        /// </summary>
        public override Task<ICloudEntry> Rename(string name)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                MediaFireAPI.RenameFolder(ExtractId(_id), name, _service).ContinueWithTCS(tcs, () =>
                {
                    _name = name;
                    tcs.SetResult(this);
                });
            });
        }

        /// <summary>
        /// After deletion succeeds the entry is marked unloaded, and the task completes with no
        /// value.
        /// </summary>
        public override Task Delete(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS(tcs =>
            {              
                MediaFireAPI.DeleteFolder(ExtractId(_id), _service, cancellationToken).ContinueWithTCS(tcs, () =>
                {
                    _loaded = false;
                    tcs.SetResult();
                });
            });
        }

        /// <summary>
        /// The result is a new MediaFireFolder rebuilt from the cached name, date and id under the
        /// target folder; this instance keeps its old parent.
        /// </summary>
        public override Task<ICloudEntry> Move(ICloudFolder folder)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                string selfFolderId = ExtractId(_id);
                MediaFireAPI.MoveFolder(selfFolderId, ExtractId(folder.Id), _service).ContinueWithTCS(tcs, () =>
                {
                    FolderInfo folderInfo = new FolderInfo();
                    // The date round-trips through ToString and Convert.ToDateTime in the current
                    // culture, so fractions of a second are lost.
                    folderInfo.createdDateTimeString = _createDate.ToString();
                    folderInfo.folderName = _name;
                    folderInfo.folderKey = selfFolderId;
                    // A target that is not a MediaFireFolder casts to null, and OnLoad then
                    // derives a parent from parentFolderKey, which is not set here, falling back
                    // to the root when that key is empty.
                    tcs.TrySetResult(new MediaFireFolder(folderInfo, folder as MediaFireFolder, _service));
                });
            });
        }

        /// <summary>
        /// Folders cannot be shared; the failure comes back as a faulted task rather than being
        /// thrown.
        /// </summary>
        public override Task<Uri> GetSharedLink()
        {
            return Task<Uri>.Factory.FaultedTask(new CloudShareFolderNotSupportException());
        }

        /// <summary>
        /// Chooses by stream length: an empty stream uploads one padding byte, and up to 4194304
        /// bytes (4 × 1024 × 1024) go in one request. Larger streams use the resumable uploader,
        /// either fresh or continued from extraResumableData.
        /// </summary>
        public Task<ICloudFile> CreateFileUpload(string name, Stream stream, CancellationToken cancellationToken, Action<long> progress, object extraResumableData = null)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                Task<FileInfo> uploadTask;
                // large file support for newly created file
                if (stream.Length == 0)
                {                   
                    uploadTask = MediaFireAPI.UploadFile(name, ExtractId(_id), 1, OneBytePadUploadAction, _service, cancellationToken);
                }
                else if (stream.Length <= 4194304)
                {
                    // Example: a 4194304-byte stream is sent here in one request, while a
                    // 4194305-byte stream goes to the resumable path.
                    uploadTask = MediaFireAPI.UploadFile(name, ExtractId(_id), stream.Length, Utils.UploadAction(stream, cancellationToken, progress), _service, cancellationToken);
                }else if (extraResumableData == null)
                {
                    // large file support
                    uploadTask = MediaFireResumableUpload.UploadFileResumable(name, ExtractId(_id), stream, cancellationToken, progress, _service);
                }
                else
                {
                    // extraResumableData must be a ResumableUploadContext, or this cast throws
                    // InvalidCastException.
                    uploadTask = MediaFireResumableUpload.PerformUploadFileInterruptedResumable(name, (ResumableUploadContext)extraResumableData, stream, cancellationToken, progress, _service);
                }
                // Every path ends by wrapping the returned info in a loaded MediaFireFile whose
                // parent is this folder.
                uploadTask.ContinueWithTCS(tcs, fileInfo =>
                {
                    tcs.SetResult(new MediaFireFile(fileInfo, this, _service));
                });
            });
        }

        /// <summary>
        /// The caller sets the exact byte count and writeAction fills the request stream; no
        /// empty-stream padding is applied here.
        /// </summary>
        public Task<ICloudFile> CreateFileWriteStream(string name, long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                MediaFireAPI.UploadFile(name, ExtractId(_id), length, writeAction, _service, cancellationToken).ContinueWithTCS(tcs, (fileInfo) =>
                {
                    tcs.SetResult(new MediaFireFile(fileInfo, this, _service));
                });
            });
        }

        /// <summary>
        /// External uploads skip the size-based choice and hand the whole stream to the API.
        /// </summary>
        public Task<ICloudFile> CreateFileUploadExternal(string name, Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                MediaFireAPI.UploadFileExternal(name, ExtractId(_id), stream, cancellationToken, progress, _service).ContinueWithTCS(tcs, (fileInfo) =>
                {
                    tcs.TrySetResult(new MediaFireFile(fileInfo, this, _service));
                });
            });
        }

        // virtual method, since MediaFire doesn't support create empty file directly, we upload and empty file as place holder 
        public Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken)
        {
            // +: in MediaFire, an empty file has file size 1 byte.
            return CreateFileWriteStream(name, 1, MediaFireEntry.OneBytePadUploadAction , cancellationToken);
        }

        /// <summary>
        /// Paging starts at chunk 1 with an empty list that ChunkedListFoldersTCS fills across
        /// requests.
        /// </summary>
        private Task<List<ICloudEntry>> ListFolders(CancellationToken cancellationToken)
        {
            return Task<List<ICloudEntry>>.Factory.StartNewTCS(tcs =>
            {
                ChunkedListFoldersTCS(tcs, cancellationToken, new List<ICloudEntry>(), 1);
            });
        }      

        /// <summary>
        /// Each call fetches one page, appends it, and then either resolves tcs or recurses with
        /// the next chunk number, so pages are requested strictly one after another.
        /// </summary>
        private void ChunkedListFoldersTCS(TaskCompletionSource<List<ICloudEntry>> tcs, CancellationToken cancellationToken, List<ICloudEntry> entries, long chunk)
        {
            MediaFireAPI.ListFolders(ExtractId(_id),_service, chunk, cancellationToken).ContinueWithTCS(tcs, (folderContent) =>
            {
                // add remote response folders into the entries list
                GenerateFoldersEntries(entries, folderContent.folders);
                // A missing folders array counts as an empty page.
                int folderCount = folderContent.folders == null ? 0 : folderContent.folders.Length;
                // Example: with chunkSize 100, a page of 100 triggers chunk 2, and a page of 37
                // then ends the listing with 137 folders. If the last page is full, one extra
                // request returns 0 and ends it.
                if (folderContent.chunkSize > folderCount)
                {
                    // return from the TCS rather than invoke context.TrySetResult, thus avoid using lock
                    tcs.SetResult(entries);
                }
                else
                {
                    ChunkedListFoldersTCS(tcs, cancellationToken, entries, ++chunk);
                }
            });
        }

        /// <summary>
        /// Runs a single search request with no paging and turns each hit into an unloaded entry
        /// that has only a name and a null parent.
        /// </summary>
        private void ChunkedSearchFoldersTCS(TaskCompletionSource<ICloudEntry[]> tcs, CancellationToken cancellationToken, Action<ICloudEntry[]> enumCloudEntryVirtualizationAction, string searchName, List<ICloudEntry> entries)
        {
            MediaFireAPI.SearchFolders(ExtractId(_id), searchName, _service, cancellationToken).ContinueWithTCS(tcs, (folderContent) =>
            {
                // add remote response entries into the entries list
                foreach (var entry in folderContent.searchEntry)
                {
                    // Any type other than "file" is treated as a folder.
                    if (entry.type == "file")
                    {
                        entries.Add(new MediaFireFile(entry.quickKey, null, _service, entry.fileName));
                    }
                    else
                    {
                        entries.Add(new MediaFireFolder(entry.folderKey, null, _service, entry.folderName));
                    }
                }

                // With a callback, the callback receives all hits and the task result is an empty
                // array; without one, the hits become the task result.
                enumCloudEntryVirtualizationAction?.Invoke(entries.ToArray());

                if (enumCloudEntryVirtualizationAction == null)
                {
                    tcs.SetResult(entries.ToArray());
                }
                else
                {
                    tcs.TrySetResult(new ICloudEntry[0]);
                }
            });
        }

        /// <summary>
        /// Wraps each FolderInfo in a loaded child folder of this folder; a null array adds
        /// nothing.
        /// </summary>
        private void GenerateFoldersEntries(List<ICloudEntry> entries, FolderInfo[] folders)
        {
            int length = folders == null?0:folders.Length;
            for (int i = 0; i < length; ++i)
            {
                entries.Add(new MediaFireFolder(folders[i], this, _service));
            }
        }

        /// <summary>
        /// Keeps filling the list that ListFolders produced, starting again at chunk 1 for files.
        /// </summary>
        private Task<List<ICloudEntry>> ListFiles(List<ICloudEntry> entries, CancellationToken cancellationToken)
        {
            return Task<List<ICloudEntry>>.Factory.StartNewTCS(tcs =>
            {
                ChunkedListFilesTCS(tcs, cancellationToken, entries, 1);
            });
        }

        // receive the response from the middle layer, parse the response and then return its content to upper layer
        private void ChunkedListFilesTCS(TaskCompletionSource<List<ICloudEntry>> tcs, CancellationToken cancellationToken, List<ICloudEntry> entries, long chunk)
        {
            // Same paging rule as ChunkedListFoldersTCS: stop when a page holds fewer files than
            // chunkSize, otherwise fetch the next chunk.
            MediaFireAPI.ListFiles(ExtractId(_id), _service, chunk, cancellationToken).ContinueWithTCS(tcs, (fileContent) =>
            {
                // add remote response files into the entries list
                GenerateFileEntries(entries, fileContent.files);
                int fileCount = fileContent.files == null ? 0 : fileContent.files.Length;
                if (fileContent.chunkSize > fileCount)
                {
                    // return from the TCS rather than invoke context.TrySetResult, thus avoid using lock
                    tcs.SetResult(entries);
                }
                else
                {
                    ChunkedListFilesTCS(tcs, cancellationToken, entries, ++chunk);
                }
            });
        }

        /// <summary>
        /// Wraps each FileInfo in a loaded file whose parent is this folder; a null array adds
        /// nothing.
        /// </summary>
        private void GenerateFileEntries(List<ICloudEntry> entries, FileInfo[] files)
        {
            int length = files==null ?0 :files.Length;
            for (int i = 0; i < length; ++i)
            {
                entries.Add(new MediaFireFile(files[i], this, _service)); 
            }
        }
    }
}
