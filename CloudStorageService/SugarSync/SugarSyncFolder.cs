/*
 * Represents a SugarSync folder, which may be the account root (id "0"), a top-level collection,
 * or a folder nested inside one. A folder type, worked out from the id and the service's top
 * collection URLs, decides what is allowed. The root lists the sync-folder collection and refuses
 * creation, special collections refuse rename, and only folders typed as sync folders may be moved
 * or deleted. Listing requests pages one after another from continuations and collects folders and
 * files into one shared list until the server reports no more. Creating an item takes two
 * requests: one creates it, the other reads back its details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using CloudStorageService;

namespace CloudStorageService.SugarSync
{
    class SugarSyncFolder : SugarSyncEntry, ICloudFolder
    {
        /// <summary>
        /// Keeps the enum's default unless a constructor or OnLoad sets it, so nested folders keep
        /// the default value.
        /// </summary>
        private SugarSyncFolderType _folderType;

        public SugarSyncFolder(string id, string foldername, SugarSyncFolder parentFolder, SugarSyncService service) : base(id, parentFolder, service)
        {
            _name = foldername;
            // Id "0" is the root: it gets a fixed name and the root type and counts as loaded, so
            // Load never requests details for it.
            if (id == "0") { _name = "SugarSync"; _folderType = SugarSyncFolderType.Root; _loaded = true; }
        }

        public SugarSyncFolder(FolderRough folder, SugarSyncFolder parentFolder, SugarSyncService service) : base(folder, parentFolder, service)
        {
            // The type is worked out only for folders with no parent or listed directly under the
            // root, that is, top-level folders.
            if (parentFolder == null || parentFolder._folderType == SugarSyncFolderType.Root) { _folderType = GetRootFolderType(_id); }
        }

        /// <summary>
        /// Uses the same id conversion as files: dsid with each slash replaced by a colon.
        /// </summary>
        public SugarSyncFolder(FolderDetails folder, SugarSyncFolder parentFolder, SugarSyncService service) : base(folder.dsid.Replace("/", ":"), parentFolder, service)
        {
            OnLoad(folder);
        }

        public override EntryCapability Capability
        {
            get 
            {
                // A folder with no parent, such as a root built from id "0", reports no
                // capabilities at all; any other folder adds Create to the shared set.
                return (_parentFolder == null) ? EntryCapability.None : EntryCapability.Create | base.Capability;
            }
        }

        public override Task Load()
        {
            // The root has no details request, so loading it completes at once.
            if (_folderType == SugarSyncFolderType.Root)
            {
                return Task.Factory.CompletedTask();
            }

            return Task.Factory.StartNewTCS(tcs =>
            {
                SugarSyncAPI.GetFolderDetails(_id, _service, CancellationToken.None).ContinueWithExceptionHandlerTCS(tcs, folderDetails =>
                {
                    OnLoad(folderDetails);
                    tcs.TrySetResult();
                }, CloudFileNotFoundHandler);
            });
        }

        private void OnLoad(FolderDetails folderDetails)
        {
            base.OnLoad(folderDetails);
            // Folders take no modification time from the details response; the modified date
            // copies the creation date.
            _modifiedDate = _createDate;
            // A details response with no parent URL marks a top-level folder, whose type is then
            // worked out from its id.
            if (folderDetails.parentUrl == null) { _folderType = GetRootFolderType(_id); }
        }

        public Task<ICloudEntry[]> List(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task<ICloudEntry[]>.Factory.StartNewTCS(tcs =>
            {
                // Root and non-root folders are listed from different server endpoints, but both
                // produce one array covering every page.
                if (_folderType == SugarSyncFolderType.Root)
                {
                    ListRootFolders(cancellationToken).ContinueWithTCS(tcs, entries => tcs.TrySetResult(entries));
                }
                else
                {
                    ListItems(cancellationToken).ContinueWithTCS(tcs, entries => tcs.TrySetResult(entries));
                }
            });
        }

        private Task<ICloudEntry[]> ListRootFolders(CancellationToken cancellationToken)
        {
            return Task<ICloudEntry[]>.Factory.StartNewTCS(tcs =>
            {
                List<ICloudEntry> entries = new List<ICloudEntry>();
                // Paging starts at position 0. One list is shared by every page callback and
                // becomes the result array only at the end.
                ListRootFolderPages(tcs, cancellationToken, 0, entries);
            });
        }

        private void ListRootFolderPages(TaskCompletionSource<ICloudEntry[]> tcs, CancellationToken cancellationToken, int nextPagePosition, List<ICloudEntry> entries)
        {
            SugarSyncAPI.ListRoot(_service._topCollectionsURL.syncfoldersUrl, nextPagePosition, _service, cancellationToken).ContinueWithTCS(tcs, rootPages =>
            {
                CreateRootEntry(rootPages.folders, entries);

                PagesInfo pageInfo = rootPages.pageInfo;
                // hasMore is compared with the exact string "true". The next request starts just
                // after the last returned position, so endPos 99 gives 100. Each page's
                // continuation issues the next request, so pages arrive one at a time and in
                // order.
                if (pageInfo.hasMore == "true")
                {
                    ListRootFolderPages(tcs, cancellationToken, pageInfo.endPos + 1, entries);
                }
                else
                {
                    tcs.TrySetResult(entries.ToArray());
                }
            });
        }

        /// <summary>
        /// Each root item becomes a SugarSyncFolder with this root as its parent, so its type is
        /// resolved from its id.
        /// </summary>
        private void CreateRootEntry(Folders folders, List<ICloudEntry> entries)
        {
            for (int i = 0; i < folders.Count; i++)
            {
                entries.Add(new SugarSyncFolder(folders[i], this, _service));
            }
        }

        private Task<ICloudEntry[]> ListItems(CancellationToken cancellationToken)
        {
            return Task<ICloudEntry[]>.Factory.StartNewTCS(tcs => 
            {
                List<ICloudEntry> entries = new List<ICloudEntry>();
                ListItemPages(tcs, cancellationToken, 0, entries);
            });
        }

        /// <summary>
        /// Uses the same paging scheme as the root listing, but lists the items of this folder's
        /// id.
        /// </summary>
        private void ListItemPages(TaskCompletionSource<ICloudEntry[]> tcs, CancellationToken cancellationToken, int nextPagePosition, List<ICloudEntry> entries)
        {
            SugarSyncAPI.List(_id, nextPagePosition, _service, cancellationToken).ContinueWithTCS(tcs, itemsPages =>
                {
                    CreateListEntry(itemsPages, entries);

                    PagesInfo pageInfo = itemsPages.pageInfo;
                    if(pageInfo.hasMore == "true")
                    {
                        ListItemPages(tcs, cancellationToken, pageInfo.endPos + 1, entries);
                    }
                    else
                    {
                        tcs.TrySetResult(entries.ToArray());
                    }
                });
        }

        /// <summary>
        /// Folders are added before files, each group in the order the page returned them. With 2
        /// folders and 3 files, cEntries is 5, iFolder reaches 2 after the first loop, and the
        /// second loop adds the files while iFolder runs from 2 to 4.
        /// </summary>
        private void CreateListEntry(ItemPages itemsPages, List<ICloudEntry> entries)
        {
            int iFolder = 0;

            List<FolderRough> folders = itemsPages.folders;
            List<FileRough> files = itemsPages.files;

            int cFolders = folders.Count;
            int cEntries = cFolders + files.Count;

            for (; iFolder < cFolders; iFolder++)
            {
                entries.Add(new SugarSyncFolder(folders[iFolder], this, _service));
            }

            for (int iFile = 0; iFile < files.Count && iFolder < cEntries; iFile++, iFolder++)
            {
                entries.Add(new SugarSyncFile(files[iFile], this, _service));
            }
        }

        /// <summary>
        /// Matches by suffix: the id is checked against the end of each top collection URL in turn,
        /// and the first match wins. An id matching none of them is typed as a sync folder.
        /// </summary>
        private SugarSyncFolderType GetRootFolderType(string id)
        {
            if (_service._topCollectionsURL.magicBriefcaseUrl.EndsWith(id))
            {
                return SugarSyncFolderType.MagicBriefcase;
            }
            else if (_service._topCollectionsURL.mobilePhotosUrl.EndsWith(id))
            {
                return SugarSyncFolderType.MobilePhotos;
            }
            else if (_service._topCollectionsURL.webArchiveUrl.EndsWith(id))
            {
                return SugarSyncFolderType.WebArchive;
            }
            else
            {
                return SugarSyncFolderType.SyncFolders;
            }
        }

        public Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                // Creating a file directly in the root fails through a faulted task, not a thrown
                // exception.
                if (_folderType == SugarSyncFolderType.Root)
                {
                    tcs.TrySetException(new CloudCreateFileNotSupportException());
                }
                else
                {
                    // The create call returns only the new file's URL, so a second request reads
                    // its details to build a loaded SugarSyncFile. The MIME type is looked up from
                    // the file name.
                    SugarSyncAPI.CreateFile(_id, name, CloudMimeTypeMapping.GetMimeType(name), _service, cancellationToken).ContinueWithTCS(tcs, newFileUrl => 
                    {
                        SugarSyncAPI.GetFileDetails(SugarSyncAPI.ExtractId(newFileUrl), _service, cancellationToken).ContinueWithTCS(tcs, newFile =>
                        {
                            tcs.TrySetResult(new SugarSyncFile(newFile, this, _service));
                        });
                    });
                }
            });
        }

        public Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken)
        {
            return Task<ICloudFolder>.Factory.StartNewTCS(tcs =>
            {
                if (_folderType == SugarSyncFolderType.Root)
                {
                    tcs.TrySetException(new CloudCreateFolderNotSupportException());
                }
                else
                {
                    SugarSyncAPI.CreateFolder(_id, name, _service, cancellationToken).ContinueWithTCS(tcs, newFolderUrl =>
                    {
                        SugarSyncAPI.GetFolderDetails(SugarSyncAPI.ExtractId(newFolderUrl), _service, cancellationToken).ContinueWithTCS(tcs, newFolder =>
                        {
                            tcs.TrySetResult(new SugarSyncFolder(newFolder, this, _service));
                        });
                    });
                }
            });
        }

        public override Task<ICloudEntry> Rename(string name)
        {
            // Thrown synchronously, before any task starts, as in the file rename.
            if (name.Length > 255)
            {
                throw new CloudNameTooLongException();
            }
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                // The type is tested with a bitwise AND against the root and the three special
                // collection types; any overlap refuses the rename.
                if ((_folderType & (SugarSyncFolderType.Root | SugarSyncFolderType.MagicBriefcase | SugarSyncFolderType.MobilePhotos | SugarSyncFolderType.WebArchive)) != 0)
                {
                    tcs.TrySetException(new CloudRenameNotSupportException());
                }
                else
                {
                    SugarSyncAPI.RenameFolder(_id, name, _service).ContinueWithTCS(tcs, () => 
                    {
                        // Only the name is updated locally; the dates are left as they were.
                        _name = name;
                        tcs.TrySetResult(this);
                    });
                }
            });
        }

        public override Task<ICloudEntry> Move(ICloudFolder folder)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                // Only folders typed as sync folders may be moved.
                if (_folderType != SugarSyncFolderType.SyncFolders)
                {
                    tcs.TrySetException(new CloudMoveNotSupportException());
                }
                else
                {
                    SugarSyncAPI.MoveFolder(_id, folder.Id, _service).ContinueWithTCS(tcs, () => 
                    {
                        // As with files, the parent becomes null when the target is not a
                        // SugarSyncFolder.
                        _parentFolder = folder as SugarSyncFolder;
                        tcs.TrySetResult(this);
                    });
                }
            });
        }

        public override Task<ICloudEntry> Copy(ICloudFolder destFolder)
        {
            throw new NotSupportedException();
        }

        public override Task Delete(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                // Deletion has the same type restriction as Move.
                if (_folderType != SugarSyncFolderType.SyncFolders)
                {
                    tcs.TrySetException(new CloudDeleteNotSupportException());
                }
                else
                {
                    SugarSyncAPI.DeleteFolder(_id, _service, cancellationToken).ContinueWithTCS(tcs, () =>
                    {
                        _loaded = false;
                        tcs.TrySetResult();
                    });
                }
            });
        }

        public override Task<ICloudEntry> Restore()
        {
            // Restore moves the folder back into its current Parent, so it goes through Move's
            // type check.
            return Move(Parent);
        }

        public override Task<Uri> GetSharedLink()
        {
            // Sharing a folder fails every time, returned as an already faulted task rather than
            // thrown.
            return Task<Uri>.Factory.FaultedTask(new CloudShareFolderNotSupportException());
        }
    }
}
