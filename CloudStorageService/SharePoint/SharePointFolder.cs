/*
 * Folder entry covering three levels: the root "SharePoint", whose children are document
 * libraries; the libraries themselves; and folders inside a library. Listing, finding and creating
 * branch on the level. The root works through list-level SharePointAPI calls (ListRoot,
 * CreateDocumentLibrary), while other folders use item calls keyed by Path and ListId. Listing and
 * searching inside a library page through the server with ListItemsPage, which calls itself once
 * per page and shares one accumulating list and one TaskCompletionSource across all pages. Results
 * are new entry objects, mostly with this folder as parent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using CloudStorageService.SharePoint.PluginHelper;

namespace CloudStorageService.SharePoint
{
    internal class SharePointFolder : SharePointEntry, ICloudFolder, ICloudFolderFind, ICloudFolderCreateFileWrite, ICloudFolderSearchFiles
    {
        public SharePointFolder(string path, string foldername, SharePointFolder parentFolder, SharePointService service) : base(path, parentFolder, service)
        {
            _name = foldername;
            // A path with no '/' can only be the root, which is named after its path and needs no
            // loading; other paths keep the given name and stay unloaded.
            if (path.LastIndexOf ('/') == -1) 
            {
                _name = path;
                _loaded = true;
            }
        }

        public SharePointFolder(FileItem file, string listId, SharePointFolder parentFolder, SharePointService service) : base(file, listId, parentFolder, service)
        {
        }

        public SharePointFolder(DateTime createDate, bool loaded, DateTime modifiedDate, string name, string owsId, SharePointFolder parentFolder, string path, SharePointService service) : base(createDate, loaded, modifiedDate, name, owsId, parentFolder, path, service)
        {
        }

        /// <summary>
        /// Builds a loaded library entry: path is "SharePoint/&lt;library&gt;", and the list id
        /// from listItem is appended after '|'.
        /// </summary>
        public SharePointFolder(string path, ListItem listItem, SharePointFolder parentFolder, SharePointService service) : base(path + "|" + listItem.id, parentFolder, service)
        {
            _name = listItem.title;
            // Same yyyyMMdd to yyyy-MM-dd insertion as the library load in SharePointEntry.
            _createdDate = Convert.ToDateTime (listItem.createdDate.Insert (4, "-").Insert (7, "-"));
            _modifiedDate = Convert.ToDateTime (listItem.modifiedDate.Insert (4, "-").Insert (7, "-"));
            _loaded = true;
        }

        public override EntryCapability Capability
        {
            get 
            {
                // No parent means the root, or a placeholder built without one: it can only take
                // children and give a shared link, and cannot be moved, renamed or deleted.
                if(_parentFolder == null)
                    return EntryCapability.AddChild | EntryCapability.SharedLink;
                
                return base.Capability | EntryCapability.AddChild | EntryCapability.Write;
            }
        }

        public override SearchCapability SearchCapability
        {
            get 
            {
                // Without a parent, search keeps the base Recursive capability; any folder with a
                // parent offers only file-name search.
                if (_parentFolder == null)
                    return base.SearchCapability;
                
                return SearchCapability.FileName;
            }
        }

        public System.Threading.Tasks.Task<ICloudEntry[]> List(System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            return System.Threading.Tasks.Task<ICloudEntry[]>.Factory.StartNewTCS<ICloudEntry[]>((tcs) =>
                {
                    // Only the exact root path lists libraries; every other folder lists its items
                    // page by page.
                    if (_path == DefaultRootName)
                    {
                        ListRoot (cancellationToken).ContinueWithTCS (tcs, (entries) => 
                            {
                                tcs.TrySetResult(entries);
                            });
                    }
                    else
                    {
                        ListFolders (cancellationToken).ContinueWithTCS (tcs, (entries) => 
                            {
                                tcs.TrySetResult(entries);
                            });
                    }
                });
        }

        public System.Threading.Tasks.Task<ICloudEntry[]> SearchFiles(string searchName, SearchOptions searchOptions, System.Action<ICloudEntry[]> enumCloudEntryVirtualizationAction, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            return System.Threading.Tasks.Task<ICloudEntry[]>.Factory.StartNewTCS<ICloudEntry[]> ((tcs) => 
                {
                    // Search runs over the same paging as List, with searchName passed on to the
                    // server.
                    SearchFolders(searchName, enumCloudEntryVirtualizationAction, cancellationToken).ContinueWithTCS (tcs, (entries) =>
                        {
                            tcs.TrySetResult(entries);
                        });
                });
        }

        public System.Threading.Tasks.Task<ICloudFile> CreateFile(string name, System.Threading.CancellationToken cancellationToken)
        {
            // An empty file is an upload of zero bytes using the shared empty write action.
            return CreateFileWriteStream (name, 0, Utils.EmptyDownloadUploadAction, cancellationToken);
        }

        public System.Threading.Tasks.Task<ICloudFolder> CreateFolder(string name, System.Threading.CancellationToken cancellationToken)
        {
            return System.Threading.Tasks.Task<ICloudFolder>.Factory.StartNewTCS((tcs) =>
            {
                // At the root a new folder becomes a new document library; that name goes to the
                // server without the IsLegalFileName check used below.
                if(ParentId == null)
                {
                    SharePointAPI.CreateDocumentLibrary(name, _service, cancellationToken).ContinueWithTCS (tcs, (newList) =>
                        {
                            ListItem newDocumentList = newList.newListBody.newListResponse.newListResult.newList;
                            // The created library becomes an entry the same way ListRoot builds
                            // them, with this root as its parent.
                            tcs.TrySetResult(CreateSharePointListEntry(newDocumentList, _service) as ICloudFolder);
                        });
                }
                else
                {
                    if (!SharePointAPI.IsLegalFileName (name))
                    {
                        tcs.TrySetException (new CloudInvaildFileNameException ());
                        return;
                    }
                    
                    SharePointAPI.CreateFolder (Path, ListId, name, _service, cancellationToken).ContinueWithTCS (tcs, (folder) =>
                        {
                            // The new folder keeps this folder's ListId and has this folder as its
                            // parent.
                            tcs.TrySetResult (new SharePointFolder (folder, ListId, this, _service));
                        });
                }
            });
        }

        public override Task<ICloudEntry> Rename(string name)
        {
            if (name.Length > SHAREPOINT_MAX_NAME_LENGTH)
                    return Task<ICloudEntry>.Factory.FaultedTask (new CloudNameTooLongException ());

            // A library's parent is the root, and libraries cannot be renamed here; the length
            // check still runs first.
            if (ParentId == DefaultRootName)
                return Task<ICloudEntry>.Factory.FaultedTask (new CloudRenameNotSupportException());

            if (!SharePointAPI.IsLegalFileName(name))
                return Task<ICloudEntry>.Factory.FaultedTask (new CloudInvaildFileNameException ());

            return Task<ICloudEntry>.Factory.StartNewTCS<ICloudEntry>((tcs) => 
                {
                    // "1" marks the item as a folder for the rename call; the result is a new
                    // entry with the old parent.
                    SharePointAPI.RenameItem (Path, ListId, _owsId, "1", name, _service).ContinueWithTCS (tcs, (folder) =>
                        {
                            tcs.TrySetResult (new SharePointFolder(folder, ListId, _parentFolder, _service));
                        });
                });
        }

        public Task<ICloudEntry[]> Find(string name)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            // These checks throw synchronously rather than faulting the task; a name containing
            // '/' would otherwise address a deeper path.
            if (name.Length == 0 || name.IndexOf('/') >= 0)
                throw new ArgumentException("Invalid file name", "name");

            return Task<ICloudEntry[]>.Factory.StartNewTCS((tcs) =>
                {
                    // At the root, Path equals "SharePoint" because the path has no '/'. Libraries
                    // are matched by exact, case-sensitive name, and the first match wins.
                    if (Path == DefaultRootName)
                    {
                        ListRoot().ContinueWithTCS(tcs, (entries) =>
                            {
                                foreach (var entry in entries)
                                {
                                    if (entry.Name == name)
                                    {
                                        tcs.TrySetResult(new ICloudEntry[] { entry });
                                        return;
                                    }
                                }

                                tcs.TrySetResult(new ICloudEntry[0]);
                            });
                    }
                    else
                    {
                        // Inside a library the child is looked up directly by its path; a null
                        // item array means no match and yields an empty array.
                        SharePointAPI.GetMetadata(Path + "/" + name, ListId, _service).ContinueWithTCS(tcs, (items) =>
                            {
                                var metadatas = items.itemBody.listItemsResponse.listItemsResult.listItems.data.fileItems;
                                if (metadatas == null)
                                {
                                    tcs.TrySetResult(new ICloudEntry[0]);
                                    return;
                                }

                                // CreateSharePointEntry gives the entry no parent, so OnLoad
                                // assigns a placeholder parent rather than this folder.
                                tcs.TrySetResult(new ICloudEntry[] { CreateSharePointEntry(metadatas[0], ListId, _service) });
                            });
                    }
                });
        }

        public Task<ICloudFile> CreateFileWriteStream(string name, long length, System.Func<long, System.IO.Stream, Task> writeAction, System.Threading.CancellationToken cancellationToken)
        {
            // The root holds only libraries, so files cannot be created there.
            if (ParentId == null)
                return Task<ICloudFile>.Factory.FaultedTask(new CloudCreateFileNotSupportException());

            if(!SharePointAPI.IsLegalFileName(name))
                return Task<ICloudFile>.Factory.FaultedTask(new CloudInvaildFileNameException());

            return Task<ICloudFile>.Factory.StartNewTCS((tcs) =>
                {
                    // Path carries no root prefix, so the new file's id below adds "SharePoint/"
                    // in front and the list id behind.
                    string filePath = Path + "/" + name;
                    SharePointAPI.UploadFile(filePath, length, writeAction, _service, cancellationToken).ContinueWithTCSTask(tcs, (task) =>
                        {
                            switch (task.Status)
                            {
                                case System.Threading.Tasks.TaskStatus.RanToCompletion:
                                    // The returned file is an unloaded placeholder with the given
                                    // name; its size and dates need a Load.
                                    tcs.TrySetResult(new SharePointFile(DefaultRootName + "/" + filePath + "|" + ListId, name, this, _service));
                                    break;
                                case System.Threading.Tasks.TaskStatus.Faulted:
                                    // A not-found error from the upload is reported as the file
                                    // type being blocked for this name; other errors pass through
                                    // with all their inner exceptions.
                                    if (task.Exception.InnerException is CloudFileNotFoundException)
                                        tcs.TrySetException (new CloudFileTypeBlockedException (name));
                                    else tcs.TrySetException(task.Exception.InnerExceptions);
                                    break;
                                case System.Threading.Tasks.TaskStatus.Canceled:
                                    tcs.TrySetCanceled ();
                                    break;
                            }
                        });
                });
        }

        private System.Threading.Tasks.Task<ICloudEntry[]> ListRoot(System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            return System.Threading.Tasks.Task<ICloudEntry[]>.Factory.StartNewTCS((tcs) =>
                {
                    SharePointAPI.ListRoot (_service, cancellationToken).ContinueWithTCS (tcs, (allLists) =>
                        {
                            ListItem[] listDatas = allLists.listsBody.listsResponse.listsResult.lists.listItems;
                            // A null list array is treated as empty, which gives an empty result.
                            int dataCount = listDatas == null ? 0 : listDatas.Length;

                            var entries = new List<ICloudEntry>();
                            
                            for (int i = 0; i < dataCount; ++i)
                            {
                                // Only lists with BaseType "1", serverTemplate "101" and a
                                // non-empty defaultViewUrl become library entries;
                                // CreateSharePointListEntry needs that URL.
                                if (listDatas [i].BaseType == "1" && listDatas [i].serverTemplate == "101" && listDatas[i].defaultViewUrl != "")
                                    entries.Add(CreateSharePointListEntry(listDatas[i], _service));
                            }
                            
                            tcs.TrySetResult(entries.ToArray());
                        });
                });
        }

        private System.Threading.Tasks.Task<ICloudEntry[]> ListFolders(System.Threading.CancellationToken cancellationToken)
        {
            return System.Threading.Tasks.Task<ICloudEntry[]>.Factory.StartNewTCS((tcs) =>
                {
                    List<ICloudEntry> entries = new List<ICloudEntry>();
                    // Paging starts from an empty position with no search name.
                    ListItemsPage (tcs, cancellationToken, string.Empty, null, entries);
                });
        }

        private System.Threading.Tasks.Task<ICloudEntry[]> SearchFolders(string searchName, System.Action<ICloudEntry[]> enumCloudEntryVirtualizationAction, System.Threading.CancellationToken cancellationToken)
        {
            return System.Threading.Tasks.Task<ICloudEntry[]>.Factory.StartNewTCS((tcs) =>
                {
                    List<ICloudEntry> entries = new List<ICloudEntry>();
                    ListItemsPage (tcs, cancellationToken, string.Empty, searchName, entries, enumCloudEntryVirtualizationAction);
                });
        }

        /// <summary>
        /// Fetches one page, then calls itself with the server's nextPagePosition until that is
        /// null. Every page completes the same tcs and appends to the same entries list, so items
        /// stay in server order. With a callback, each page is handed to it as it arrives and the
        /// final result is an empty array; without a callback, the result is every collected entry.
        /// </summary>
        private void ListItemsPage(System.Threading.Tasks.TaskCompletionSource<ICloudEntry[]> tcs, System.Threading.CancellationToken cancellationToken, string nextPagePosition, string searchName, List<ICloudEntry> entries, System.Action<ICloudEntry[]> enumCloudEntryVirtualizationAction = null)
        {
            SharePointAPI.ListFolder (Path, ListId, nextPagePosition, searchName, _service, cancellationToken).ContinueWithTCS (tcs, (items) =>
                {
                    var data = items.itemBody.listItemsResponse.listItemsResult.listItems.data;

                    var metadatas = data.fileItems;
                    // A page with no items still moves on to the next position.
                    int dataCount = metadatas == null ? 0 : metadatas.Length;
                    var spEntries = new List<ICloudEntry> ();

                    for (int i = 0; i < dataCount; ++i) 
                        spEntries.Add (CreateSharePointEntry (metadatas [i], ListId, _service));

                    entries.AddRange (spEntries);

                    enumCloudEntryVirtualizationAction?.Invoke (spEntries.ToArray());

                    nextPagePosition = data.nextPagePosition;
                    if (nextPagePosition != null) {
                        ListItemsPage (tcs, cancellationToken, nextPagePosition, searchName, entries, enumCloudEntryVirtualizationAction);
                    } else {
                        // With a callback the entries have already been delivered page by page, so
                        // the final result is empty, even though entries still collects them.
                        if (enumCloudEntryVirtualizationAction == null)
                            tcs.TrySetResult (entries.ToArray ());
                        else tcs.TrySetResult (new ICloudEntry[ 0 ] );
                    }
                });
        }

        private SharePointEntry CreateSharePointListEntry(ListItem listItem, SharePointService service)
        {
            // The list's default view URL, minus the web URL and any leading '/', is cut at its
            // first '/': webFullUrl + "/Docs/Forms/AllItems.aspx" gives "SharePoint/Docs".
            string suffixPath = listItem.defaultViewUrl.Substring(listItem.webFullUrl.Length).TrimStart('/');
            suffixPath = DefaultRootName + "/" + suffixPath.Substring(0, suffixPath.IndexOf('/'));
            // This folder becomes the parent, and the constructor appends "|" and the list id.
            return new SharePointFolder(suffixPath, listItem, this, service);
        }
    }
}
