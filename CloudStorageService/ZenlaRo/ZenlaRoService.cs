/*
 * Cloud service for the ZenlaRo provider that offers only a root folder. Sign-in keeps the user's
 * email and password, joined as "email|password", in the auth handler's RefreshToken slot and
 * turns them into an access token plus an end time held in this object. Login tries the stored
 * credentials and falls back to the login form. HttpExecute hands each API call a request carrying
 * a live token, signing in again first when the token has run out. Account info, quota and upload
 * limit each come from their own GetUserInfo request.
 */
using PackageServiceCore.CloudStorageCommon;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.ZenlaRo
{
    internal class ZenlaRoService : ICloudService, IEDPService
    {
        private readonly IAuthHandler _authHandler;
        private string _accessToken;
        /// <summary>
        /// Set only by SignIn, one minute before the server's expiry; Logout clears the token but
        /// leaves this value.
        /// </summary>
        private DateTime _accessTokenEnd;

        public ZenlaRoService(IAuthHandler authHandler)
        {
            _authHandler = authHandler;
        }

        public KnownFolderKey SupportedFolders { get { return KnownFolderKey.Root; } }

        // The stored credentials (email|password) sign in silently; the login form is shown when there are none or they are refused.
        public Task Login()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                // The same form path serves two cases: no stored credentials, and stored
                // credentials that SignIn refuses.
                var showAuth = SynchronizationContextDispatcher.CreateAction((Action<TaskCompletionSource<VoidTaskResult>>)ShowAuth);

                string credentials = _authHandler.RefreshToken;
                if (credentials == null)
                {
                    showAuth(tcs);
                    return;
                }

                SignIn(credentials, CancellationToken.None).ContinueWithTCSTask(tcs, task =>
                {
                    switch (task.Status)
                    {
                        case TaskStatus.RanToCompletion:
                            tcs.TrySetResult();
                            break;
                        case TaskStatus.Faulted:
                            // Reading Exception marks the fault as observed, so the task is not
                            // reported as an unobserved exception; the error itself is dropped and
                            // the form is shown instead.
                            var _ = task.Exception;
                            showAuth(tcs);
                            break;
                        case TaskStatus.Canceled:
                            tcs.TrySetCanceled();
                            break;
                    }
                });
            });
        }

        public Task Logout()
        {
            // With both cleared, the next HttpExecute finds no token and no credentials and fails
            // with CloudUnauthorizedAccessException until Login runs again.
            _authHandler.RefreshToken = null;
            _accessToken = null;
            return Task.Factory.CompletedTask();
        }

        public CloudCapability GetCapability()
        {
            return CloudCapability.EDP | CloudCapability.MaxUploadSize | CloudCapability.Quota;
        }

        public Task<CloudAccountInfo> GetAccountInfo()
        {
            return Task<CloudAccountInfo>.Factory.StartNewTCS(tcs =>
            {
                // No user info is cached, so each call costs one request.
                ZenlaRoAPI.GetUserInfo(this).ContinueWithTCS(tcs, userInfo =>
                {
                    tcs.TrySetResult(new CloudAccountInfo
                    {
                        userName = userInfo.email,
                        email = userInfo.email,
                        userId = string.Empty,
                        countryId = string.Empty,
                        groupName = string.Empty,
                        accountType = userInfo.accountType,
                    });
                });
            });
        }

        public Task<ICloudFolder> GetKnownFolder(KnownFolderKey key)
        {
            // Any key but Root is thrown at the call rather than returned as a faulted task.
            if (key != KnownFolderKey.Root)
                throw new ArgumentOutOfRangeException("key", key, "Not supported KnownFolderKey");

            return Task<ICloudFolder>.Factory.CompletedTask(new ZenlaRoFolder("ZenlaRo", this));
        }

        public ICloudFile GetFileById(string fileId, string filename = null)
        {
            return new ZenlaRoFile(fileId, filename, this);
        }

        public ICloudFolder GetFolderById(string folderId, string foldername = null)
        {
            return new ZenlaRoFolder(folderId, this);
        }

        public Task<CloudQuota> GetQuota()
        {
            return Task<CloudQuota>.Factory.StartNewTCS(tcs =>
            {
                ZenlaRoAPI.GetUserInfo(this).ContinueWithTCS(tcs, userInfo =>
                {
                    tcs.TrySetResult(new CloudQuota
                    {
                        total = userInfo.totalSpace,
                        used = userInfo.usedSpace,
                        available = Math.Max(0, userInfo.totalSpace - userInfo.usedSpace),
                    });
                });
            });
        }

        public Task<long> GetMaxUploadSize()
        {
            return Task<long>.Factory.StartNewTCS(tcs =>
            {
                ZenlaRoAPI.GetUserInfo(this).ContinueWithTCS(tcs, userInfo => tcs.TrySetResult(userInfo.maxUpload));
            });
        }

        public string GetDomain(ICloudEntry cloudEntry)
        {
            // Only the host name of the API address, without scheme, port or path, whatever entry
            // is passed.
            return new Uri(ZenlaRoAPI.URL).Host;
        }

        // Runs action with a request that carries a valid access token, signing in again from the stored credentials
        // when the token has less than a minute left.
        internal Task<T> HttpExecute<T>(string url, Action<TaskCompletionSource<T>, HttpWebRequest> action)
        {
            return Task<T>.Factory.StartNewTCS(tcs =>
            {
                // _accessTokenEnd already lies a minute before the real expiry, so a token in its
                // last minute is renewed instead of used.
                if (_accessToken != null && DateTime.UtcNow < _accessTokenEnd)
                {
                    action(tcs, ZenlaRoAPI.CreateHttp(url, _accessToken));
                    return;
                }

                string credentials = _authHandler.RefreshToken;
                if (credentials == null)
                {
                    tcs.TrySetException(new CloudUnauthorizedAccessException());
                    return;
                }

                // The request is built only after SignIn has stored the new token, so CreateHttp
                // reads the fresh _accessToken.
                SignIn(credentials, CancellationToken.None).ContinueWithTCS(tcs, () => action(tcs, ZenlaRoAPI.CreateHttp(url, _accessToken)));
            });
        }

        private Task SignIn(string credentials, CancellationToken cancellationToken)
        {
            // Split with a count of 2 cuts at the first '|' only: "name|x|y" gives the email
            // "name" and the password "x|y". The credentials need at least one '|'.
            var elems = credentials.Split(new[] { '|' }, 2);
            return Task.Factory.StartNewTCS(tcs =>
            {
                ZenlaRoAPI.Login(elems[0], elems[1], cancellationToken).ContinueWithTCS(tcs, authorizationInfo =>
                {
                    _accessToken = authorizationInfo.accessToken;
                    // expiresTimestamp is Unix seconds as text, and long.Parse throws on anything
                    // else. A stamp of T seconds gives an end time of T minus 60 seconds, in UTC
                    // to match the DateTime.UtcNow check in HttpExecute.
                    _accessTokenEnd = DateTimeOffset.FromUnixTimeSeconds(long.Parse(authorizationInfo.expiresTimestamp)).UtcDateTime.AddSeconds(-60);
                    tcs.TrySetResult();
                });
            });
        }

        private void ShowAuth(TaskCompletionSource<VoidTaskResult> tcs)
        {
            _authHandler.DialogAuthenticate(LoginWithEmailAndPassword).ContinueWithTCS(tcs, credentials =>
            {
                // The stored string is the one LoginWithEmailAndPassword returns, so later Login
                // and HttpExecute calls can sign in without the form.
                _authHandler.RefreshToken = credentials;
                tcs.TrySetResult();
            });
        }

        // loginData: email and password
        private Task<string> LoginWithEmailAndPassword(string[] loginData, CancellationToken cancellationToken)
        {
            return Task<string>.Factory.StartNewTCS(tcs =>
            {
                // Expects exactly two strings, email first, then password.
                if (loginData == null || loginData.Length != 2)
                    throw new ArgumentException();

                string credentials = loginData[0] + "|" + loginData[1];
                // The joined credentials are returned only after SignIn has succeeded with them.
                SignIn(credentials, cancellationToken).ContinueWithTCS(tcs, () => tcs.TrySetResult(credentials));
            });
        }
    }
}
