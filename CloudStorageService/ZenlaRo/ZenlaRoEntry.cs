#if (!BUILD_CLOUDWINPHONE && !BUILD_CLOUDANDROID)
using CloudStorageCommonCrossPlatform;
using CloudStorageService;
using CloudStorageService.Util;
using PackageServiceCore.CloudStorageCommon;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.ZenlaRo
{
    internal class ZenlaRoEntry : ICloudEntry
    {
        protected readonly string _id;
        protected readonly ZenlaRoService _service;
        protected string _name;
        protected DateTime _createdTime;
        protected DateTime _modifiedTime;
        protected string _url;

        protected bool _loaded;
        private string[] _ids;

        private const int _idLength = 5;

        public ZenlaRoEntry(string id, string name, ZenlaRoService service)
        {
            _id = id;
            _name = name;
            _service = service;
            _loaded = false;
            _ids = _id.Split(new char[] { ';' });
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
            get { return InternalEntryId == "ZenlaRo" ? null : new ZenlaRoFolder(InternalEntryExtraInfo == "SharedFiles" ? "SharedFiles" : "ZenlaRo", _service); }
        }

        public DateTime CreateDate => _createdTime;

        public DateTime ModifiedDate => _modifiedTime;

        public virtual EntryCapability Capability
        {
            get { return EntryCapability.Delete | EntryCapability.Rename | EntryCapability.ReadStream; }
        }

        public virtual SearchCapability SearchCapability
        {
            get { return SearchCapability.SearchByName; }
        }

        protected string InternalEntryId
        {
            get
            {
                return _ids[0];
            }
        }

        protected string InternalEntryUrl
        {
            get
            {
                if (_ids.Length < 2)
                {
                    return string.Empty;
                }
                return _ids[1];
            }
        }
        protected string InternalEntryCloud
        {
            get
            {
                if (_ids.Length < 3)
                {
                    return string.Empty;
                }
                return _ids[2];
            }
        }

        protected string InternalEntryCloudUserId
        {
            get
            {
                if (_ids.Length < 4)
                {
                    return string.Empty;
                }
                return _ids[3];
            }
        }

        protected string InternalEntryExtraInfo
        {
            get
            {
                if (_ids.Length < 5)
                {
                    return string.Empty;
                }
                return _ids[4];
            }
        }

        protected string InternalEntryExtraTrackingRealId
        {
            get
            {
                if (_ids.Length < 6)
                {
                    return string.Empty;
                }
                return _ids[5];
            }
        }

        // the file's own id; a tracked link's id is InternalEntryId
        protected string InternalFileId
        {
            get
            {
                return string.IsNullOrEmpty(InternalEntryExtraTrackingRealId) ? InternalEntryId : InternalEntryExtraTrackingRealId;
            }
        }

        public Task Load()
        {
            if (InternalEntryId == "ZenlaRo")
            {
                _loaded = true;
                return Task.Factory.CompletedTask();
            }

            return Task.Factory.StartNewTCS((tcs) =>
            {
                ZenlaRoAPI.GetSharedFileList(_service).ContinueWith(task =>
                {
                    switch (task.Status)
                    {
                        case TaskStatus.RanToCompletion:

                            foreach (var fileInfo in task.Result.items)
                            {
                                if (fileInfo.id == InternalEntryExtraTrackingRealId || fileInfo.id == InternalEntryId)
                                {
                                    OnLoad(fileInfo);
                                }
                            }

                            tcs.TrySetResult();
                            break;
                        case TaskStatus.Faulted:
                            tcs.TrySetException(task.Exception.InnerExceptions);
                            break;
                        case TaskStatus.Canceled:
                            tcs.TrySetCanceled();
                            break;
                    }
                }
                    , CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            });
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

        public Task Delete(CancellationToken cancellationToken = default(CancellationToken))
        {
            return ZenlaRoAPI.DeleteFile(this._service, InternalFileId, cancellationToken);
        }

        public Task MoveToRecycleBin(IntPtr owner, CancellationToken cancellationToken = default(CancellationToken))
        {
            throw new NotSupportedException();
        }

        public Task<ICloudEntry> Restore()
        {
            throw new NotSupportedException();
        }

        public virtual Task<Uri> GetSharedLink()
        {
            throw new NotSupportedException();
        }

        protected virtual void OnLoad(FileInfo file)
        {
            _url = file.url;
            _createdTime = Convert.ToDateTime(file.createTime);
            _modifiedTime = Convert.ToDateTime(file.modifiedTime);
            _loaded = true;
        }
    }
}
#endif
