/*
 * Signs in to CloudMe with a user name and password and keeps the signed-in user's ids. The
 * refresh token it stores is that same "user:password" string, so a later silent login replays it.
 * OnLogin fills the shared state: the token, the user id, the user name and the root id.
 * AccessTokenTask runs a silent login whenever no token is held yet, before it builds any request.
 * Logout clears all of it, including the stored refresh token.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.CloudMe
{
    internal class CloudMeService : ICloudService, IEDPService
    {
        /// <summary>
        /// Holds the refresh token across sessions and runs the sign-in dialog.
        /// </summary>
        readonly IAuthHandler _authHandler;

        internal string _userId;
        internal string _username;
        string _rootId;
        /// <summary>
        /// Null until a login succeeds, and again after Logout. AccessTokenTask tests this field.
        /// </summary>
        string _accessToken;

        internal CloudMeService(IAuthHandler authHandler)
        {
            _authHandler = authHandler;
        }

        public Task Login()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                // A stored credential skips the dialog.
                if (_authHandler.RefreshToken != null)
                {
                    LoginSilent().CompleteWithTCS(tcs);
                }
                else
                {
                    // The dialog calls LoginWithArguments with the typed fields. The string it
                    // yields, the credential itself, is stored as the refresh token.
                    _authHandler.DialogAuthenticate(LoginWithArguments).ContinueWithTCS(tcs, refreshToken =>
                    {
                        _authHandler.RefreshToken = refreshToken;
                        tcs.TrySetResult();
                    });
                }
            });
        }

        // loginData: user name and password; the token is "user:password"
        Task<string> LoginWithArguments(string[] loginData, CancellationToken cancellationToken)
        {
            // Thrown synchronously, before any task exists, when the dialog does not pass exactly
            // two fields.
            if (loginData == null || loginData.Length != 2)
                throw new ArgumentException();

            // For example, the fields "user" and "secret" give the token "user:secret".
            string accessToken = loginData[0] + ":" + loginData[1];
            return Task<string>.Factory.StartNewTCS(tcs =>
            {
                CloudMeAPI.Login(accessToken).ContinueWithTCS(tcs, user =>
                {
                    OnLogin(accessToken, user);
                    tcs.TrySetResult(accessToken);
                });
            });
        }

        Task LoginSilent()
        {
            string refreshToken = _authHandler.RefreshToken;
            // After Logout, or before any login, there is nothing to replay, so the task faults as
            // unauthorized.
            if (refreshToken == null)
                return Task.Factory.FaultedTask(new CloudUnauthorizedAccessException());

            return Task.Factory.StartNewTCS(tcs =>
            {
                CloudMeAPI.Login(refreshToken).ContinueWithTCS(tcs, user =>
                {
                    OnLogin(refreshToken, user);
                    tcs.TrySetResult();
                });
            });
        }

        /// <summary>
        /// Fills the state that GetKnownFolder (root id) and GetAccountInfo (user id) read after
        /// AccessTokenTask.
        /// </summary>
        void OnLogin(string accessToken, UserEnvelope user)
        {
            _accessToken = accessToken;
            _userId = user.body.user.userId;
            _username = user.body.user.username;
            _rootId = user.body.user.rootId;
        }

        public Task Logout()
        {
            _accessToken = null;
            _userId = null;
            _username = null;
            _rootId = null;
            // Clearing the refresh token makes the next AccessTokenTask fail instead of signing in
            // again.
            _authHandler.RefreshToken = null;
            return Task.Factory.CompletedTask();
        }

        internal Task<HttpWebRequest> CreateHttp(string url)
        {
            return AccessTokenTask(accessToken => CloudMeAPI.CreateHttp(url, accessToken));
        }

        internal Task<IExternalUploader> CreateExternalUploader(string url)
        {
            return AccessTokenTask(accessToken => CloudMeAPI.CreateExternalUploader(url, accessToken));
        }

        internal Task<IExternalDownloader> CreateExternalDownloader(string url)
        {
            return AccessTokenTask(accessToken => CloudMeAPI.CreateExternalDownloader(url, accessToken));
        }

        Task<T> AccessTokenTask<T>(Func<string, T> action)
        {
            return Task<T>.Factory.StartNewTCS(tcs =>
            {
                // The first request after construction or Logout triggers a silent login. action
                // then runs with the token that login stored.
                if (_accessToken == null)
                    LoginSilent().ContinueWithTCS(tcs, () => tcs.TrySetResult(action(_accessToken)));
                else
                    tcs.TrySetResult(action(_accessToken));
            });
        }

        public CloudCapability GetCapability()
        {
            return CloudCapability.EDP | CloudCapability.MaxUploadSize | CloudCapability.Quota;
        }

        public KnownFolderKey SupportedFolders
        {
            get { return KnownFolderKey.Root; }
        }

        public Task<CloudAccountInfo> GetAccountInfo()
        {
            return Task<CloudAccountInfo>.Factory.StartNewTCS(tcs =>
            {
                // The token itself is not used here. The call only makes sure _userId has been
                // filled by a login.
                AccessTokenTask(accessToken => _userId).ContinueWithTCS(tcs, userId =>
                {
                    CloudMeAPI.GetAccountInfo(userId, this).ContinueWithTCS(tcs, userEntry =>
                    {
                        var entry = userEntry.body.getUserEntryResponse.entry;
                        tcs.TrySetResult(new CloudAccountInfo
                        {
                            userName = entry.author.name,
                            email = entry.email,
                            userId = entry.userId,
                            groupName = entry.groupId,
                            countryId = string.Empty,
                            accountType = string.Empty
                        });
                    });
                });
            });
        }

        public Task<ICloudFolder> GetKnownFolder(KnownFolderKey key)
        {
            // Thrown synchronously for any key except Root, which matches SupportedFolders.
            if (key != KnownFolderKey.Root)
                throw new ArgumentOutOfRangeException("key", key, "Not supported KnownFolderKey");

            // The root folder is built only after a login, since _rootId comes from it. It has no
            // parent.
            return AccessTokenTask<ICloudFolder>(accessToken => new CloudMeFolder(_rootId, "Cloud Drive", null, this));
        }

        public ICloudFile GetFileById(string fileId, string filename = null)
        {
            return new CloudMeFile(fileId, filename, this);
        }

        public ICloudFolder GetFolderById(string folderId, string foldername = null)
        {
            return new CloudMeFolder(folderId, foldername, this);
        }

        public Task<CloudQuota> GetQuota()
        {
            return Task<CloudQuota>.Factory.StartNewTCS(tcs =>
            {
                CloudMeAPI.GetUserInfo(this).ContinueWithTCS(tcs, user =>
                {
                    // Only the first drive is read. For example, a 10 GB limit with 3 GB used
                    // reports 7 GB available.
                    var drive = user.body.user.drives[0];
                    tcs.TrySetResult(new CloudQuota { total = drive.quotaLimit, used = drive.currentSize, available = drive.quotaLimit - drive.currentSize });
                });
            });
        }

        public Task<long> GetMaxUploadSize()
        {
            return Task<long>.Factory.StartNewTCS(tcs =>
            {
                CloudMeAPI.GetUserInfo(this).ContinueWithTCS(tcs, user => tcs.TrySetResult(user.body.user.drives[0].maxFileSize));
            });
        }

        /// <summary>
        /// The same host is returned for every entry, whatever cloudEntry is.
        /// </summary>
        public string GetDomain(ICloudEntry cloudEntry)
        {
            return new Uri(CloudMeAPI.URL).Host;
        }
    }
}
