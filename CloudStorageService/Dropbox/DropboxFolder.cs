/*
 * Represents a Dropbox folder and implements listing, search, lookup by name, creation of
 * subfolders and files, and recursive recycle and restore on top of DropboxAPI calls. Each
 * operation returns a task backed by a TaskCompletionSource. Paged calls recurse with the server's
 * cursor and add to one shared list until the server reports no more pages. Listing and search
 * store their results in _children, which MoveToRecycleBin and Restore then walk. File-not-found
 * and not-modified errors become empty results instead of faults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Threading;
using CloudStorageService.OAuth2;
using CloudStorageService.Util;

namespace CloudStorageService.Dropbox
{
    class DropboxFolder : DropboxEntry, ICloudFolder, ICloudFolderCreateFileWrite,
        ICloudFolderFind, ICloudFolderCreateFileUploadExternal, ICloudFolderCreateFileUpload,
        ICloudFolderSearchFiles
    {
        /// <summary>
        /// Entries from the last completed List or SearchFiles call, search matches included. It
        /// stays null until one of them completes.
        /// </summary>
        private DropboxEntry[] _children;
        public DropboxFolder(string folderId, string folderName, DropboxFolder parentFolder, OAuth2Service oauth)
            : base( folderId, folderName, parentFolder, oauth) { }

        public DropboxFolder(File file, DropboxFolder parentFolder, OAuth2Service oauth)
            : base( file, parentFolder, oauth) { }

        public override EntryCapability Capability
        {
            get
            {
                // Any folder built without a parent gets the reduced root set, including folders
                // made by DropboxService.GetFolderById, which passes a null parent.
                if (_parentFolder != null)
                {
                    return base.Capability | EntryCapability.AddFolder;
                }
                else
                {
                    // Root folder cannot move , rename, delete and so on.
                    return EntryCapability.AddFolder | EntryCapability.SearchFiles;
                }
            }
        }

        /// <summary>
        /// Starts paging with a null cursor and an empty accumulator; the task completes only after
        /// the last page arrives.
        /// </summary>
        public Task<ICloudEntry[]> List(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task<ICloudEntry[]>.Factory.StartNewTCS((TaskCompletionSource<ICloudEntry[]> tcs) =>
            {
                List<ICloudEntry> allEntries = new List<ICloudEntry>();
                ListItemPages(tcs, null, allEntries, cancellationToken);
            });
        }

        /// <summary>
        /// Fetches one page and appends its entries; if hasMore is set, it calls itself with the
        /// returned cursor, sharing the same tcs and list. For example, pages of 100, 100 and 20
        /// entries mean three calls and a result of 220 entries.
        /// </summary>
        private void ListItemPages(TaskCompletionSource<ICloudEntry[]> tcs, string nextPageToken, List<ICloudEntry> allEntries, CancellationToken cancellationToken)
        {
            DropboxAPI.ListFolder(_id, nextPageToken, _oauth, cancellationToken).ContinueWithTCSTask(tcs, task =>
            {
                switch (task.Status)
                {
                    case TaskStatus.RanToCompletion:
                        ListFolder fileList = task.Result;
                        RetrieveEntries(allEntries, fileList);
                        if (fileList.hasMore)
                        {
                            ListItemPages(tcs, fileList.cursor, allEntries, cancellationToken);
                        }
                        else
                        {
                            // Copies into a DropboxEntry array for the cache. The cast holds
                            // because CreateDropBoxEntry's result fits a DropboxEntry array, as
                            // used in Find.
                            DropboxEntry[] children = new DropboxEntry[allEntries.Count];
                            for (int i = 0; i < children.Length; i++)
                            {
                                children[i] = (DropboxEntry)allEntries[i];
                            }

                            _children = children;
                            tcs.TrySetResult(allEntries.ToArray());
                        }

                        break;
                    case TaskStatus.Faulted:
                        // A missing folder or a not-modified reply gives an empty listing and an
                        // empty cache instead of a fault. Entries already gathered from earlier
                        // pages are dropped in that case.
                        if (task.Exception.InnerException is CloudFileNotFoundException ||
                            task.Exception.InnerException is CloudNotModifiedException)
                        { 
                            _children = new DropboxEntry[0];
                            tcs.TrySetResult(new ICloudEntry[0]);
                        }
                        else
                        {
                            // Any other failure passes on every inner exception, not just the
                            // first.
                            tcs.TrySetException(task.Exception.InnerExceptions);    
                        }
                        break;
                    case TaskStatus.Canceled:
                        tcs.TrySetCanceled();
                        break;
                }
            });
        }

        private void RetrieveEntries(List<ICloudEntry> allEntries, ListFolder fileList)
        {
            for (int i = 0; i < fileList.entries.Length; i++)
            {
                File file = fileList.entries[i];

                allEntries.Add(CreateDropBoxEntry(file, this, _oauth));
            }
        }

        /// <summary>
        /// With a virtualization callback, each page's matches go out through it as they arrive and
        /// the task result is an empty array. Without one, the task returns all matches at the end.
        /// </summary>
        public Task<ICloudEntry[]> SearchFiles(string searchName, SearchOptions searchOptions, Action<ICloudEntry[]> enumCloudEntryVirtualizationAction, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task<ICloudEntry[]>.Factory.StartNewTCS((TaskCompletionSource<ICloudEntry[]> tcs) =>
            {
                List<DropboxEntry> allEntries = new List<DropboxEntry>();
                SearchItemPage(tcs, searchName, null, allEntries, enumCloudEntryVirtualizationAction, cancellationToken);

            });
        }
        private void SearchItemPage(TaskCompletionSource<ICloudEntry[]> tcs, string searchName, string cursor, List<DropboxEntry> entries, Action<ICloudEntry[]> enumCloudEntryVirtualizationAction,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Searches under the folder's path when it is known, otherwise under its id. Matches
            // are built with a null parent folder.
            DropboxAPI.SearchFolder(_path ?? _id, searchName, cursor, _oauth, cancellationToken).ContinueWithTCS(tcs, folderList =>
            {
                List<DropboxEntry> currentSearchEntries = new List<DropboxEntry>();
                foreach (Match match in folderList.matches)
                {
                    currentSearchEntries.Add(CreateDropBoxEntry(match.matchData.metadata, null, _oauth));
                }

                entries.AddRange(currentSearchEntries);
                enumCloudEntryVirtualizationAction?.Invoke(currentSearchEntries.ToArray());
                if (folderList.has_more)
                {
                    SearchItemPage(tcs, searchName, folderList.cursor, entries, enumCloudEntryVirtualizationAction, cancellationToken);
                }
                else
                {
                    // The full set of matches replaces whatever _children held before, including
                    // an earlier listing.
                    _children = entries.ToArray();
                    if (enumCloudEntryVirtualizationAction!=null)
                    {
                        tcs.TrySetResult(new ICloudEntry[0]);
                    }
                    else
                    {
                        tcs.TrySetResult(_children);
                    }

                }
            });
        }

        protected override void OnLoad(File file)
        {
            base.OnLoad(file);
        }

        public Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken)
        {
            // Creates an empty file by uploading zero bytes with a no-op write action.
            return CreateFileWriteStream(name, 0, Utils.EmptyDownloadUploadAction, cancellationToken);
        }


        public Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken)
        {
            // Fails before any network call when the name is empty or ends in a space. For
            // example, "Reports " fails and "Reports" passes.
            if (name.Length == 0 || name[name.Length - 1] == ' ')
            {
                return Task<ICloudFolder>.Factory.FaultedTask(new CloudInvaildFileNameException());
            }
            return Task<ICloudFolder>.Factory.StartNewTCS((tcs) =>
            {
                // The root has an empty id, and IsRootFolder("") is true, so under the root with
                // an empty path the new path becomes "/Reports". A non-root folder with no known
                // path first fetches its own metadata by id to get pathDisplay.
                if (!string.IsNullOrEmpty(_path) || DropboxRootFolder.IsRootFolder(_id))
                {
                    DropboxAPI.CreateFolder(_path + "/" + name, _oauth, cancellationToken).ContinueWithTCS(tcs, (folder) =>
                   {
                       tcs.TrySetResult(new DropboxFolder(folder.file, this, _oauth));
                   });
                }
                else
                {
                    DropboxAPI.Metadata(_id, _oauth).ContinueWithTCS(tcs, (currentfolder) =>
                    {
                        DropboxAPI.CreateFolder(currentfolder.pathDisplay + "/" + name, _oauth, cancellationToken).ContinueWithTCS(tcs, (folder) =>
                        {
                            tcs.SetResult(new DropboxFolder(folder.file, this, _oauth));
                        });
                    });
                }
            });

        }

        public Task<ICloudFile> CreateFileWriteStream(string name, long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS((tcs) =>
            {
                // The target is the folder id, a slash and the name. The length and writeAction go
                // to DropboxAPI.Upload unchanged.
                DropboxAPI.Upload(_id + "/" + name, length, writeAction, _oauth, cancellationToken).ContinueWithTCS(tcs, (file) =>
                  {
                      tcs.SetResult(new DropboxFile(file, this, _oauth));
                  });
            });
        }

        public Task<ICloudEntry[]> Find(string name)
        {
            // Argument checks throw synchronously, before any task exists. Names containing '/'
            // are rejected, so the lookup stays one level deep and yields zero or one entry.
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            else if (name.Length == 0 || name.IndexOf('/') >= 0)
            {
                throw new ArgumentException("Invalid file name", "name");
            }
            return Task<ICloudEntry[]>.Factory.StartNewTCS((tcs) =>
            {
                // The continuation runs synchronously on the default scheduler with no
                // cancellation token, so every outcome of Metadata settles the tcs.
                DropboxAPI.Metadata(_id + "/" + name, _oauth).ContinueWith(task =>
                {
                    switch (task.Status)
                    {
                        case TaskStatus.RanToCompletion:
                            File file = task.Result;
                            // Metadata tagged "deleted" is reported as no match.
                            if (file.tag != "deleted")
                            {
                                tcs.TrySetResult(new DropboxEntry[] { DropboxEntry.CreateDropBoxEntry(file, this, _oauth) });
                            }
                            else
                            {
                                tcs.TrySetResult(new ICloudEntry[0]);
                            }
                            break;
                        case TaskStatus.Faulted:
                            if (task.Exception.InnerException is CloudFileNotFoundException || task.Exception.InnerException is CloudNotModifiedException)
                            {
                                tcs.TrySetResult(new ICloudEntry[0]);
                            }
                            else
                            {
                                tcs.TrySetException(task.Exception.InnerExceptions);
                            }
                            break;
                        case TaskStatus.Canceled:
                            tcs.TrySetCanceled();
                            break;
                    }
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            });
        }

        public Task<ICloudFile> CreateFileUploadExternal(string name, Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return Task<ICloudFile>.Factory.StartNewTCS((tcs) =>
            {
                // Hands the stream, token and progress callback to DropboxAPI.UploadExternal and
                // wraps the uploaded file as a DropboxFile under this folder.
                DropboxAPI.UploadExternal(_id + "/" + name, stream, cancellationToken, progress, _oauth).ContinueWithTCS(tcs, (file) =>
                 {
                     tcs.SetResult(new DropboxFile(file, this, _oauth));
                 });
            });
        }

        public Task<ICloudFile> CreateFileUpload(string name, Stream stream, CancellationToken cancellationToken, Action<long> progress, object extraResumableData = null)
        {
            return Task<ICloudFile>.Factory.StartNewTCS((tcs) =>
            {
                Task<File> uploadTask;

                // Streams of up to 4194304 bytes (4 MiB) use a single Upload; larger ones use
                // chunked upload. For example, a 5,000,000-byte stream takes the chunked path.
                // extraResumableData reaches it only when it is a ChunkedUploadInfo, and is null
                // otherwise.
                if (stream.Length <= 4194304L)
                {
                    uploadTask = DropboxAPI.Upload(_id + "/" + name, stream.Length, Utils.UploadAction(stream, cancellationToken, progress), _oauth, cancellationToken);
                }
                else
                {
                    uploadTask = DropboxChunkedUpload.ChunkedUpload(_id + "/" + name, stream, cancellationToken, progress, _oauth, extraResumableData as ChunkedUploadInfo);
                }

                uploadTask.ContinueWithTCS(tcs, (file) =>
                 {
                     tcs.TrySetResult(new DropboxFile(file, this, _oauth));
                 });
            });
        }

        public override Task MoveToRecycleBin(IntPtr owner, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS((tcs) =>
            {
                // With no cached children, it lists first and then calls itself again, which now
                // takes the loaded branch.
                if (_children == null)
                {
                    List(cancellationToken)
                    .ContinueWithTCS(tcs, () =>
                     {
                         MoveToRecycleBin(owner, cancellationToken).CompleteWithTCS(tcs);
                     });
                }
                else
                {
                    List<Task> tasks = new List<Task>();
                    // A completed task is added so the set passed to the wait-for-all is never
                    // empty, even for a folder with no subfolders.
                    tasks.Add(Task.Factory.CompletedTask());
                    foreach (DropboxEntry child in _children)
                    {
                        // Only child folders are recycled one by one, in parallel; files among the
                        // children are not recycled individually.
                        if (child is DropboxFolder)
                        {
                            tasks.Add(child.MoveToRecycleBin(owner, cancellationToken));
                        }
                    }

                    Task.Factory.ContinueWhenAllTCSTask(tasks.ToArray(), tcs, (tasks2) =>
                    {
                        foreach (Task task in tasks2)
                        {
                            // The first faulted child ends the operation, and this folder is then
                            // not deleted.
                            if (task.IsFaulted)
                            {
                                tcs.TrySetException(task.Exception.InnerExceptions);
                                return;
                            }
                        }
                        Delete(cancellationToken).ContinueWithTCS(tcs, () =>
                        {
                            // Marks the folder as not loaded after deletion, so its cached
                            // metadata is not treated as current.
                            _loaded = false;
                            tcs.SetResult();
                        });
                    });
                }
            });
        }

        public override Task<ICloudEntry> Restore()
        {
            return Task<ICloudEntry>.Factory.StartNewTCS((tcs) =>
            {
                // Recreates a folder of the same name under Parent, then restores each cached
                // child. It walks whatever _children holds and does not list first; the result is
                // the newly created folder.
                Parent.CreateFolder(Path.GetFileName(_path)).ContinueWithTCS(tcs, (folder) =>
                {
                    List<Task> tasks = new List<Task>();
                    tasks.Add(Task.Factory.CompletedTask());
                    foreach (DropboxEntry child in _children)
                    {
                        tasks.Add(child.Restore());
                    }

                    Task.Factory.ContinueWhenAllTCSTask(tasks.ToArray(), tcs, (tasks2) =>
                    {
                        foreach (Task task in tasks2)
                        {
                            if (task.IsFaulted)
                            {
                                tcs.TrySetException(task.Exception.InnerExceptions);
                                return;
                            }
                        }
                        _loaded = false;
                        tcs.SetResult(folder);
                    });
                });
            });
        }
    }
}
