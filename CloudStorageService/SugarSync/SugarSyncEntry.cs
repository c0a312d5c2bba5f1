/*
 * Base state and default behaviour shared by SugarSync files and folders. Constructors fill the
 * id, parent and service either directly or from a listing item whose id is taken from its
 * reference link. OnLoad then fills the name, creation date and parent from a details response and
 * marks the entry loaded. Operations throw NotSupportedException here, so subclasses override the
 * ones they support. A helper turns not-found failures into an exception that names this entry.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using CloudStorageService;

namespace CloudStorageService.SugarSync
{
    class SugarSyncEntry : ICloudEntry, ICloudFileLocalCache
    {
        protected readonly string _id;
        protected readonly SugarSyncService _service;

        protected string _name;
        protected DateTime _modifiedDate;
        protected DateTime _createDate;
        protected SugarSyncFolder _parentFolder;
        protected bool _loaded;

        protected SugarSyncEntry( string id, SugarSyncFolder parentFolder, SugarSyncService service)
        {
            _id = id;
            _service = service;
            _parentFolder = parentFolder;
        }

        /// <summary>
        /// The id is pulled out of the item's reference link. A listing item supplies only the
        /// display name, so the dates stay unset and the entry is not marked loaded.
        /// </summary>
        protected SugarSyncEntry(ItemRough item, SugarSyncFolder parentFolder, SugarSyncService service) : this(SugarSyncAPI.ExtractId(item.refLink), parentFolder, service)
        {
            _name = item.displayName;
        }

        public string Id
        {
            get 
            {
                return _id;
            }
        }

        public bool Loaded
        {
            get
            {
                return _loaded;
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
                return _createDate;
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
                // The base set of operations; the file and folder classes add to it or replace it.
                return EntryCapability.Rename | EntryCapability.Move | EntryCapability.Copy | EntryCapability.Delete | EntryCapability.SharedLink;
            }
        }

        public virtual Task Load()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The file and folder OnLoad methods call this first and then fill their own fields.
        /// </summary>
        public void OnLoad( ItemDetails item )
        {
            _name = item.displayName;
            // A missing creation time becomes DateTime.MinValue; otherwise the string is parsed by
            // Convert.ToDateTime using the current culture.
            _createDate = (item.timeCreated == null) ? new DateTime() : Convert.ToDateTime(item.timeCreated);

            // A missing parent URL means the entry sits directly under the root, whose id is "0".
            string parentFolderId = (item.parentUrl == null) ? "0" : SugarSyncAPI.ExtractId(item.parentUrl);
            // The parent is replaced only when it is missing or its id differs. The replacement is
            // a new folder with no name and no parent, except that id "0" yields the named root
            // folder.
            if (_parentFolder == null || _parentFolder._id != parentFolderId) { _parentFolder = new SugarSyncFolder(parentFolderId, null, null, _service); }

            _loaded = true;
        }

        public virtual Task<ICloudEntry> Rename(string name)
        {
            throw new NotSupportedException();
        }

        public virtual Task<ICloudEntry> Move(ICloudFolder folder)
        {
            throw new NotSupportedException();
        }

        public virtual Task<ICloudEntry> Copy(ICloudFolder folder)
        {
            throw new NotSupportedException();
        }

        public virtual Task Delete(CancellationToken cancellationToken = default(CancellationToken))
        {
            throw new NotSupportedException();
        }

        public virtual Task MoveToRecycleBin(IntPtr owner, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The owner handle is ignored, so sending an entry to the recycle bin is a plain
            // Delete.
            return Delete(cancellationToken);
        }

        public virtual Task<ICloudEntry> Restore()
        {
            throw new NotSupportedException();
        }

        public virtual Task<Uri> GetSharedLink()
        {
            throw new NotSupportedException();
        }

        public Task<string> GetLocalCachePath(CancellationToken cancellationToken)
        {
            return SugarSyncLocalCache.GetCacheFilePath(_service, this);
        }

		/// <summary>
		/// Serves as the error callback for Load requests. Only the first inner exception is
		/// inspected. A not-found error is raised again with this entry's name and the original
		/// inner cause, and any other error passes on all inner exceptions. TrySetException leaves
		/// an already completed task untouched.
		/// </summary>
		protected void CloudFileNotFoundHandler<T>(TaskCompletionSource<T> tcs, AggregateException exception)
		{
			var cloudFileNotFoundException = exception.InnerException as CloudFileNotFoundException;
			if (cloudFileNotFoundException != null)
			{
				tcs.TrySetException(new CloudFileNotFoundException(_name, cloudFileNotFoundException.InnerException));
			}
			else
			{
				tcs.TrySetException(exception.InnerExceptions);
			}
        }
    }
}
