/*
 * Models a Drive file or folder and runs its operations through GoogleDriveAPI. An entry is built
 * either from fetched File metadata, which makes it loaded, or from an id alone, which leaves it
 * unloaded until Load fetches the metadata. Both paths fill the name and dates from the same File
 * fields. Each operation wraps an API task in a TaskCompletionSource. Rename, Delete,
 * MoveToRecycleBin and Restore clear _loaded afterwards. OnLoad works out a missing parent from
 * the first listed parent, the root folder, or a synthetic shared-with-me folder.
 */
using CloudStorageService.CustomStream;
using CloudStorageService.HttpHelper.HTTPForm;
using CloudStorageService.HttpHelper.Ranges;
using CloudStorageService.OAuth2;
using static CloudStorageService.Utils;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.GoogleDrive
{
    class GoogleDriveEntry : ICloudEntry, ICloudFileLocalCache, ISharedWithMeEntry
    {
        protected readonly OAuth2Service _oauth;

        protected readonly string _id;

        /// <summary>
        /// Null for id-only entries until Load; Move and GetSharedLink load first in that case
        /// because they read it.
        /// </summary>
        protected File _file;
        protected DateTime _modifiedDate;
        protected DateTime _createdDate;
        protected DateTime? _dateTaken;
        protected string _name;
        /// <summary>
        /// Set by the File constructor and OnLoad; cleared after Rename, Delete, MoveToRecycleBin
        /// and Restore so callers know the cached metadata is stale.
        /// </summary>
        protected bool _loaded;

        protected GoogleDriveFolder _parentFolder;

        /// <summary>
        /// Builds a GoogleDriveFolder when mimeType equals the folder content type and a
        /// GoogleDriveFile otherwise.
        /// </summary>
        public static GoogleDriveEntry CreateGoogleDriveEntry(File file, GoogleDriveFolder parentFolder, OAuth2Service oauth)
        {
            if (file.mimeType == GoogleDriveAPI.FolderContentType)
            {
                return new GoogleDriveFolder(file, parentFolder, oauth);
            }

            return new GoogleDriveFile(file, parentFolder, oauth);
        }

        protected GoogleDriveEntry(File file, GoogleDriveFolder parentFolder, OAuth2Service oauth) : this(file, oauth)
        {            
            _parentFolder = parentFolder;
        }

        /// <summary>
        /// Leaves _parentFolder unset. Convert.ToDateTime turns a null time string into
        /// DateTime.MinValue and throws FormatException on unparsable text.
        /// </summary>
        protected GoogleDriveEntry(File file, OAuth2Service oauth)
        {
            _file = file;
            _oauth = oauth;

            _id = file.id;
            _modifiedDate = Convert.ToDateTime(_file.modifiedTime);
            _createdDate = Convert.ToDateTime(_file.createdTime);

            _dateTaken = GetDateTaken(file);

            _name = file.name;

            _loaded = true;
        }

        /// <summary>
        /// Id-only form: name, dates and _file stay default until Load succeeds.
        /// </summary>
        protected GoogleDriveEntry(string fileId, GoogleDriveFolder parentFolder, OAuth2Service oauth)
        {
            _id = fileId;            
            _parentFolder = parentFolder;
            _oauth = oauth;

            _loaded = false;
        }

        protected string ParentId
        {
            get
            {
                if (_parentFolder != null)
                {
                    return _parentFolder._id;
                }
                return null;
            }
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
                if (_parentFolder == null)
                {
                    return null;
                }

                return _parentFolder;
            }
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
            get { return EntryCapability.Open | EntryCapability.Drag | EntryCapability.Copy | EntryCapability.Delete | EntryCapability.RecycleBin | EntryCapability.Rename | EntryCapability.Move; }
        }

        public virtual SearchCapability SearchCapability
        {
            // Global search is offered only on an entry with no parent.
            get { return SearchCapability.FileName | SearchCapability.ModifiedDate | (Parent == null ? SearchCapability.GlobalSearch : SearchCapability.None); }
        }

        /// <summary>
        /// Load branches on the id. An id ending in ROOTID_SHARED2MEFOLDER is synthetic and is not
        /// fetched. Instead a blank File owned by the user is applied, so its dates become
        /// DateTime.MinValue and OnLoad attaches it under the root folder. Every other id goes to
        /// LoadTcs.
        /// </summary>
        public Task Load()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                if (_id.EndsWith(Utils.ROOTID_SHARED2MEFOLDER))
                {
                    File file = new File();
                    file.ownedByMe = true;

                    OnLoad(file);

                    tcs.TrySetResult();
                }
                else
                {
                    LoadTcs(tcs);
                }
            });
        }


        /// <summary>
        /// Completes tcs from one Get call. On a rate-limit error it calls itself again with the
        /// same tcs, so the retries continue for as long as the API keeps reporting rate limits.
        /// </summary>
        private void LoadTcs(TaskCompletionSource<VoidTaskResult> tcs)
        {
            GoogleDriveAPI.Get(_id, _oauth, CancellationToken.None)
                .ContinueWith(task =>
                {
                    switch (task.Status)
                    {
                        case TaskStatus.RanToCompletion:
                            File file = task.Result;
                            // A trashed file counts as not found, even though Get returned it.
                            if (file.trashed)
                            {
                                tcs.TrySetException(new CloudFileNotFoundException(_name));
                                return;
                            }
                            tcs.Execute(() => OnLoad(file));
                            // TrySetResult does nothing if Execute has already ended tcs with
                            // OnLoad's exception.
                            tcs.TrySetResult();
                            break;
                        case TaskStatus.Faulted:
                            Exception e = task.Exception.InnerException;
                            if (e is CloudNotModifiedException)
                            {
                                // A not-modified reply leaves the cached metadata unchanged and
                                // still reports success.
                                tcs.TrySetResult();
                            }
                            else if (e is CloudRateLimitException)
                            {
                                //according to https://developers.google.com/drive/v2/web/handle-errors#exponential-backoff
                                Utils.DelayExecute(((CloudRateLimitException)e).DelaySeconds * 1000, CancellationToken.None,
                                    () =>
                                    {
                                        LoadTcs(tcs);
                                    },
                                    null);
                            }
                            else if (e is CloudFileNotFoundException)
                            {
                                // _name is still null here for an id-only entry that has never
                                // loaded.
                                tcs.TrySetException(new CloudFileNotFoundException(_name, e.InnerException));
                            }
                            else
                            {
                                tcs.TrySetException(task.Exception.InnerExceptions);
                            }
                            break;
                        case TaskStatus.Canceled:
                            tcs.TrySetCanceled();
                            break;
                    }
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        /// <summary>
        /// Refreshes the name and dates, then sets a parent only if none is set yet. The first
        /// matching case wins: the first id in parents, then the root folder for the synthetic
        /// shared-with-me id, then a synthetic shared-with-me folder for an unowned file with no
        /// parents.
        /// </summary>
        protected virtual void OnLoad(File file)
        {
            _file = file;
            _name = file.name;
            _modifiedDate = Convert.ToDateTime(file.modifiedTime);
            _createdDate = Convert.ToDateTime(file.createdTime);
            
            _dateTaken = GetDateTaken(file);
            
            if (_parentFolder == null)
            {
                if (file.parents?.Length > 0)
                {
                    _parentFolder = new GoogleDriveFolder(file.parents[0], null, null, _oauth);
                }
                else if (_id.EndsWith(Utils.ROOTID_SHARED2MEFOLDER))
                {
                    // Blocks synchronously on the root-id request inside the load callback.
                    string rootId = GoogleDriveAPI.GetRootFolderId(_oauth).Result;
                    _parentFolder = new GoogleDriveFolder(rootId, null, null, _oauth);
                }
                else if (!file.ownedByMe && file.parents == null)
                {
                    //Currently the title may be wrong, resulting in these cases:
                    //   there are two "Shared with me" folders under "My Drive","other cloud drive" node
                    //under such circumstances, the name of "Shared with me" which in under "My Drive" node with be error
                    string rootId = GoogleDriveAPI.GetRootFolderId(_oauth).Result;
                    // Root id plus the suffix forms the synthetic id that Load and OnLoad
                    // recognize by its ending.
                    _parentFolder = new GoogleDriveFolder(rootId + Utils.ROOTID_SHARED2MEFOLDER, null, null, _oauth);
                }
            }

            _loaded = true;
        }

        /// <summary>
        /// Returns a new entry built from the renamed metadata. This instance keeps its old name
        /// and is only marked unloaded.
        /// </summary>
        public Task<ICloudEntry> Rename(string name)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS<ICloudEntry>(tcs =>
            {
                GoogleDriveAPI.Rename(_id, name, _oauth)
                .ContinueWithTCS(
                    tcs,
                    file =>
                    {
                        _loaded = false;
                        tcs.SetResult(CreateGoogleDriveEntry(file, _parentFolder, _oauth));
                    }
                );
            });
        }

        /// <summary>
        /// The API call takes the whole File, so an id-only entry loads first. The target must be a
        /// GoogleDriveFolder, otherwise the cast throws. This instance's parent is also moved to
        /// the target.
        /// </summary>
        public Task<ICloudEntry> Move(ICloudFolder folder)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS<ICloudEntry>(tcs =>
            {
                (_file != null ? Task.Factory.CompletedTask() : Load()).ContinueWithTCS(tcs, () =>
                GoogleDriveAPI.Move(_file, folder.Id, _oauth)
                .ContinueWithTCS(
                    tcs,
                    file =>
                    {
                        _parentFolder = (GoogleDriveFolder)folder;
                        tcs.SetResult(CreateGoogleDriveEntry(file, _parentFolder, _oauth));
                    }
                ));
            });
        }

        /// <summary>
        /// Leaves this entry unchanged and returns the copy as a new entry under the target folder,
        /// cast to GoogleDriveFolder.
        /// </summary>
        public virtual Task<ICloudEntry> Copy(ICloudFolder folder)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS<ICloudEntry>(tcs =>
            {
                GoogleDriveAPI.Copy(_id, folder.Id, _oauth)
                .ContinueWithTCS(
                    tcs,
                    file =>
                    {
                        tcs.SetResult(CreateGoogleDriveEntry(file, (GoogleDriveFolder)folder, _oauth));
                    }
                );
            });
        }

        public Task Delete(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                GoogleDriveAPI.Delete(_id, _oauth, cancellationToken)
                .ContinueWithTCS(
                tcs,
                () =>
                {
                    _loaded = false;
                    tcs.SetResult();
                });
            });
        }

        /// <summary>
        /// Sends the file to the Drive trash rather than deleting it outright.
        /// </summary>
        public virtual Task MoveToRecycleBin(IntPtr owner, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                GoogleDriveAPI.MoveToTrash(_id, _oauth, cancellationToken)
                .ContinueWithTCS(
                tcs,
                () =>
                {
                    _loaded = false;
                    tcs.SetResult();
                });
            });
        }

        /// <summary>
        /// Returns this same instance marked unloaded, so a Load is needed to see the restored
        /// metadata.
        /// </summary>
        public virtual Task<ICloudEntry> Restore()
        {
            return Task<ICloudEntry>.Factory.StartNewTCS<ICloudEntry>(tcs =>
            {
                GoogleDriveAPI.Restore(_id, _oauth)
                .ContinueWithTCS(tcs,
                () =>
                {
                    _loaded = false;
                    tcs.SetResult(this);
                });
            });
        }

        public Task<Uri> GetSharedLink()
        {
            // The third argument is true when the file is owned by someone else.
            return Task<Uri>.Factory.StartNewTCS(tcs => (_file != null ? Task.Factory.CompletedTask() : Load()).ContinueWithTCS(tcs, () =>
                GoogleDriveAPI.ShareReadLink(_id, _oauth, !_file.ownedByMe).CompleteWithTCS(tcs)));
        }
        public Task<string> GetLocalCachePath(CancellationToken cancellationToken)
        {
            return GoogleDriveLocalCache.GetCacheFilePath(_oauth, this);
        }

        /// <summary>
        /// Loads the uploaded file before completing, so the caller receives it with its metadata
        /// filled.
        /// </summary>
        protected void FinishUpload(TaskCompletionSource<ICloudFile> tcs, ICloudFile file)
        {
            file.Load().ContinueWithTCS(tcs, () =>
                {
                    tcs.SetResult(file);
                });
        }

        /// <summary>
        /// Now only support these format
        /// http://www.cipa.jp/exif/e_specification.html
        /// EXIF specification does not allow for specifying time zone
        /// 1998:07:09 08:10:56
        /// 2010:07:13 03:08:48
        /// </summary>  
        private DateTime? GetDateTaken(File file)
        {
            DateTime? ret = null;

            try
            {
                if (file.imageMediaMetadata != null && file.imageMediaMetadata.time != null)
                {
                    // Example: "2010:07:13 03:08:48" splits into "2010:07:13" and "03:08:48",
                    // giving a DateTime of 13 July 2010, 03:08:48 with unspecified kind. Missing
                    // parts, non-digits or out-of-range values throw and yield null.
                    string[] temp = file.imageMediaMetadata.time.Split(' ');
                    string[] tempDate = (temp[0]).Split(':');
                    string[] tempTime = (temp[1]).Split(':');
                    ret = new DateTime(Convert.ToInt32(tempDate[0]), Convert.ToInt32(tempDate[1]), Convert.ToInt32(tempDate[2]),
                        Convert.ToInt32(tempTime[0]), Convert.ToInt32(tempTime[1]), Convert.ToInt32(tempTime[2]));
                }
              
            }
            catch (Exception)
            {
                ret = null;
            }

            return ret;
        }

        /// <summary>
        /// Base behavior for the shared-with-me hooks. There is no folder, the entry is neither
        /// shared-with-me, it is shown in the root, and no folder is shown here. Subclasses
        /// override these.
        /// </summary>
        public virtual ICloudFolder GetShared2MeFolder(string name, CancellationToken cancellationToken = default(CancellationToken))
        {
            return null;
        }

        public virtual bool IsSharedWithMeFile()
        {
            return false;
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

        /// <summary>
        /// The overwritten name lasts until the next OnLoad resets it from the metadata.
        /// </summary>
        public virtual void SetShared2MeFolderName(string name)
        {
            _name = name;
        }
    }
}
