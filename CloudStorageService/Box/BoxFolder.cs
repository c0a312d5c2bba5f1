/*
 * Exposes one Box folder as a cloud folder: each operation starts a BoxAPI call and completes a
 * task through StartNewTCS, wrapping the returned records in new BoxFolder or BoxFile objects.
 * Listing and searching fetch results page by page, recursing with the next offset (previous
 * offset plus limit) until totalCount is covered. The pages share one growing list and one
 * id-keyed dictionary, so an id already seen is skipped. Uploads choose a single request or a
 * chunked session by stream length. Delete and Restore clear `_loaded` after the server call
 * succeeds.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
namespace CloudStorageService.Box
{
    internal class BoxFolder : BoxEntry, ICloudFolder, ICloudFolderCreateFileUpload, ICloudFolderCreateFileWrite, ICloudFolderCreateFileUploadExternal, ICloudFolderSearchFiles
    {
        /// <summary>
        /// Makes no request: only the id, parent and the given name, which may be null, are stored.
        /// </summary>
        public BoxFolder(string id, string foldername, BoxFolder parentFolder, BoxService service)
            : base(id, parentFolder, service)
        {
            this._name = foldername;
        }

        /// <summary>
        /// Builds the folder from a record the API has already returned, so OnLoad fills it at
        /// construction.
        /// </summary>
        public BoxFolder(File folder, BoxFolder parentFolder, BoxService service)
            : base(folder.id, parentFolder, service)
        {
            OnLoad(folder);
        }

        public override EntryCapability Capability
        {
            get
            {
                // A folder with no parent gets only Delete and CreateSharedLink, not the base
                // capabilities. Folders made by GetFolderById or as the root also have a null
                // parent, so they take this branch too.
                if (_parentFolder != null)
                {
                    return EntryCapability.Delete | base.Capability;
                }
                else
                {
                    return EntryCapability.Delete | EntryCapability.CreateSharedLink;
                }
            }
        }

        public override Task Load()
        {
            return Task.Factory.StartNewTCS((tcs) =>
            {
                // If the fetch fails, CloudFileNotFoundHandler is passed as the error handler for
                // this call; on success OnLoad refreshes the fields before the task completes.
                BoxAPI.Folder(_id, _service).ContinueWithExceptionHandlerTCS(tcs, (folder) =>
                {
                    OnLoad(folder);
                    tcs.TrySetResult();
                }, CloudFileNotFoundHandler<VoidTaskResult>);
            });
        }

        public Task<ICloudEntry[]> List(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task<ICloudEntry[]>.Factory.StartNewTCS((tcs) =>
            {
                BoxAPI.FolderItems(_id, 0, _service, cancellationToken).ContinueWithTCS(tcs, (FileCollection) =>
                {
                    // The first page covers everything when totalCount is at most offset plus
                    // limit. For example, 40 items with limit 100 and offset 0 gives 40 <= 100, so
                    // the items map straight to an array with no duplicate check.
                    if (FileCollection.totalCount <= FileCollection.limit + FileCollection.offset)
                    {
                        ICloudEntry[] entries = new ICloudEntry[FileCollection.files.Length];
                        for (int i = 0; i < entries.Length; i++)
                        {
                            entries[i] = CreateBoxEntry(FileCollection.files[i], this, _service);
                        }
                        tcs.TrySetResult(entries);
                    }
                    else
                    {
                        // Both collections are sized to totalCount. The dictionary drops any id
                        // already added, and the list keeps first-seen order.
                        var entries = new System.Collections.Generic.List<ICloudEntry>(FileCollection.totalCount);
                        var entryMap = new System.Collections.Generic.Dictionary<string, ICloudEntry>(FileCollection.totalCount);
                        for (int i = 0; i < FileCollection.files.Length; i++)
                        {
                            var entry = CreateBoxEntry(FileCollection.files[i], this, _service);
                            if (!entryMap.ContainsKey(entry.Id))
                            {
                                entryMap.Add(entry.Id, entry);
                                entries.Add(entry);
                            }
                        }
                        // Paging continues at offset plus limit. For example, offset 0 with limit
                        // 100 resumes at 100.
                        ListItemPages(tcs, cancellationToken, FileCollection.limit + FileCollection.offset, entries, entryMap);
                    }
                });
            });
        }

        /// <summary>
        /// With a callback, each page's new entries go to it as they arrive, and the task ends with
        /// an empty array. Without one, the task returns every entry found.
        /// </summary>
        public Task<ICloudEntry[]> SearchFiles(string name, SearchOptions searchOptions, Action<ICloudEntry[]> enumCloudEntryVirtualizationAction, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task<ICloudEntry[]>.Factory.StartNewTCS((tcs) =>
            {
                var entries = new System.Collections.Generic.List<ICloudEntry>();
                var entryMap = new System.Collections.Generic.Dictionary<string, ICloudEntry>();
                SearchItemPages(tcs, enumCloudEntryVirtualizationAction, cancellationToken, 0, entries, entryMap, name, searchOptions);
            });
        }

        void SearchItemPages(TaskCompletionSource<ICloudEntry[]> tcs, Action<ICloudEntry[]> enumCloudEntryVirtualizationAction, CancellationToken cancellationToken, int offset, System.Collections.Generic.List<ICloudEntry> entries, System.Collections.Generic.Dictionary<string, ICloudEntry> entryMap, string name, SearchOptions searchOptions)
        {
            BoxAPI.SearchItems(_id, offset, name, searchOptions.IsSearchContent, _service, cancellationToken).ContinueWithTCS(tcs, (FileCollection) =>
            {
                var resultEntries = new System.Collections.Generic.List<ICloudEntry>();
                for (int i = 0; i < FileCollection.files.Length; i++)
                {
                    // Unlike List, search results are created with a null parent folder.
                    var entry = CreateBoxEntry(FileCollection.files[i], null, _service);
                    if (!entryMap.ContainsKey(entry.Id))
                    {
                        entryMap.Add(entry.Id, entry);
                        resultEntries.Add(entry);
                    }
                }
                entries.AddRange(resultEntries);
                // The callback receives only the entries first seen on this page, and it runs
                // before the check for another page.
                enumCloudEntryVirtualizationAction?.Invoke(resultEntries.ToArray());

                // For example, totalCount 250 with offset 200 and limit 100 gives 250 <= 300, so
                // this is the last page.
                if (FileCollection.totalCount <= FileCollection.offset + FileCollection.limit)
                {
                    if (enumCloudEntryVirtualizationAction == null)
                    {
                        tcs.TrySetResult(entries.ToArray());
                    }
                    else
                    {
                        // Entries were already delivered through the callback, so the result is
                        // empty even though `entries` still holds them.
                        tcs.TrySetResult(new ICloudEntry[0]);
                    }
                }
                else
                {
                    SearchItemPages(tcs, enumCloudEntryVirtualizationAction, cancellationToken, FileCollection.offset + FileCollection.limit, entries, entryMap, name, searchOptions);
                }
            });
        }

        /// <summary>
        /// Each call fetches one page, adds only unseen ids, then either completes the shared task
        /// or recurses for the next page.
        /// </summary>
        private void ListItemPages(TaskCompletionSource<ICloudEntry[]> tcs, CancellationToken cancellationToken, int offset, System.Collections.Generic.List<ICloudEntry> entries, System.Collections.Generic.Dictionary<string, ICloudEntry> entryMap)
        {
            BoxAPI.FolderItems(_id, offset, _service, cancellationToken).ContinueWithTCS(tcs, (FileCollection) =>
            {
                for (int i = 0; i < FileCollection.files.Length; i++)
                {
                    var entry = CreateBoxEntry(FileCollection.files[i], this, _service);
                    if (!entryMap.ContainsKey(entry.Id))
                    {
                        entryMap.Add(entry.Id, entry);
                        entries.Add(entry);
                    }
                }
                if (FileCollection.totalCount <= FileCollection.limit + FileCollection.offset)
                {
                    tcs.TrySetResult(entries.ToArray());
                }
                else
                {
                    ListItemPages(tcs, cancellationToken, FileCollection.limit + FileCollection.offset, entries, entryMap);
                }
            });
        }

        public Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken)
        {
            // Creates an empty file: a zero-length upload with a write action that does nothing.
            return CreateFileWriteStream(name, 0, Utils.EmptyDownloadUploadAction, cancellationToken);
        }

        public Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken)
        {
            return Task<ICloudFolder>.Factory.StartNewTCS((tcs =>
            {
                BoxAPI.CreateFolder(_id, name, _service, cancellationToken).ContinueWithTCS(tcs, (folder) =>
                {
                    tcs.SetResult(new BoxFolder(folder, this, _service));
                });
            }));
        }

        public override Task<ICloudEntry> Rename(string name)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS((tcs) =>
            {
                BoxAPI.RenameFolder(_id, name, _service).ContinueWithTCS(tcs, (folder) =>
                {
                    // The result is a new BoxFolder that keeps the current parent; this instance's
                    // fields are not changed here.
                    tcs.TrySetResult(new BoxFolder(folder, _parentFolder, _service));
                });
            });
        }

        public override Task<ICloudEntry> Move(ICloudFolder folder)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS((tcs) =>
            {
                BoxAPI.MoveFolder(_id, folder.Id, _service).ContinueWithTCS(tcs, movedFolder =>
                {
                    // If the target is not a BoxFolder, the `as` cast yields null and the moved
                    // folder has no parent.
                    tcs.TrySetResult(new BoxFolder(movedFolder, folder as BoxFolder, _service));
                });
            });
        }

        public override Task<ICloudEntry> Copy(ICloudFolder folder)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS((tcs) =>
            {
                BoxAPI.CopyFolder(_id, folder.Id, _service).ContinueWithTCS(tcs, copiedFolder =>
                {
                    // The copy is a separate object parented to the target folder, or to null when
                    // the target is not a BoxFolder.
                    tcs.TrySetResult(new BoxFolder(copiedFolder, folder as BoxFolder, _service));
                });
            });
        }

        public override Task Delete(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS((tcs) =>
            {
                BoxAPI.DeleteFolder(_id, _service, cancellationToken).ContinueWithTCS(tcs, () =>
                {
                    // Runs only after the server delete succeeds.
                    _loaded = false;
                    tcs.TrySetResult();
                });
            });
        }

        public override Task<ICloudEntry> Restore()
        {
            return Task<ICloudEntry>.Factory.StartNewTCS((tcs) =>
            {
                BoxAPI.RestoreFolder(_id, _service).ContinueWithTCS(tcs, () =>
                {
                    _loaded = false;
                    // Returns this same instance rather than a new object, with `_loaded` cleared.
                    tcs.TrySetResult(this);
                });
            });
        }

        public override Task<Uri> GetSharedLink()
        {
            return BoxAPI.GetFolderSharedLink(_id, _service);
        }

        // high level

        public Task<ICloudFile> CreateFileUpload(string name, Stream stream, CancellationToken cancellationToken, Action<long> progress, object extraResumableData = null)
        {
            return Task<ICloudFile>.Factory.StartNewTCS((tcs) =>
            {
                // Streams below the threshold are sent in one UploadFile call that uses
                // stream.Length. Larger streams go through a chunked session, and
                // extraResumableData becomes null there unless it is a ChunkedUploadSessionInfo.
                if (stream.Length < 52428800L /* 50MB */)
                {
                    BoxAPI.UploadFile(name, _id, stream.Length, Utils.UploadAction(stream, cancellationToken, progress), _service, cancellationToken).ContinueWithTCS(tcs, (file) =>
                    {
                        tcs.SetResult(new BoxFile(file, this, _service));
                    });
                }
                else
                {
                    BoxChunkedUpload.ChunkedUpload(name, _id, stream, progress, _service, cancellationToken, extraResumableData as ChunkedUploadSessionInfo).ContinueWithTCS(tcs, (file) =>
                    {
                        tcs.SetResult(new BoxFile(file, this, _service));
                    });
                }
            });
        }

        /// <summary>
        /// The declared length is sent with the upload, and writeAction writes the content into the
        /// request stream it is given.
        /// </summary>
        public Task<ICloudFile> CreateFileWriteStream(string name, long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS((tcs) =>
            {
                BoxAPI.UploadFile(name, _id, length, writeAction, _service, cancellationToken).ContinueWithTCS(tcs, (file) =>
                {
                    tcs.SetResult(new BoxFile(file, this, _service));
                });
            });
        }

        public Task<ICloudFile> CreateFileUploadExternal(string name, Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return Task<ICloudFile>.Factory.StartNewTCS((tcs) =>
            {
                // Passes the stream, progress callback and token through unchanged, and wraps the
                // resulting record as a BoxFile under this folder.
                BoxAPI.UploadFileExternal(name, _id, stream, cancellationToken, progress, _service).ContinueWithTCS(tcs, (file) =>
                {
                    tcs.SetResult(new BoxFile(file, this, _service));
                });
            });
        }
    }
}
