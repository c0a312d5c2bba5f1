/*
 * Base for SharePoint files and folders, each identified by one path string of the form
 * "SharePoint/<library>/<sub>...|<listId>", where the root is just "SharePoint" with no list id.
 * Path, ListId, ParentId and FullPath re-parse that string on every call. The SharePointAPI calls
 * receive Path (the part after "SharePoint/") together with ListId and the item's _owsId. An entry
 * starts either unloaded from a path or loaded from a server FileItem through the virtual OnLoad,
 * and Load later fills an unloaded one by fetching library or item metadata. Move returns a new
 * entry object instead of updating this one.
 */
using System;
using System.IO;
using CloudStorageService.SharePoint.PluginHelper;

namespace CloudStorageService.SharePoint
{
    internal class SharePointEntry : ICloudEntry, ICloudEntryFullPath
    {
        protected const string DefaultRootName = "SharePoint";
        /// <summary>
        /// Upper bound on name length that the Rename overrides in the file and folder subclasses
        /// check before calling the server.
        /// </summary>
        protected const int SHAREPOINT_MAX_NAME_LENGTH = 128;

        // members
        protected readonly SharePointService _service;
        /// <summary>
        /// Server-side item id taken from FileItem.owsId and passed to move, delete and rename
        /// calls; it stays unset for entries built from a path only.
        /// </summary>
        protected string _owsId;
        protected string _name;
        protected string _path;
        /// <summary>
        /// False for path-only placeholders until Load or OnLoad succeeds; the root and library
        /// folders built from list data start out as true.
        /// </summary>
        protected bool _loaded;
        protected DateTime _createdDate;
        protected DateTime _modifiedDate;
        /// <summary>
        /// Null for the root; OnLoad fills it with a path-only placeholder when no parent was
        /// supplied.
        /// </summary>
        protected SharePointFolder _parentFolder;

        // functions
        public SharePointEntry CreateSharePointEntry(FileItem file, string listId, SharePointService service)
        {
            // The item type is compared after its first ';': "5;#1" yields "#1" and becomes a
            // folder, and anything else becomes a file. With no ';', IndexOf gives -1 and the
            // whole string is compared. The new entry gets no parent, so OnLoad builds a
            // placeholder parent from its path.
            if (file.itemType.Substring(file.itemType.IndexOf (';') + 1) == "#1")
                return new SharePointFolder (file, listId, null, service);
            else
                return new SharePointFile (file, listId, null, service);
        }

        /// <summary>
        /// Unloaded placeholder: only the path, parent and service are known until Load runs.
        /// </summary>
        public SharePointEntry(string path, SharePointFolder parentFolder, SharePointService service)
        {
            _path = path;
            _service = service;
            _parentFolder = parentFolder;
            _loaded = false;
        }

        /// <summary>
        /// OnLoad is virtual, so a subclass override, such as the file's size capture, runs here
        /// before the subclass constructor body.
        /// </summary>
        public SharePointEntry(FileItem file, string listId, SharePointFolder parentFolder, SharePointService service)
        {
            _service = service;
            _parentFolder = parentFolder;
            OnLoad (file, listId);
        }

        /// <summary>
        /// Copies every field exactly as given; Move uses it to build the relocated entry without
        /// another server call.
        /// </summary>
        public SharePointEntry(DateTime createDate, bool loaded, DateTime modifiedDate, string name, string owsId, SharePointFolder parentFolder, string path, SharePointService service)
        {
            _createdDate = createDate;
            _loaded = loaded;
            _modifiedDate = modifiedDate;
            _name = name;
            _owsId = owsId;
            _parentFolder = parentFolder;
            _path = path;
            _service = service;
        }

        public string[] FullPath
        {
            get 
            {
                // Drops the list id and any trailing '/', then splits on '/':
                // "SharePoint/Docs/a|x" gives SharePoint, Docs and a.
                return _path.Split ('|') [0].TrimEnd ('/').Split ('/');
            }
        }

        public string Id
        {
            get 
            {
                return _path;
            }
        }

        protected string Path
        {
            get 
            {
                // Strips the leading root segment and the list id: "SharePoint/Docs/a/b.txt|x"
                // gives "Docs/a/b.txt", while "SharePoint" alone has no '/' and comes back
                // unchanged.
                string[] pathSplit = _path.Split ('|');
                int pathIndex = pathSplit [0].IndexOf ('/');
                if (pathIndex == -1) 
                    return pathSplit [0];
                return pathSplit [0].Substring (pathIndex + 1);
            }
        }

