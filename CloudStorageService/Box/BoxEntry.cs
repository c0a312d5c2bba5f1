/*
 * Represents one Box item, known by its server id, as a cloud entry that the file and folder types
 * build on. CreateBoxEntry picks the concrete type from the record's type field. In this base
 * class every operation either throws NotSupportedException or, for MoveToRecycleBin, calls the
 * base Delete, which also throws, so subclasses must override what they support. Metadata stays
 * empty until OnLoad copies it from a File record and sets the loaded flag. The service reference
 * is handed on to parent stubs, the local cache lookup and, in subclasses, every API call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.Box
{
    // Refer to BoxEntry in Box .NET SDK
    internal class BoxEntry : ICloudEntry, ICloudFileLocalCache
    {
        /// <summary>
        /// Immutable server id, fixed at construction and used by subclasses as the key for every
        /// API call.
        /// </summary>
        protected readonly string _id;

        protected readonly BoxService _service;

        /// <summary>
        /// False until OnLoad runs; BoxFile clears it again after delete and restore so that the
        /// next write or delete reloads first.
        /// </summary>
        protected bool _loaded;

        protected string _name;

        protected DateTime _createdTime, _modifiedTime, _contentModifiedTime;

        /// <summary>
        /// May be null; OnLoad replaces it with a stub folder that has only an id, no name and no
        /// service-side data.
        /// </summary>
        protected BoxFolder _parentFolder;

        /// <summary>
        /// The type check is exact and case-sensitive: "folder" gives BoxFolder, "file" gives
        /// BoxFile, and any other value gives a bare, unloaded BoxEntry that keeps only the id and
        /// reports no capabilities.
        /// </summary>
        public static BoxEntry CreateBoxEntry(File file, BoxFolder parentFolder, BoxService service)
        {
            if (file.type == "folder" ) return new BoxFolder(file, parentFolder, service);
            if (file.type == "file") return new BoxFile(file, parentFolder, service);
            return new BoxEntry(file.id, parentFolder, service);
        }


        protected BoxEntry(string id, BoxFolder parentFolder, BoxService service)
        {
            _id = id;
            _service = service;
            _parentFolder = parentFolder;
            _loaded = false;
        }

        // Refer to get_id(): https://github.com/box/box-windows-sdk-v2/blob/master/Box.V2/Models/BoxItem.cs
        public String Id
        {
            get { return _id; }
        }

        // Refer to isLoaded(): https://github.com/box/box-java-sdk/blob/master/src/main/java/com/box/sdk/BoxObject.java#L124
        public Boolean Loaded
        {
            get { return _loaded; }
        }

        // Refer to getName(): https://github.com/box/box-java-sdk/blob/master/src/main/java/com/box/sdk/BoxItem.java#L114
        // Also refer to get_Name(): https://github.com/box/box-windows-sdk-v2/blob/master/Box.V2/Models/BoxItem.cs
        public String Name
        {
            get { return _name; }
        }

        public ICloudFolder Parent
        {
            get { return _parentFolder; }
        }

        // Refer to getCreatedAt(): https://github.com/box/box-java-sdk/blob/master/src/main/java/com/box/sdk/BoxItem.java#L443
        public DateTime CreateDate
        {
            get { return _createdTime; }
        }

        // Refer to getModifiedAt(): https://github.com/box/box-java-sdk/blob/master/src/main/java/com/box/sdk/BoxItem.java#L452
        public DateTime ModifiedDate
        {
            get { return _modifiedTime; }
        }

        public DateTime ContentModifiedDate
        {
            get { return _contentModifiedTime; }
        }

        public virtual 
            EntryCapability Capability
        {
            get
            {
                // The exact-type test means only a bare entry from CreateBoxEntry's fallback
                // reports None. Any subclass gets the full set unless it overrides this property.
                if (GetType() == typeof(BoxEntry)) return EntryCapability.None;
                return EntryCapability.Download | EntryCapability.Upload | EntryCapability.Rename | EntryCapability.Move  | EntryCapability.Copy | EntryCapability.Delete | EntryCapability.MoveToRecycleBin | EntryCapability.Restore | EntryCapability.SharedLink;
            }
        }

        public virtual 
            SearchCapability SearchCapability
        {
            get { return SearchCapability.ExactFile; }
        }

        public virtual 
        Task Load()
        {
            // A bare entry cannot load, so its metadata properties keep their defaults.
            throw new NotSupportedException();
        }

        // Refer to Item: https://github.com/box/boxjavalibv2/blob/master/src/main/java/com/box/boxjavalibv2/dao/BoxFile.java#L63
        protected void OnLoad(File file)
        {
            _name = file.name;
            // A null timestamp becomes default(DateTime). A non-null value that Convert.ToDateTime
            // cannot parse throws here, after _name has changed but before _loaded is set.
            _createdTime = file.createAt == null ? default(DateTime) : Convert.ToDateTime(file.createAt);
            _modifiedTime = file.modifiedAt == null ? default(DateTime) : Convert.ToDateTime(file.modifiedAt);
            _contentModifiedTime = file.contentModifiedAt == null ? default(DateTime) : Convert.ToDateTime(file.contentModifiedAt);
            // Update parent folder only if the folder is not the same
            if (file.parent != null)
            {
                // The parent object is kept when its id matches, so a caller's existing folder
                // instance survives a reload; otherwise it is swapped for a new id-only stub.
                if (_parentFolder == null || _parentFolder.Id != file.parent.id)
                    _parentFolder = new BoxFolder(file.parent.id, null, null, _service);
            }
            else if( file.id != "0")
            {
                // A record with no parent and an id other than "0" is given a parent with id "0".
                // A record whose id is "0" keeps whatever parent it had.
                _parentFolder = new BoxFolder("0", null, null, _service);
            }
            _loaded = true;

        }

        public virtual 
        Task<ICloudEntry> Rename(String name)
        {
            throw new NotSupportedException();
        }

        public virtual 
        Task<ICloudEntry> Move(ICloudFolder folder)
        {
            throw new NotSupportedException();
        }

        public virtual 
        Task<ICloudEntry> Copy(ICloudFolder folder)
        {
            throw new NotSupportedException();
        }
  
        public virtual 
        Task Delete(CancellationToken cancellationToken = new CancellationToken())
        {
            throw new NotSupportedException();
        }

        public virtual 
        Task MoveToRecycleBin(IntPtr owner, CancellationToken cancellationToken = new CancellationToken())
        {
            // The owner handle is ignored, so a subclass that overrides Delete gets this operation
            // without further code.
            return Delete(cancellationToken);
        }

        public virtual
        Task<ICloudEntry> Restore()
        {
            throw new NotSupportedException();
        }

        public virtual
        Task<Uri> GetSharedLink()
        {
            throw new NotSupportedException();
        }

        public Task<String> GetLocalCachePath(CancellationToken cancellationToken)
        {
            // The token is not passed on; the path comes entirely from the shared cache helper.
            return BoxLocalCache.GetCacheEntryPath(_service, this);
        }

        /// <summary>
        /// Only the first inner exception is checked. A not-found error is rewrapped with this
        /// entry's name, which is null if the entry never loaded, and its original cause. Every
        /// other failure forwards all inner exceptions unchanged.
        /// </summary>
        protected void CloudFileNotFoundHandler<T>(TaskCompletionSource<T> tcs, AggregateException exception)
        {
            var notFoundException = exception.InnerException as CloudFileNotFoundException;
            if (notFoundException != null)
                tcs.TrySetException(new CloudFileNotFoundException(_name, notFoundException.InnerException));
            else
                tcs.TrySetException(exception.InnerExceptions);
        }
    }
}
