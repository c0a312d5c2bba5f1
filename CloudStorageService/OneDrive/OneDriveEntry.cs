/*
 * Represents a OneDrive item, whether in the user's own drive or shared with the user as a remote
 * item, and runs its operations through OneDriveAPI. OnLoad is the one place that reads an Item.
 * It takes the remote item's id and data when there is one, fills in the dates, and infers a
 * parent folder when none was given. Rename and Move reload this same instance from the returned
 * item, while Copy builds a new entry. When these calls fail, handlers add the entry's name to
 * not-found errors or attach the upload URL to resumable errors.
 */
namespace CloudStorageService.OneDrive
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    using CloudStorageService.OAuth2;

    // A file or folder of the signed-in user's drive, or one shared with the user (a remote item).
    internal class OneDriveEntry : ICloudEntry, ICloudFileLocalCache, ISharedWithMeEntry
    {
        protected readonly OAuth2Service _oauth;
        protected string _id;
        protected string _name;
        protected DateTime _createdDate;
        protected DateTime _modifiedDate;
        protected bool _loaded;
        protected bool _isSharedWithMe;
        protected OneDriveFolder _parentFolder;

        public static ICloudEntry CreateOneDriveEntry(Item item, OneDriveFolder parentFolder, OAuth2Service oauth)
        {
            // An item counts as a folder when it or its remote item has a folder facet; anything
            // else becomes a OneDriveFile.
            if (item.folder != null || (item.remoteItem != null && item.remoteItem.folder != null))
            {
                return new OneDriveFolder(item, parentFolder, oauth);
            }

            return new OneDriveFile(item, parentFolder, oauth);
        }

        protected OneDriveEntry(Item item, OneDriveFolder parentFolder, OAuth2Service oauth)
        {
            _parentFolder = parentFolder;
            _oauth = oauth;
            // OnLoad is virtual, so with an item this runs the subclass override before the
            // subclass constructor body. An override must therefore rely only on fields set by
            // field initializers or by OnLoad itself.
            if (item != null)
            {
                OnLoad(item);
            }
        }

        protected OneDriveEntry(string id, OneDriveFolder parentFolder, OAuth2Service oauth)
        {
            _id = id;
            _parentFolder = parentFolder;
            _oauth = oauth;
        }

        protected string ParentId
        {
            get { return _parentFolder != null ? _parentFolder._id : null; }
        }

        public string Id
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
            get { return _createdDate; }
        }

        public DateTime ModifiedDate
        {
            get { return _modifiedDate; }
        }

        public virtual EntryCapability Capability
        {
            get
            {
                return EntryCapability.WritableFile | EntryCapability.Rename | EntryCapability.Move | EntryCapability.Copy |
                       EntryCapability.Delete | EntryCapability.MoveToRecycleBin | EntryCapability.SharedLink;
            }
        }

        public virtual SearchCapability SearchCapability
        {
            get { return SearchCapability.FileName | SearchCapability.Recursive; }
        }

        public Task Load()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                // This folder is not fetched: it is marked loaded at once, with no request.
                if (_id.EndsWith(Utils.ROOTID_SHARED2MEFOLDER))
                {
                    // the Shared2Me folder is not a real item: its parent is the folder whose id it extends.
                    if (_parentFolder == null)
                    {
                        _parentFolder = new OneDriveFolder(_id.Substring(0, _id.Length - Utils.ROOTID_SHARED2MEFOLDER.Length), null, null, _oauth);
                    }

                    _loaded = true;
                    tcs.TrySetResult();
                    return;
                }

                // A not-found error is rewrapped by CloudFileNotFoundHandler so that it carries
                // the entry's name.
                OneDriveAPI.Get(_id, _oauth).ContinueWithExceptionHandlerTCS(tcs, item =>
                {
                    OnLoad(item);
                    tcs.TrySetResult();
                }, CloudFileNotFoundHandler<VoidTaskResult>);
            });
        }

        protected virtual void OnLoad(Item item)
        {
            // When an item has a remote item with an id, that id is kept, so later calls made with
            // _id go to the remote item.
            _id = item.remoteItem != null && item.remoteItem.id != null ? item.remoteItem.id : item.id;
            _name = item.name;
            // Once an entry is shared, it stays shared: a later item without remoteItem does not
            // clear the flag.
            _isSharedWithMe = _isSharedWithMe || item.remoteItem != null;

            // Dates come from fileSystemInfo, taken from the item or else from its remote item.
            // Without it, they fall back to the item's own created and modified times.
            FileSystemInfo info = item.fileSystemInfo ?? (item.remoteItem != null ? item.remoteItem.fileSystemInfo : null);
            _createdDate = ToDateTime(info != null ? info.createdDateTime : item.createdDateTime);
            _modifiedDate = ToDateTime(info != null ? info.lastModifiedDateTime : item.lastModifiedDateTime);

            // A parent is inferred only when none is known and the item is not the root. It comes
            // from parentReference, or, for a shared item, from the Shared2Me folder under the
            // service's root, found by casting _oauth to OneDriveService.
            if (_parentFolder == null && item.root == null)
            {
                if (item.parentReference != null && item.parentReference.id != null)
                {
                    _parentFolder = new OneDriveFolder(item.parentReference.id, null, null, _oauth);
                }
                else if (_isSharedWithMe)
                {
                    _parentFolder = new OneDriveFolder(((OneDriveService)_oauth).RootId + Utils.ROOTID_SHARED2MEFOLDER, null, null, _oauth);
                }
            }

            _loaded = true;
        }

        protected static DateTime ToDateTime(string value)
        {
            // A null value gives DateTime's default instead of throwing.
            return value == null ? default(DateTime) : Convert.ToDateTime(value);
        }

        public Task<ICloudEntry> Rename(string name)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                OneDriveAPI.Rename(name, _id, _oauth).ContinueWithExceptionHandlerTCS(tcs, item =>
                {
                    OnLoad(item);
                    tcs.TrySetResult(this);
                }, CloudFileNotFoundHandler<ICloudEntry>);
            });
        }

        public Task<ICloudEntry> Move(ICloudFolder folder)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                OneDriveAPI.Move(_id, folder.Id, _oauth).ContinueWithExceptionHandlerTCS(tcs, item =>
                {
                    // Setting the parent first stops OnLoad from inferring one. If folder is not a
                    // OneDriveFolder, the cast gives null and OnLoad infers the parent from the
                    // returned item.
                    _parentFolder = folder as OneDriveFolder;
                    OnLoad(item);
                    tcs.TrySetResult(this);
                }, CloudFileNotFoundHandler<ICloudEntry>);
            });
        }

        public Task<ICloudEntry> Copy(ICloudFolder folder)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                OneDriveAPI.Copy(_id, folder.Id, _oauth).ContinueWithExceptionHandlerTCS(tcs, item =>
                {
                    // Unlike Rename and Move, a copy returns a new entry under folder and leaves
                    // this one unchanged.
                    tcs.TrySetResult(CreateOneDriveEntry(item, folder as OneDriveFolder, _oauth));
                }, CloudFileNotFoundHandler<ICloudEntry>);
            });
        }

        public Task Delete(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                OneDriveAPI.Delete(_id, _oauth, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                {
                    // Loaded turns false after deletion, while the other fields keep their last
                    // values.
                    _loaded = false;
                    tcs.TrySetResult();
                }, CloudFileNotFoundHandler<VoidTaskResult>);
            });
        }

        // A deleted item goes to the OneDrive recycle bin.
        public Task MoveToRecycleBin(IntPtr owner, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Delete(cancellationToken);
        }

        public Task<ICloudEntry> Restore()
        {
            // Throws at once rather than returning a faulted task; Capability does not include
            // Restore.
            throw new NotSupportedException();
        }

        public Task<Uri> GetSharedLink()
        {
            return OneDriveAPI.ShareReadLink(_id, _oauth);
        }

        public Task<string> GetLocalCachePath(CancellationToken cancellationToken)
        {
            return OneDriveLocalCache.GetCacheFilePath(_oauth, this);
        }

        protected void CloudFileNotFoundHandler<T>(TaskCompletionSource<T> tcs, AggregateException exception)
        {
            // A not-found error is replaced by one that names this entry and keeps the original's
            // inner exception. Any other error faults tcs with all the inner exceptions of the
            // aggregate.
            var notFoundException = exception.InnerException as CloudFileNotFoundException;
            if (notFoundException != null)
                tcs.TrySetException(new CloudFileNotFoundException(_name, notFoundException.InnerException));
            else
                tcs.TrySetException(exception.InnerExceptions);
        }

        // An upload that fails keeps its upload URL, to resume it with extraResumableData.
        protected void ResumableUploadExceptionHandler<T>(TaskCompletionSource<T> tcs, AggregateException exception, string uploadUrl)
        {
            var resumableException = exception.InnerException as ICloudResumableException;
            if (resumableException != null)
            {
                // Only exceptions that implement ICloudResumableException carry the URL; tcs
                // receives all the inner exceptions either way.
                resumableException.ResumableData = uploadUrl;
            }

            tcs.TrySetException(exception.InnerExceptions);
        }

        public virtual ICloudFolder GetShared2MeFolder(string name, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Defaults for a plain entry: no Shared2Me folder, not that folder itself, shown in
            // the root, and not shown here. Only the name setter changes any state.
            return null;
        }

        public virtual bool IsSharedWithMeFile()
        {
            return _isSharedWithMe;
        }

        public virtual bool IsShared2MeFolder()
        {
            return false;
        }

        public virtual bool IsShared2MeFolderShowInRoot()
        {
            return true;
        }

        public virtual bool ShowShared2MeFolderInThisFolder()
        {
            return false;
        }

        public virtual void SetShared2MeFolderName(string name)
        {
            _name = name;
        }
    }
}
