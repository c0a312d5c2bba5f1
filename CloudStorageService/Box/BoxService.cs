/*
 * Implements the cloud service for Box on top of OAuth2Service and sends refresh-token revocation
 * to BoxOAuth2. Account details are cached in `_accountInfo` by whichever of GetAccountInfo,
 * GetQuota or GetMaxUploadSize first gets a user record. GetAccountInfo answers from that cache
 * afterwards, while the quota and upload-size calls always query and fill the cache only when it
 * is empty. Only the root known folder is supported, and entries fetched by id start unloaded with
 * no parent.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using CloudStorageService.OAuth2;

namespace CloudStorageService.Box
{
    class BoxService : OAuth2Service, ICloudService, IEDPService
    {
        /// <summary>
        /// Null until the first successful account request; nothing in this class clears it.
        /// </summary>
        CloudAccountInfo? _accountInfo;

        public BoxService(IAuthHandler authHandler, OAuth2Config config)
            : base(authHandler, config)
        {
        }

        protected override Task RevokeRefreshToken(string clientId, string secret, string refreshToken)
        {
            return BoxOAuth2.RevokeRefreshToken(clientId, secret, refreshToken);
        }

        public CloudCapability GetCapability()
        {
            return CloudCapability.EDP;
        }

        public KnownFolderKey SupportedFolders
        {
            get
            {
                return KnownFolderKey.None;
            }
        }

        public Task<CloudAccountInfo> GetAccountInfo()
        {
            // Once cached, this returns a completed task without any request.
            if (_accountInfo != null)
            {
                return Task<CloudAccountInfo>.Factory.CompletedTask(_accountInfo.Value);
            }
            return Task<CloudAccountInfo>.Factory.StartNewTCS((tcs) =>
            {
                BoxAPI.GetAccountInfo(this).ContinueWithTCS(tcs, (userStatus) =>
                {
                    // countryId takes the user's timezone, and accountType falls back to the type
                    // field when role is null.
                    _accountInfo = new CloudAccountInfo()
                    {
                        userName = userStatus.name,
                        email = userStatus.email,
                        userId = userStatus.id,
                        countryId = userStatus.timezone,
                        groupName = string.Empty,
                        accountType = userStatus.role ?? userStatus.type
                    };
                    tcs.SetResult(_accountInfo.Value);
                });
            });
        }

        public Task<ICloudFolder> GetKnownFolder(KnownFolderKey key)
        {
            ICloudFolder folder;
            switch (key)
            {
                case KnownFolderKey.Root:
                    // Root is the folder id "0", with no name and no parent, so its capabilities
                    // are Delete and CreateSharedLink.
                    folder = new BoxFolder("0", null, null, this);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("key", key, "Not supported KnownFolderKey");
            }
            // A folder that is not yet loaded is loaded before it is returned, so callers receive
            // populated fields.
            if (folder.Loaded)
            {
                return Task<ICloudFolder>.Factory.CompletedTask(folder);
            }
            return Task<ICloudFolder>.Factory.StartNewTCS((tcs) =>
            {
                folder.Load().ContinueWithTCS(tcs, () =>
                {
                    tcs.SetResult(folder);
                });
            });
        }

        public ICloudFile GetFileById(string fileId, string filename = null)
        {
            // Makes no request; the file starts unloaded with no parent folder.
            return new BoxFile(fileId, filename, null, this);
        }


        public ICloudFolder GetFolderById(string folderId, string foldername = null)
        {
            // Makes no request; the folder has no parent, so its capabilities follow the
            // parentless branch.
            return new BoxFolder(folderId, foldername, null, this);
        }

        public Task<CloudQuota> GetQuota()
        {
            return Task<CloudQuota>.Factory.StartNewTCS((tcs) =>
            {
                BoxAPI.GetAccountInfo(this).ContinueWithTCS(tcs, (userStatus) =>
                {
                    if (!_accountInfo.HasValue)
                    {
                        _accountInfo = new CloudAccountInfo()
                        {
                            userName = userStatus.name,
                            email = userStatus.email,
                            userId = userStatus.id,
                            countryId = userStatus.timezone,
                            groupName = string.Empty,
                            accountType = userStatus.role ?? userStatus.type
                        };
                    }
                    // A negative value is clamped to zero. For example, 10 units of space with 12
                    // used gives -2, which is reported as 0.
                    long available = userStatus.spaceAmount - userStatus.spaceUsed;
                    tcs.SetResult(new CloudQuota()
                    {
                        available = available > 0 ? available : 0,
                        total = userStatus.spaceAmount,
                        used = userStatus.spaceUsed
                    });
                });
            });
        }

        public Task<long> GetMaxUploadSize()
        {
            return Task<long>.Factory.StartNewTCS((tcs) =>
            {
                BoxAPI.GetAccountInfo(this).ContinueWithTCS(tcs, (userStatus) =>
                {
                    if (!_accountInfo.HasValue)
                    {
                        _accountInfo = new CloudAccountInfo()
                        {
                            userName = userStatus.name,
                            email = userStatus.email,
                            userId = userStatus.id,
                            countryId = userStatus.timezone,
                            groupName = string.Empty,
                            accountType = userStatus.role ?? userStatus.type
                        };
                    }
                    // Always fetched fresh, even when account info is already cached.
                    tcs.TrySetResult(userStatus.maxUploadSize);
                });
            });

        }

        public string GetDomain(ICloudEntry cloudEntry)
        {
            // The entry argument is ignored, so every entry gets the host of BoxAPI.UserURL.
            return new Uri(BoxAPI.UserURL).Host;
        }

        /// <summary>
        /// The explicit interface implementations forward Login and Logout to the OAuth2Service
        /// base.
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