        protected string ListId
        {
            get 
            {
                // Requires a '|' in _path; the root path "SharePoint" has none, so it has no list
                // id.
                return _path.Split ('|') [1];
            }
        }

        public bool Loaded
        {
            get 
            { 
                return _loaded;
            }
        }

        public string ParentId
        {
            get 
            {
                string[] pathSplit = _path.Split ('|');
                // A path with no '/' is the root and has no parent. A library such as
                // "SharePoint/Docs|x" has the parent "SharePoint" with no list id, while deeper
                // items keep the list id: "SharePoint/Docs/a|x" gives "SharePoint/Docs|x".
                int pathIndex = pathSplit [0].LastIndexOf ('/');
                if (pathSplit [0].Length == 0 || pathIndex == -1)
                    return null;

                string parentPath = pathSplit[0].Substring (0, pathIndex);
                if (parentPath == DefaultRootName)
                    return parentPath;

                return parentPath + "|" + pathSplit[1];
            }
        }

        public string Name
        {
            get 
            {
                return _name;
            }
        }

        public ICloudFolder Parent
        {
            get 
            {
                return _parentFolder;
            }
        }

        public DateTime CreateDate
        {
            get 
            {
                return _createdDate;
            }
        }

        public DateTime ModifiedDate
        {
            get 
            {
                return _modifiedDate;
            }
        }

        public virtual EntryCapability Capability
        {
            get 
            {
                return EntryCapability.Move | 
                    EntryCapability.Delete |
                    EntryCapability.MoveToRecycleBin |
                    EntryCapability.SharedLink |
                    EntryCapability.Rename;
            }
        }

        public virtual SearchCapability SearchCapability
        {
            get 
            {
                return SearchCapability.Recursive;
            }
        }

        public System.Threading.Tasks.Task Load()
        {
            // The root has nothing to fetch, so the task completes at once and _loaded is left as
            // it is.
            if (ParentId == null)
                return System.Threading.Tasks.Task.Factory.CompletedTask ();

            return System.Threading.Tasks.Task.Factory.StartNewTCS<VoidTaskResult>((tcs) =>
                {
                    // A path with exactly two segments before '|' is a document library itself, so
                    // its metadata comes from the list rather than from a list item.
                    if (IsDocumentListFolder())
                        LoadDocumentList(tcs);
                    else
                        LoadEntry(tcs);
                });
        }

        protected virtual void OnLoad(FileItem file, string listId)
        {
            _owsId = file.owsId;
            // FileItem fields carry a prefix ending in '#'; only the text after the first '#' is
            // kept.
            _name = file.fileName.Substring(file.fileName.IndexOf('#') + 1);
            // The server path after '#' loses as many leading characters as _service._webFullUrl
            // has, then any leading '/', and then gets the root prefix and the list id: webFullUrl
            // + "/Docs/a.txt" with list x becomes "SharePoint/Docs/a.txt|x".
            _path = DefaultRootName + "/" + file.filePath.Substring(file.filePath.IndexOf('#') + 1).Substring(_service._webFullUrl.Length).TrimStart('/') + "|" + listId;
            // Convert.ToDateTime parses with the current culture and throws FormatException on
            // text it cannot read.
            _createdDate = Convert.ToDateTime(file.createdDate.Substring(file.createdDate.IndexOf('#')+1));
            _modifiedDate = Convert.ToDateTime(file.lastModifiedDate.Substring(file.lastModifiedDate.IndexOf('#') + 1));

            if (_parentFolder == null)
            {
                // Only an unloaded placeholder is built here; for an item directly in a library
                // the parent is the root, which the folder constructor marks as loaded.
                var parentPath = ParentId;
                if (parentPath != null)
                    _parentFolder = new SharePointFolder(parentPath, (string)null, null, _service);
            }

            _loaded = true;
        }

        public virtual System.Threading.Tasks.Task<ICloudEntry> Rename(string name)
        {
            // A plain entry cannot be renamed; SharePointFile and SharePointFolder override this.
            throw new NotSupportedException();
        }

