/*
 * Represents one path on an FTP server as a cloud entry. Its id is a slash-separated path relative
 * to the server root, and the empty string is the root. An entry is built either from a bare id,
 * which leaves its metadata unloaded, or from a directory listing record, which marks it loaded.
 * Load fills the name and date by listing the parent directory and picking the matching record,
 * then calls the virtual OnLoad so that subclasses can keep extra fields such as size. Mutating
 * operations throw NotSupportedException here and are overridden by the file and folder
 * subclasses.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.FTP
{
    internal class FTPEntry : ICloudEntry
    {
        /// <summary>
        /// Longest name that Rename accepts in the subclasses; a longer name gives a faulted
        /// CloudNameTooLongException task.
        /// </summary>
        protected const int FTP_MAX_NAME_LENGTH = 255;
        protected readonly FTPService _service;

        protected string _id;
        protected string _name;
        protected DateTime _modified_date;

        protected bool _loaded = false;

        public FTPEntry(string id, FTPService service)
        {
            // The id is stored exactly as given, trailing slashes included; only the local copy is
            // trimmed to find the name.
            _id = id;

            _service = service;
            // Trimming first makes an id of "a/b/" yield the name "b" instead of an empty string.
            id = id.TrimEnd('/');
            int n = id.LastIndexOf('/');
            if (n == -1)
            {
                _name = id;
            }
            else
            {
                _name = id.Substring(n + 1);
            }
        }

        /// <summary>
        /// Runs the id-based constructor first, then replaces the derived name with the name from
        /// the listing record.
        /// </summary>
        public FTPEntry(FTPFileInfo fileInfo, FTPService service) : this(fileInfo.Id, service)
        {
            _name = fileInfo.Name;
            _modified_date = fileInfo.ModifiedDate;
            _loaded = true;
        }

        public static FTPEntry CreateFTPEntry(FTPFileInfo fileInfo, FTPService service)
        {
            if (fileInfo.IsDir)
                return new FTPFolder(fileInfo, service);
            else
                return new FTPFile(fileInfo, service);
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
            get
            {
                // The root has no parent.
                if (_id == string.Empty)
                    return null;
                if (_id.Contains("/"))
                {
                    // Cuts at the last slash, so "a/b/c" has the parent "a/b"; an id with no
                    // slash, such as "c", falls through to the root folder.
                    string parentId = _id.Substring(0, _id.LastIndexOf('/'));
                    return new FTPFolder(parentId, _service);
                }
                return new FTPFolder(string.Empty, _service);
            }
        }

        public DateTime CreateDate
        {
            // Only one timestamp is kept, so the creation date repeats the modified date.
            get { return _modified_date; }
        }

        public DateTime ModifiedDate
        {
            get { return _modified_date; }
        }

        protected virtual void OnLoad(string name, DateTime modifiedDate, long size)
        {
            _name = name;
            _modified_date = modifiedDate;
            _loaded = true;
        }

        public Task Load()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                var parent = Parent;
                string parentID = parent == null ? string.Empty : parent.Id;
                // For the root (no parent) the whole id, which is empty, is used as fileName.
                string fileName = parent == null ? _id : _id.Substring(_id.LastIndexOf('/') + 1);
                bool isFileExists = false;

                FTPAPI.ListDetails(parentID, _service).ContinueWithTCS(tcs, list =>
                {
                    foreach (var fileInfo in list)
                    {
                        var name = fileInfo.Name;
                        var size = fileInfo.Size;
                        var modifiedDate = fileInfo.ModifiedDate;
                        // An empty fileName accepts the first listed record.
                        if (string.IsNullOrEmpty(fileName) || fileName == name)
                        {
                            isFileExists = true;
                            OnLoad(name, modifiedDate, size);
                            tcs.TrySetResult();
                            break;
                        }
                    }
                    // Also reached when the listing is empty, which faults Load with the name that
                    // was searched for.
                    if (!isFileExists)
                        tcs.TrySetException(new CloudFileNotFoundException(fileName));
                });
            });
        }

        public virtual EntryCapability Capability
        {
            get { return EntryCapability.None; }
        }

        public virtual Task<ICloudEntry> Rename(string name)
        {
            // These base operations throw synchronously instead of returning a faulted task, which
            // matches Capability being None.
            throw new NotSupportedException();
        }

        public virtual Task<ICloudEntry> Copy(string destFolderId)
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
            throw new NotSupportedException();
        }

        public virtual Task<ICloudEntry> Restore()
        {
            throw new NotSupportedException();
        }

        public Task<Uri> GetSharedLink()
        {
            return FTPAPI.GetShareLink(_id, _service);
        }
    }
}
