/*
 * Represents a Dropbox file or folder and carries out its operations through DropboxAPI with the
 * shared OAuth2Service. An entry built from a File is loaded at once. One built from an id and a
 * name stays unloaded until Load fetches its metadata. OnLoad, which subclasses extend, fills in
 * the name, display path, revision and dates. Rename, move and copy all go through Relocate, which
 * loads first because the target path is built from _path or _name. Each of them returns a new
 * entry rather than changing this one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService.OAuth2;

namespace CloudStorageService.Dropbox
{
    // A Dropbox file or folder. _id ("id:...", "" for the root) is what the API takes as its path.
    class DropboxEntry : ICloudEntry, ICloudEntryFullPath, ICloudFileLocalCache
    {
        protected readonly string _id;
        protected readonly OAuth2Service _oauth;
        protected DropboxFolder _parentFolder;
        protected string _name;
        protected string _path;
        protected string _rev;
        protected DateTime _createDate, _modifiedDate;
        protected bool _loaded;

        public DropboxEntry(string id, string name, DropboxFolder parentFolder, OAuth2Service oauth)
        {
            _id = id;
            _name = name;
            _parentFolder = parentFolder;
            _oauth = oauth;
        }

        public DropboxEntry(File file, DropboxFolder parentFolder, OAuth2Service oauth)
            : this(file.id, file.name, parentFolder, oauth)
        {
            OnLoad(file);
        }

        /// <summary>
        /// Only the tag "folder" gives a DropboxFolder; every other tag, including null, gives a
        /// DropboxFile.
        /// </summary>
        public static DropboxEntry CreateDropBoxEntry(File file, DropboxFolder parent, OAuth2Service oauth)
        {
            if (file.tag == "folder")
            {
                return new DropboxFolder(file, parent, oauth);
            }
            return new DropboxFile(file, parent, oauth);
        }

        public virtual string Id
        {
            get { return _id; }
        }

        public bool Loaded
        {
            get { return _loaded; }
        }

        public string Name
        {
            get { return _name; }
        }

        public ICloudFolder Parent
        {
            get { return _parentFolder; }
        }

        public DateTime CreateDate
        {
            get { return _createDate; }
        }

        public DateTime ModifiedDate
        {
            get { return _modifiedDate; }
        }

        // The display path split at '/': element 0 is the root.
        public string[] FullPath
        {
            // A display path of "/docs/a.txt" gives "", "docs" and "a.txt", so element 0 is the
            // empty string.
            get { return _path.Split('/'); }
        }

        public virtual EntryCapability Capability
        {
            get
            {
                return EntryCapability.Download | EntryCapability.Upload | EntryCapability.Rename | EntryCapability.Move | EntryCapability.Copy |
                    EntryCapability.Delete | EntryCapability.MoveToRecycleBin | EntryCapability.Restore | EntryCapability.SharedLink;
            }
        }

        public virtual SearchCapability SearchCapability
        {
            get { return SearchCapability.Name; }
        }

        public virtual Task Load()
        {
            return Task.Factory.StartNewTCS((tcs) =>
            {
                DropboxAPI.Metadata(_id, _oauth).ContinueWithTCS(tcs, (file) =>
                {
                    OnLoad(file);
                    tcs.SetResult();
                });
            });
        }

        protected virtual void OnLoad(File file)
        {
            _name = file.name;
            _path = file.pathDisplay;
            _rev = file.rev;
            // CreateDate is taken from serverModified and ModifiedDate from clientModified; a
            // missing value leaves DateTime's default.
            _createDate = file.serverModified == null ? default(DateTime) : Convert.ToDateTime(file.serverModified);
            _modifiedDate = file.clientModified == null ? default(DateTime) : Convert.ToDateTime(file.clientModified);
            _loaded = true;
        }

        public virtual Task<ICloudEntry> Rename(string name)
        {
            // The new path keeps the directory part of _path and replaces only the last segment:
            // "/docs/a.txt" renamed to "b.txt" becomes "/docs/b.txt".
            return Relocate(() => DropboxAPI.Move(_id, _path.Substring(0, _path.LastIndexOf('/') + 1) + name, _oauth), _parentFolder);
        }

        public virtual Task<ICloudEntry> Move(ICloudFolder folder)
        {
            // The target is the folder's id, then "/", then the current name, for example
            // "id:abc/a.txt". For the root, whose id is empty, the target is "/a.txt".
            return Relocate(() => DropboxAPI.Move(_id, ((DropboxEntry)folder)._id + "/" + _name, _oauth), (DropboxFolder)folder);
        }

        public virtual Task<ICloudEntry> Copy(ICloudFolder folder)
        {
            return Relocate(() => DropboxAPI.Copy(_id, ((DropboxEntry)folder)._id + "/" + _name, _oauth), (DropboxFolder)folder);
        }

        // Runs a move or copy once the name and path are known; the entry it gives lies in parent.
        Task<ICloudEntry> Relocate(Func<Task<MetaData>> relocation, DropboxFolder parent)
        {
            // relocation is passed as a delegate so that _path and _name are read only after the
            // entry is loaded. The result is a new entry built from the returned metadata and
            // placed under parent, while this instance keeps its old fields.
            return Task<ICloudEntry>.Factory.StartNewTCS((tcs) =>
            {
                (_loaded ? Task.Factory.CompletedTask() : Load()).ContinueWithTCS(tcs, () =>
                {
                    relocation().ContinueWithTCS(tcs, (metadata) =>
                    {
                        tcs.SetResult(CreateDropBoxEntry(metadata.file, parent, _oauth));
                    });
                });
            });
        }

        public virtual Task Delete(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS((tcs) =>
            {
                // The task completes once the delete succeeds, and the returned metadata is
                // dropped.
                DropboxAPI.Delete(_id, _oauth, cancellationToken).ContinueWithTCS(tcs, (metadata) => tcs.SetResult());
            });
        }

        public virtual Task MoveToRecycleBin(IntPtr owner, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Makes the same DropboxAPI.Delete call as Delete.
            return Delete(cancellationToken);
        }

        public virtual Task<ICloudEntry> Restore()
        {
            return Task<ICloudEntry>.Factory.StartNewTCS((tcs) =>
            {
                // Relies on _path and _rev as set by OnLoad, so the entry must already be loaded.
                // The restored revision comes back as a new entry under the same parent.
                DropboxAPI.Restore(_path, _rev, _oauth).ContinueWithTCS(tcs, (file) =>
                {
                    tcs.SetResult(CreateDropBoxEntry(file, _parentFolder, _oauth));
                });
            });
        }

        // Creates the shared link, or gives the one the entry already has.
        public virtual Task<Uri> GetSharedLink()
        {
            return Task<Uri>.Factory.StartNewTCS((tcs) =>
            {
                DropboxAPI.Shares(_id, _oauth).ContinueWithTCSTask(tcs, (task) =>
                {
                    // A SharedLinkAlreadyExistsException from the create call means a link already
                    // exists, so that link is fetched instead. Any other outcome, success or
                    // error, is passed on unchanged.
                    if (task.IsFaulted && task.Exception.InnerException is SharedLinkAlreadyExistsException)
                    {
                        DropboxAPI.GetSharedLink(_id, _oauth).CompleteWithTCS(tcs);
                    }
                    else
                    {
                        task.TransferToTCS(tcs);
                    }
                });
            });
        }

        public Task<string> GetLocalCachePath(CancellationToken cancellationToken)
        {
            return DropboxLocalCache.GetCacheFilePath(_oauth, this);
        }
    }

    class SharedLinkAlreadyExistsException : CloudException
    {
    }
}
