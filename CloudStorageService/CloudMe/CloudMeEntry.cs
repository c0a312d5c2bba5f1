/*
 * Shared base for CloudMe files and folders. It keeps an entry's composite id, name, dates, loaded
 * flag and parent folder, and supplies the id parsing that subclasses use before each API call.
 * The id is a colon-joined chain of ids, so ParentId and ExtractId read its last two segments.
 * Operations default to NotSupportedException, and subclasses override the ones they support.
 * Not-found failures are rewrapped so that they carry the entry's name.
 */
using System;
using System.Threading.Tasks;

namespace CloudStorageService.CloudMe
{
    class CloudMeEntry : ICloudEntry, ICloudFileLocalCache
    {
        protected readonly CloudMeService _service;
        /// <summary>
        /// A colon-separated chain that ends in this entry's own id, e.g. "r:f1:x". Subclasses
        /// rewrite only the last segment when the server assigns a new id.
        /// </summary>
        protected string _id;
        protected string _name;
        protected DateTime _modifiedDate;
        protected DateTime _createDate;
        /// <summary>
        /// Set to true only by OnLoad, and cleared by CloudMeFile.Delete.
        /// </summary>
        protected bool _loaded;
        protected CloudMeFolder _parentFolder;

        protected CloudMeEntry(string id, CloudMeFolder parentFolder, CloudMeService service)
        {
            _id = id;
            _parentFolder = parentFolder;
            _service = service;
            _loaded = false;
        }

        protected void OnLoad(string name)
        {
            _name = name;
            _loaded = true;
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
            get { return _createDate; }
        }

        public DateTime ModifiedDate
        {
            get { return _modifiedDate; }
        }

        protected string ParentId
        {
            get
            {
                // Returns the second-to-last segment: "r:f1:x" gives "f1". An id with no colon
                // gives null, which callers pass on to the API unchanged.
                string[] split = _id.Split(':');
                if (split.Length < 2)
                {
                    return null;
                }
                return split[split.Length - 2];
            }
        }


        public virtual EntryCapability Capability
        {
            get
            {
                return EntryCapability.CreateNewFolder
                    | EntryCapability.Copy
                    | EntryCapability.Delete
                    | EntryCapability.Move
                    | EntryCapability.Rename
                    | EntryCapability.ReadWrite
                    | EntryCapability.DownloadUploadExternal
                    | EntryCapability.MoveToRecycleBin;
            }
        }

        public virtual SearchCapability SearchCapability
        {
            get { return SearchCapability.Folder; }
        }


        public virtual Task Load()
        {
            throw new NotSupportedException();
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

        public virtual Task Delete(System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The owner handle is ignored and recycling falls back to a plain Delete, so a type that
        /// doesn't override Delete still throws here.
        /// </summary>
        public virtual Task MoveToRecycleBin(IntPtr owner, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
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

        public Task<string> GetLocalCachePath(System.Threading.CancellationToken cancellationToken)
        {
            return CloudMeLocalCache.GetCacheFilePath(_service, this);
        }

        /// <summary>
        /// Returns the segment after the last colon, so "r:f1:x" gives "x". An id with no colon is
        /// returned whole.
        /// </summary>
        protected string ExtractId(string id)
        {
            if (id.LastIndexOf(':') == -1)
            {
                return id;
            }
            return id.Substring(id.LastIndexOf(':') + 1);
        }

        /// <summary>
        /// Error callback for continuations. A not-found failure is replaced by one that names this
        /// entry via _name and keeps the original inner cause. Any other fault passes on all inner
        /// exceptions of the AggregateException.
        /// </summary>
        protected void CloudFileNotFoundHandler<T>(TaskCompletionSource<T> tcs, AggregateException exception)
        {
            CloudFileNotFoundException notFoundException = exception.InnerException as CloudFileNotFoundException;
            if (notFoundException != null)
            {
                tcs.TrySetException(new CloudFileNotFoundException(_name, notFoundException.InnerException));
            }
            else
            {
                tcs.TrySetException(exception.InnerExceptions);
            }
        }
    }
}
