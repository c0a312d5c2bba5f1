/*
 * Represents one CloudMe folder whose id is a colon-joined chain of ancestor ids, so a parent's id
 * can be recovered by cutting at the last colon. Every public operation creates a completion
 * source with StartNewTCS, calls an asynchronous CloudMeAPI method, and continues into that same
 * source with ContinueWithTCS or CompleteWithTCS. Listing first gathers subfolders and then pages
 * through files 1000 at a time with a recursive helper; search reuses that helper with a name
 * filter and can stream each page to a callback. The folder type, set during construction, decides
 * whether rename and delete are allowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using CloudStorageService;

namespace CloudStorageService.CloudMe
{
    internal class CloudMeFolder : CloudMeEntry, ICloudFolder, ICloudFolderCreateFileWrite, ICloudFolderCreateFileUploadExternal, ICloudFolderSearchFiles
    {
        /// <summary>
        /// Becomes root in the chained constructor when the id has no colon or there is no parent;
        /// SetFolderType or the private constructor can overwrite it afterwards. Rename and Delete
        /// refuse every value except normal.
        /// </summary>
        private FolderType _folderType;

        /// <summary>
        /// Sets the name directly without OnLoad and leaves the type unset; Load uses this overload
        /// with a null name to build a placeholder parent from an id prefix.
        /// </summary>
        public CloudMeFolder(string id, string foldername, CloudMeService service) : base(id, null, service)
        {
            _name = foldername;
        }

        public CloudMeFolder(string id, string name, CloudMeFolder parentFolder, CloudMeService service) : base(id, parentFolder, service)
        {
            OnLoad(name);
            // Example: id "abc" (no colon) becomes root; "abc:def" with a parent keeps whatever
            // type a later constructor step assigns.
            if(id.LastIndexOf(':') == -1 || parentFolder == null)
                _folderType = FolderType.root;
        }

        /// <summary>
        /// Used by Move so a moved desktop or documents folder keeps its type instead of being
        /// reclassified.
        /// </summary>
        private CloudMeFolder(string id, string name, FolderType type, CloudMeFolder parentFolder, CloudMeService service)
            : this(id, name, parentFolder, service)
        {
            _folderType = type;
        }

        /// <summary>
        /// Builds the chained id, e.g. parent id "r:a" and folder.id "b" give "r:a:b".
        /// SetFolderType runs after the chained constructor, so it replaces the root type even when
        /// parentFolder is null.
        /// </summary>
        public CloudMeFolder(Folder folder, CloudMeFolder parentFolder, CloudMeService service)
            : this(parentFolder == null ? folder.id : parentFolder.Id + ":" + folder.id, folder.name, parentFolder, service)
        {
            SetFolderType(folder.system);
        }

        /// <summary>
        /// A folder with a parent adds Delete to the base capabilities; a parentless folder reports
        /// only RootVolume and Compacity.
        /// </summary>
        public override EntryCapability Capability
        {
            get
            {
                if(_parentFolder != null)
                {
                    return base.Capability | EntryCapability.Delete;
                }
                return EntryCapability.RootVolume | EntryCapability.Compacity;
            }
        }

        public override SearchCapability SearchCapability
        {
            get
            {
                return SearchCapability.Name;
            }
        }

        /// <summary>
        /// Result holds subfolders first, then files appended page by page; the system folder
        /// marked "trashcan" is left out.
        /// </summary>
        public Task<ICloudEntry[]> List(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task<ICloudEntry[]>.Factory.StartNewTCS(tcs =>
            {
                string id = ExtractId(_id);
                CloudMeAPI.ListFolders(id, _service, cancellationToken).ContinueWithTCS(tcs, folderItems =>
                {
                    Folder[] folders = folderItems.folders;
                    // A missing folders array counts as zero folders, so listing still proceeds to
                    // files.
                    int folderCount = folders?.Length ?? 0;
                    List<ICloudEntry> entries = new();
                    for(int iFolder = 0; iFolder < folderCount; iFolder++)
                    {
                        if(folders[iFolder].system != "trashcan")
                            entries.Add(new CloudMeFolder(folders[iFolder], this, _service));
                    }
                    ListFilePages(tcs, cancellationToken, id, 0, null, entries);
                });
            });
        }

        public Task<ICloudEntry[]> SearchFiles(string searchName, SearchOptions searchOptions, Action<ICloudEntry[]> enumCloudEntryVirtualizationAction, CancellationToken cancellationToken = default)
        {
            return Task<ICloudEntry[]>.Factory.StartNewTCS(tcs =>
            {
                string id = ExtractId(_id);
                List<ICloudEntry> entries = new();
                ListFilePages(tcs, cancellationToken, id, 0, searchName, entries, enumCloudEntryVirtualizationAction);
            });
        }

        /// <summary>
        /// Requests 1000 files from offset, appends them to entries, and recurses with the offset
        /// advanced by the page size until the total is reached. Example: totalResults 2500 gives
        /// requests at 0, 1000 and 2000; the third returns 500 and 2000+500 ≤ 2500 ends it. With a
        /// callback, each page is passed to it and the final result is an empty array.
        /// </summary>
        private void ListFilePages(TaskCompletionSource<ICloudEntry[]> tcs, CancellationToken cancellationToken, string id, int offset, string searchName, List<ICloudEntry> entries, Action<ICloudEntry[]> enumCloudEntryVirtualizationAction = null)
        {
            CloudMeAPI.ListFiles(id, searchName, offset, 1000, _service, cancellationToken).ContinueWithTCS(tcs, fileItems =>
            {
                Feed feed = fileItems.fileBody.queryFolderResponse.feed;
                File[] files = feed.files;
                int fileCount = files?.Length ?? 0;
                List<ICloudEntry> newEntries = new();
                for(int iFile = 0; iFile < fileCount; iFile++)
                {
                    newEntries.Add(new CloudMeFile(files[iFile], this, _service));
                }
                entries.AddRange(newEntries);
                enumCloudEntryVirtualizationAction?.Invoke(newEntries.ToArray());
                if(feed.totalResults <= (offset + fileCount))
                {
                    if(enumCloudEntryVirtualizationAction != null) tcs.TrySetResult(new ICloudEntry[0]);
                    else tcs.TrySetResult(entries.ToArray());
                }
                else
                {
                    ListFilePages(tcs, cancellationToken, id, offset + fileCount, searchName, entries, enumCloudEntryVirtualizationAction);
                }
            });
        }

        /// <summary>
        /// A folder with no ParentId is treated as the top folder named "Cloud Drive" and completes
        /// at once. Otherwise it lists the parent's subfolders and matches this folder's extracted
        /// id. A null list or no match faults with CloudFileNotFoundException. The fresh
        /// CancellationToken makes this lookup non-cancellable.
        /// </summary>
        public override Task Load()
        {
            if(ParentId == null)
            {
                OnLoad("Cloud Drive");
                return Task.Factory.CompletedTask();
            }
            return Task.Factory.StartNewTCS(tcs =>
            {
                CloudMeAPI.ListFolders(ParentId, _service, new CancellationToken()).ContinueWithTCS(tcs, folderItems =>
                {
                    Folder[] folders = folderItems.folders;
                    if(folders == null)
                    {
                        tcs.TrySetException(new CloudFileNotFoundException(_name));
                        return;
                    }
                    string id = ExtractId(_id);
                    int i = 0;
                    for(; i < folders.Length; ++i)
                    {
                        if(folders[i].id == id)
                            break;
                    }
                    if(i < folders.Length)
                    {
                        OnLoad(folders[i].name);
                        string parentId = null;
                        // Example: _id "r:a:b" gives parentId "r:a", which becomes a placeholder
                        // parent only if none is set yet.
                        int index = _id.LastIndexOf(':');
                        if(index != -1)
                        {
                            parentId = _id.Substring(0, index);
                        }
                        if(_parentFolder == null && parentId != null)
                        {
                            _parentFolder = new CloudMeFolder(parentId, null, _service);
                        }
                        tcs.TrySetResult();
                        return;
                    }
                    tcs.TrySetException(new CloudFileNotFoundException(_name));
                });
            });
        }

        /// <summary>
        /// Returns a new CloudMeFolder with the same id and the new name; this instance keeps its
        /// old name.
        /// </summary>
        public override Task<ICloudEntry> Rename(string name)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS<ICloudEntry>(tcs =>
            {
                if(_folderType != FolderType.normal)
                {
                    tcs.TrySetException(new CloudRenameNotSupportException());
                    return;
                }
                CloudMeAPI.RenameFolder(ExtractId(_id), ParentId, name, _service).ContinueWithTCS(tcs, () =>
                {
                    tcs.TrySetResult(new CloudMeFolder(_id, name, _parentFolder, _service));
                });
            });
        }

        /// <summary>
        /// On success the instance is marked not loaded; system folders such as desktop, documents
        /// or root fault with CloudDeleteNotSupportException.
        /// </summary>
        public override Task Delete(CancellationToken cancellationToken = default)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                if(_folderType != FolderType.normal)
                {
                    tcs.TrySetException(new CloudDeleteNotSupportException());
                    return;
                }
                CloudMeAPI.DeleteFolder(ExtractId(_id), ParentId, _service, cancellationToken).ContinueWithTCS(tcs, () =>
                {
                    _loaded = false;
                    tcs.TrySetResult();
                });
            });
        }

        /// <summary>
        /// ShareFolder needs the name, so a folder whose name was never set is loaded first.
        /// </summary>
        public override Task<Uri> GetSharedLink()
        {
            return Task<Uri>.Factory.StartNewTCS(tcs =>
            {
                if(_name == null)
                {
                    Load().ContinueWithTCS(tcs, () =>
                    {
                        CloudMeAPI.ShareFolder(ExtractId(_id), _name, _service).CompleteWithTCS(tcs);
                    });
                }
                else
                {
                    CloudMeAPI.ShareFolder(ExtractId(_id), _name, _service).CompleteWithTCS(tcs);
                }
            });
        }

        /// <summary>
        /// Creates an empty file as a zero-length upload with a no-op write action.
        /// </summary>
        public Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken)
        {
            return CreateFileWriteStream(name, 0, Utils.EmptyDownloadUploadAction, cancellationToken);
        }

        /// <summary>
        /// The new folder's id is this folder's full chained id plus ":" and the server's new id,
        /// which keeps the ancestor chain intact.
        /// </summary>
        public Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken)
        {
            return Task<ICloudFolder>.Factory.StartNewTCS(tcs =>
            {
                CloudMeAPI.CreateFolder(name, ExtractId(_id), _service, cancellationToken).ContinueWithTCS(tcs, newFolder =>
                {
                    tcs.TrySetResult(new CloudMeFolder(_id + ":" + newFolder.body.newFolderResponse.id, name, this, _service));
                });
            });
        }

        /// <summary>
        /// The moved folder's new id is the destination's chained id plus this folder's extracted
        /// id. If the destination is not a CloudMeFolder, the cast gives a null parent, but the
        /// passed type still overrides the root default.
        /// </summary>
        public override Task<ICloudEntry> Move(ICloudFolder folder)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                string id = ExtractId(_id);
                CloudMeAPI.MoveFolder(id, _name, ParentId, ExtractId(folder.Id), _service).ContinueWithTCS(tcs, () =>
                {
                    tcs.TrySetResult(new CloudMeFolder(folder.Id + ":" + id, Name, _folderType, folder as CloudMeFolder, _service));
                });
            });
        }

        /// <summary>
        /// Throws synchronously instead of returning a faulted task.
        /// </summary>
        public override Task<ICloudEntry> Copy(ICloudFolder destFolder)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Completes with this same instance after marking it not loaded.
        /// </summary>
        public override Task<ICloudEntry> Restore()
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                CloudMeAPI.RestoreFolder(ExtractId(_id), _name, ParentId, _service).ContinueWithTCS(tcs, () =>
                {
                    _loaded = false;
                    tcs.TrySetResult(this);
                });
            });
        }
        
        public Task<ICloudFile> CreateFileWriteStream(string name, long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                CloudMeAPI.UploadFile(name, ExtractId(_id), length, writeAction, _service, cancellationToken).ContinueWithTCS(tcs, file =>
                {
                   tcs.TrySetResult(new CloudMeFile(file, this, _service));
                });
            });
        }

        /// <summary>
        /// Maps the server's system field; any other value, null included, becomes normal.
        /// </summary>
        private void SetFolderType(string folderType)
        {
            if(folderType == "desktop")
                _folderType = FolderType.desktop;
            else if(folderType == "documents")
                _folderType = FolderType.documents;
            else
                _folderType = FolderType.normal;
        }
        
        /// <summary>
        /// Streams an existing Stream to the server, reporting byte progress through the callback,
        /// and wraps the returned file in a CloudMeFile under this folder.
        /// </summary>
        public Task<ICloudFile> CreateFileUploadExternal(string name, Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                CloudMeAPI.UploadFileExternal(name, ExtractId(_id), stream, cancellationToken, progress, _service).ContinueWithTCS(tcs, file =>
                {
                    tcs.TrySetResult(new CloudMeFile(file, this, _service));
                });
            });
        }
    }
}
