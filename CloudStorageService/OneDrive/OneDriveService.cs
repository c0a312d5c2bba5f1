/*
 * Implements the OneDrive cloud service on top of the shared OAuth2 session. Known folders,
 * account info and quota come from OneDriveAPI calls that take this service as their OAuth
 * context. Their results are wrapped as OneDriveFolder objects or plain info records. Entries
 * built here have no parent folder, and loading a known folder records its id as RootId.
 */
namespace CloudStorageService.OneDrive
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using CloudStorageService.OAuth2;

    internal class OneDriveService : OAuth2Service, ICloudService, IEDPService
    {
        /// <summary>
        /// Set by each successful GetKnownFolder call, not only for Root, so it holds the id of the
        /// folder loaded last. It can also be set through RootId.
        /// </summary>
        private string _rootId;
        public OneDriveService(IAuthHandler handler, OAuth2Config config) : 
            base(handler, config)
        {
        }

        public CloudCapability GetCapability()
        {
            return CloudCapability.Metro;
        }

        public KnownFolderKey SupportedFolders
        {
            get { return KnownFolderKey.MyDocuments |
                KnownFolderKey.MyPhotos |
                KnownFolderKey.MyMusic |
                KnownFolderKey.CameraRoll;
            }
        }

        public Task<CloudAccountInfo> GetAccountInfo()
        {
            // task.Result rethrows a failed User call inside the continuation, so the returned
            // task faults too. Only the display name and the id come from the API; the other
            // fields are empty strings.
            return OneDriveAPI.User(this).ContinueWith<CloudAccountInfo>((task) =>
            {
                User user = task.Result;

                return new CloudAccountInfo()
                {
                    userName = user.displayName,
                    email = string.Empty,
                    countryId = string.Empty,
                    groupName = string.Empty,
                    userId = user.id,
                    accountType = string.Empty
                };
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        public Task<ICloudFolder> GetKnownFolder(KnownFolderKey key)
        {
            Task<Item> task;
            // The request starts here, before the task wrapper. Default and Root both map to the
            // drive root, and an unsupported key throws at once instead of returning a faulted
            // task.
            switch (key)
            {
                case KnownFolderKey.Default:
                case KnownFolderKey.Root:
                    task = OneDriveAPI.Root(this);
                    break;
                case KnownFolderKey.MyDocuments:
                    task = OneDriveAPI.MyDocuments(this);
                    break;
                case KnownFolderKey.MyPhotos:
                    task = OneDriveAPI.MyPhotos(this);
                    break;
                case KnownFolderKey.CameraRoll:
                    task = OneDriveAPI.CameraRoll(this);
                    break;
                case KnownFolderKey.MyMusic:
                    task = OneDriveAPI.MyMusic(this);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("key", key, "Not supported KnownFolderKey");
            }

            return Task<ICloudFolder>.Factory.StartNewTCS((tcs) =>
            {
                task.ContinueWith((task1) =>
                {
                    switch (task1.Status)
                    {
                        case TaskStatus.RanToCompletion:
                            _rootId = task1.Result.id;
                            tcs.TrySetResult(new OneDriveFolder(task1.Result, null, this));
                            break;
                        case TaskStatus.Faulted:
                            if (task1.Exception.InnerException is CloudNotModifiedException)
                            {
                                // A not-modified reply still resolves to a folder, but one built
                                // from a null Item, and _rootId is left as it was.
                                Item root = null;
                                tcs.TrySetResult(new OneDriveFolder(root, null, this));
                            }
                            else
                            {
                                tcs.TrySetException(task1.Exception.InnerExceptions);
                            }

                            break;
                        case TaskStatus.Canceled:
                            tcs.TrySetCanceled();
                            break;
                    }
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            });
        }

        /// <summary>
        /// Builds a file handle from the id alone, with no request and no parent; the name may be
        /// null.
        /// </summary>
        public ICloudFile GetFileById(string fileId, string filename = null)
        {
            return new OneDriveFile(fileId, filename, null, this);
        }

        /// <summary>
        /// Builds a folder handle from the id alone, with no request and no parent.
        /// </summary>
        public ICloudFolder GetFolderById(string folderId, string foldername = null)
        {
            return new OneDriveFolder(folderId, foldername, null, this);
        }

        public Task<CloudQuota> GetQuota()
        {
            return Task<CloudQuota>.Factory.StartNewTCS((tcs) =>
            {
                OneDriveAPI.Quota(this).ContinueWithTCS(tcs, (quota) =>
                    {
                        tcs.TrySetResult(new CloudQuota()
                        {
                            available = quota.remaining,
                            total = quota.total,
                            used = quota.used
                        });
                    });
            });
        }

        public Task<long> GetMaxUploadSize()
        {
            // 10 × 1024³ = 10,737,418,240 bytes. The L suffix keeps the product a long, since it
            // is beyond the range of int.
            long maxFileSize = 10L * 1024 * 1024 * 1024; // 10GiB, or 32Bit max 2147483648
            return Task<long>.Factory.CompletedTask(maxFileSize);
        }

        public string GetDomain(ICloudEntry cloudEntry)
        {
            // Gives the Microsoft Graph host for every entry; the argument is not used.
            return new Uri("https://graph.microsoft.com/v1.0/me").Host;
        }

        public string RootId
        {
            get
            {
                return _rootId;
            }

            set
            {
                if (_rootId != value)
                {
                    _rootId = value;
                }
            }
        }

        protected override string GetExtraAuthParam()
        {
            // Appended to the authorization request so the sign-in page asks the user to pick an
            // account.
            return "&prompt=select_account";
        }

        /// <summary>
        /// Explicit interface implementations route ICloudService Login and Logout to the
        /// OAuth2Service base methods.
        /// </summary>
        Task ICloudService.Login()
        {
            return base.Login();
        }

        Task ICloudService.Logout()
        {
            return base.Logout();
        }
    }
}