        public System.Threading.Tasks.Task<ICloudEntry> Move(ICloudFolder folder)
        {
            // These checks run before any task starts, so a wrong folder type or a library (whose
            // parent is the root) throws synchronously instead of faulting the task.
            if (!(folder is SharePointFolder)) 
                throw new ArgumentException();

            if(ParentId == DefaultRootName)
                throw new CloudMoveNotSupportException ();

            return System.Threading.Tasks.Task<ICloudEntry>.Factory.StartNewTCS((tcs) =>
                {
                    // The destination combines the target's Path with this entry's name, while the
                    // new id below reuses this entry's ListId rather than the target folder's.
                    string dstFilePath = ((SharePointFolder)folder).Path + "/" + Name;
                    SharePointAPI.Move (Path, dstFilePath, ListId, _owsId, _service).ContinueWithTCS (tcs, () => 
                        {
                            SharePointEntry entry;
                            // This object is left unchanged; a new file, keeping its size, or a
                            // new folder is returned with the target as its parent.
                            if (this is SharePointFile)
                                entry = new SharePointFile (_createdDate, _loaded, _modifiedDate, _name, _owsId, folder as SharePointFolder, "SharePoint/" + dstFilePath + "|" + ListId, _service, (this as SharePointFile).FileSize);
                            else entry = new SharePointFolder(_createdDate, _loaded, _modifiedDate, _name, _owsId, folder as SharePointFolder, "SharePoint/" + dstFilePath + "|" + ListId, _service);

                            tcs.TrySetResult(entry);
                        });
                });
        }

        public virtual System.Threading.Tasks.Task<ICloudEntry> Copy(ICloudFolder folder)
        {
            throw new System.NotSupportedException();
        }

        public System.Threading.Tasks.Task Delete(System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // A library itself is removed as a whole list; any other entry is deleted as an item
            // by its path and id.
            if(ParentId == DefaultRootName)
                return SharePointAPI.DeleteList (ListId, _service, cancellationToken);
            return SharePointAPI.DeleteItem (Path, ListId, _owsId, _service, cancellationToken);
        }

        public System.Threading.Tasks.Task MoveToRecycleBin(IntPtr owner, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // Goes through Delete, so the same list-versus-item choice applies.
            return Delete (cancellationToken);
        }

        public System.Threading.Tasks.Task<ICloudEntry> Restore()
        {
            throw new System.NotSupportedException();
        }

        public System.Threading.Tasks.Task<System.Uri> GetSharedLink()
        {
            return SharePointAPI.GetShareLink (Path, _service);
        }

        private bool IsDocumentListFolder()
        {
            string[] pathSplit = _path.Split ('|');
            // True only for "SharePoint/<library>|<listId>": exactly one '|' and two '/'-separated
            // segments before it.
            if (pathSplit.Length == 2 && pathSplit[0].Split ('/').Length == 2)
                return true;
            return false;
        }

        private void LoadDocumentList(System.Threading.Tasks.TaskCompletionSource<VoidTaskResult> tcs)
        {
            SharePointAPI.GetDocumentListMetadata (ListId, _service).ContinueWithTCS (tcs, (listInfo) =>
                {
                    // A missing list item fails the load with CloudFileNotFoundException, built
                    // from the name currently held, which can still be null for a placeholder.
                    ListItem listMetadata = listInfo.listBody.listResponse.listResult.listItem;
                    if(listMetadata == null)
                    {
                        tcs.TrySetException (new CloudFileNotFoundException (Name));
                        return;
                    }

                    _name = listMetadata.title;
                    // The date is read as starting with yyyyMMdd: inserting '-' at 4 and then at 7
                    // (which counts the first dash) gives yyyy-MM-dd before parsing.
                    _createdDate = Convert.ToDateTime (listMetadata.createdDate.Insert (4, "-").Insert (7, "-"));
                    _modifiedDate = Convert.ToDateTime (listMetadata.modifiedDate.Insert (4, "-").Insert (7, "-"));
                    // A library's parent is always the root folder.
                    _parentFolder = new SharePointFolder(DefaultRootName, (string)null, null, _service);
                    _loaded = true;
                    tcs.TrySetResult ();
                });
        }

        private void LoadEntry(System.Threading.Tasks.TaskCompletionSource<VoidTaskResult> tcs)
        {
            SharePointAPI.GetMetadata (Path, ListId, _service).ContinueWithTCS (tcs, (item) =>
                {
                    // A null item array means the path was not found; otherwise only the first
                    // returned item is used.
                    FileItem[] metadatas = item.itemBody.listItemsResponse.listItemsResult.listItems.data.fileItems;
                    if (metadatas == null)
                    {
                        tcs.TrySetException (new CloudFileNotFoundException (Name));
                        return;
                    }

                    OnLoad(metadatas [0], ListId);
                    tcs.TrySetResult ();
                });
        }
    }
}
