/*
 * Base for MediaFire files and folders. It keeps the state they share: raw id, name, dates, loaded
 * flag, parent folder and owning service. Its default ICloudEntry operations throw
 * NotSupportedException until a subclass overrides them. Ids may hold colon-separated segments: Id
 * and ExtractId take the part after the last colon, and ParentId takes the one before it.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using System.Security.Cryptography;

namespace CloudStorageService.MediaFire
{
    // This class represent a MediaFire file or folder, it's a superclass of MediaFireFile and MediaFireFolder
    class MediaFireEntry : ICloudEntry
    {
        protected readonly MediaFireService _service;
        protected string _id;
        protected string _name;
        protected DateTime _modifiedDate;
        protected DateTime _createDate;
        protected bool _loaded;
        
        protected MediaFireFolder _parentFolder;


        /// <summary>
        /// Every entry starts unloaded, and its name may stay null until a subclass fills it from
        /// server info.
        /// </summary>
        protected MediaFireEntry(string id, MediaFireFolder parentFolder, MediaFireService service, string name = null)
        {
            _id = id;
            _name = name;
            _parentFolder = parentFolder;
            _service = service;
            _loaded = false;
        }

        /// <summary>
        /// Example: an _id of "a:b:c" yields "c", while an _id with no colon is returned unchanged;
        /// a null _id throws.
        /// </summary>
        public string Id
        {
            get
            {
                if (_id.LastIndexOf(':')==-1)
                {
                    return _id;
                }else
                {
                    return _id.Substring(_id.LastIndexOf(':')+1);
                }
            }
        }

        public bool Loaded { get { return _loaded; } }

        public string Name { get { return _name; } }

        public ICloudFolder Parent { get { return _parentFolder; } }

        public DateTime CreateDate { get { return _createDate; } }

        public DateTime ModifiedDate { get { return _modifiedDate; } }

        /// <summary>
        /// With _id "a:b:c" this yields "b"; with no colon it falls back to the parent folder's Id,
        /// or null when there is no parent.
        /// </summary>
        protected string ParentId { get { string [] split = _id.Split(':'); if (split.Length<2) { return _parentFolder?.Id;} else {return split[split.Length-2]; } } }

        /// <summary>
        /// Starts from every capability and clears download, upload, folder creation, folder
        /// listing and file creation; subclasses OR back what they add.
        /// </summary>
        public virtual EntryCapability Capability { get { return EntryCapability.All & ~(EntryCapability.Download | EntryCapability.Upload |
                                   EntryCapability.CreateFolder | EntryCapability.ListFolder | EntryCapability.CreateFile);} }

        public virtual SearchCapability SearchCapability {
            get { return SearchCapability.Files; }
        }

        // for load remote, load here will request remote info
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

        public virtual Task Delete(CancellationToken cancellationToken = default(CancellationToken))
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The owner handle is ignored, so recycling is the same as a permanent Delete.
        /// </summary>
        public virtual Task MoveToRecycleBin(IntPtr owner, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Delete(cancellationToken);
        }

        /// <summary>
        /// Moves the entry into its current Parent; a null Parent is passed straight to Move.
        /// </summary>
        public virtual Task<ICloudEntry> Restore()
        {
            return Move(Parent);
        }

        public virtual Task<Uri> GetSharedLink()
        {
            throw new NotSupportedException();
        }

        protected string ExtractId(string id)
        {
            if (id.LastIndexOf(':') == -1)
            {
                return id;
            }
            else
            {
                return id.Substring(id.LastIndexOf(':') + 1);
            }
        }

        /// <summary>
        /// Writes a single zero byte whatever length is passed, so a request that must carry at
        /// least one byte can stand in for an empty file.
        /// </summary>
        protected static Task OneBytePadUploadAction(long length, Stream reqStream)
        {
            reqStream.WriteByte(0);
            return Task.Factory.CompletedTask();
        }
    }
}
