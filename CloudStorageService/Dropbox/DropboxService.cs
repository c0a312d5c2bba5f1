/*
 * Dropbox implementation of the cloud service interface on top of the shared OAuth2 service. It
 * reports capabilities and supported folders, and maps account and space-usage replies to
 * CloudAccountInfo and CloudQuota. It hands out root, folder and file objects that carry this
 * service for their API calls. Login and Logout go to the OAuth2 base through explicit interface
 * members.
 */
using CloudStorageService.OAuth2;
using System;
using System.Threading.Tasks;
namespace CloudStorageService.Dropbox
{
    internal class DropboxService : OAuth2Service, ICloudService, IEDPService
    {
        public DropboxService(IAuthHandler handler, OAuth2Config config)
            : base(handler, config)
        {
        }

        public CloudCapability GetCapability()
        {
            return CloudCapability.MaxUploadSize | CloudCapability.Quota;
        }

        public KnownFolderKey SupportedFolders
        {
            get
            {
                return KnownFolderKey.Root | KnownFolderKey.Personal;
            }
        }

        public Task<CloudAccountInfo> GetAccountInfo()
        {
            return Task<CloudAccountInfo>.Factory.StartNewTCS((tcs) =>
            {
                DropboxAPI.AccountInfo(this).ContinueWithTCS(tcs, (userInfo) =>
                  {
                      tcs.SetResult(new CloudAccountInfo
                      {
                          userName = userInfo.name.displayName,
                          email = userInfo.email,
                          countryId = userInfo.country,
                          groupName = string.Empty,
                          accountType = string.Empty,
                          userId = userInfo.accountId
                      });
                  });
            });
        }

        public Task<ICloudFolder> GetKnownFolder(KnownFolderKey key)
        {
            ICloudFolder root;
            // Root and Personal both give a new root folder with an empty path. Friends, Music and
            // Photos throw NotImplementedException synchronously, and any other key throws
            // ArgumentOutOfRangeException.
            switch (key)
            {
                case KnownFolderKey.Root:
                case KnownFolderKey.Personal:
                    root = new DropboxRootFolder(string.Empty, null, this);
                    break;
                case KnownFolderKey.Friends:
                    throw new NotImplementedException();
                case KnownFolderKey.Music:
                    throw new NotImplementedException();
                case KnownFolderKey.Photos:
                    throw new NotImplementedException();
                default:
                    throw new ArgumentOutOfRangeException("key", key, "Not supported KnownFolderKey");
            }
            return Task<ICloudFolder>.Factory.CompletedTask(root);
        }

        public ICloudFile GetFileById(string fileId, string filename = null)
        {
            // No network call is made; the file starts with only its id, an optional name and no
            // parent.
            return new DropboxFile(fileId, filename, null, this);
        }

        public ICloudFolder GetFolderById(string folderId, string foldername = null)
        {
            // Any id without a colon returns the root, and the given folder name is then ignored.
            if (DropboxRootFolder.IsRootFolder(folderId))
            {
                return new DropboxRootFolder(string.Empty, null, this);
            }
            return new DropboxFolder(folderId, foldername, null, this);
        }

        public Task<CloudQuota> GetQuota()
        {
            return Task<CloudQuota>.Factory.StartNewTCS((tcs) =>
            {
                DropboxAPI.SpaceUsage(this).ContinueWithTCS(tcs, (spaceUsage) =>
                {
                    long used;
                    // For a "team" allocation, the used figure comes from the allocation object;
                    // otherwise it is the account's own used value.
                    if (spaceUsage.allocation.tag == "team")
                    {
                        used = spaceUsage.allocation.used;
                    }
                    else
                    {
                        used = spaceUsage.used;
                    }

                    // A negative remainder is reported as zero. For example, allocated 2000 and
                    // used 2500 give available 0, total 2000 and used 2500.
                    long available = spaceUsage.allocation.allocated - used;

                    tcs.SetResult(new CloudQuota
                    {
                        available = available > 0 ? available : 0,
                        total = spaceUsage.allocation.allocated,
                        used = used
                    });
                });
            });
        }

        public Task<long> GetMaxUploadSize()
        {
            // Fixed cap of 375809638400 bytes, which is 350 × 1024³, or 350 GiB.
            return Task<long>.Factory.CompletedTask(375809638400L);
        }
        protected override string GetExtraAuthParam()
        {
            // Appended to the authorize request. token_access_type=offline asks Dropbox for a
            // refresh token, and force_reapprove=true makes the user approve again.
            return "&token_access_type=offline&force_reapprove=true";
        }

        public string GetDomain(ICloudEntry cloudEntry)
        {
            // Always returns "content.dropboxapi.com", whatever entry is passed.
            return new Uri("https://content.dropboxapi.com/2").Host;
        }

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
