/*
 * Implements the SugarSync cloud service: login and logout, caching of the access token, and
 * account, quota and known-folder queries. Login and ShowAuth turn a stored or freshly entered
 * refresh token into an access token plus the account's top collection URLs. They keep these in
 * fields and also serialize them into the IShareData blob through WriteShareData. Every
 * authenticated call goes through AccessTokenTask: it reloads that blob with CheckAccessToken,
 * refreshes the token under an exclusive lock once its tick window has passed, and only then runs
 * the request with the current token.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService.Utility;

namespace CloudStorageService.SugarSync
{
    class SugarSyncService : ICloudService, IEDPService
    {
        private readonly IAuthHandler _authHandler;
        private readonly SugarSyncConfig _config;
        /// <summary>
        /// Together with the tick window below, this is a cache of the shared blob;
        /// CheckAccessToken overwrites it from share data before each use.
        /// </summary>
        private string _accessToken;
        private int _tokenValidStart;
        /// <summary>
        /// Token validity is kept as an Environment.TickCount window [start, end), not as
        /// wall-clock time.
        /// </summary>
        private int _tokenValidEnd;
        /// <summary>
        /// Holds the account's special folder URLs; GetKnownFolder derives folder ids from them.
        /// </summary>
        internal TopCollectionsURL _topCollectionsURL;

        public static SugarSyncConfig CreateConfig(string applicationId, string accessKeyId, string privateAccessKey)
        {
            return new SugarSyncConfig(applicationId, accessKeyId, privateAccessKey);
        }

        public SugarSyncService(IAuthHandler authHandler, SugarSyncConfig config)
        {
            _authHandler = authHandler;
            _config = config;
            _topCollectionsURL = new TopCollectionsURL();
        }

        #region Authentication
        public Task Login()
        {
            // The first argument to AcquireShareDataTCS is true on every path that writes token
            // state and false only in AccessTokenTask's read path.
            return Task.Factory.StartNewTCS(tcs =>
            {
                Action<TaskCompletionSource<VoidTaskResult>> showAuthAction =
                    SynchronizationContextDispatcher.CreateAction<TaskCompletionSource<VoidTaskResult>>(ShowAuth);

                // Share data is acquired before the refresh token is read and kept until the new
                // token has been written back.
                _authHandler.AcquireShareDataTCS(                    
                    true, tcs,
                    shareData =>
                    {
                        string refreshToken = _authHandler.RefreshToken;
                        // A stored refresh token is tried silently first; only when there is none,
                        // or the refresh fails, is the login dialog shown.
                        if (refreshToken != null)
                        {
                            GetOAuthToken(refreshToken).ContinueWithTCSTask(tcs, task =>
                            {
                                switch (task.Status)
                                {
                                    case TaskStatus.RanToCompletion:
                                        var oauthToken = task.Result;
                                        _authHandler.RefreshToken = refreshToken;

                                        _accessToken = oauthToken.accessToken;
                                        _topCollectionsURL = oauthToken.topCollectionsURL;
                                        _tokenValidStart = Environment.TickCount;
                                        // 3,300,000 ticks of Environment.TickCount are 3,300
                                        // seconds, so the cached token is treated as valid for 55
                                        // minutes from now.
                                        _tokenValidEnd = _tokenValidStart + 3300000;

                                        // Write args
                                        WriteShareData(shareData, _accessToken, _topCollectionsURL,
                                            _tokenValidStart, _tokenValidEnd);
                                        // Disposed before completing tcs, so the shared data is
                                        // released before any continuation on the login task runs.
                                        shareData.SafeDispose();

                                        // Return result
                                        tcs.TrySetResult();
                                        break;

                                    case TaskStatus.Faulted:
                                        // A failed refresh falls back to the interactive login;
                                        // the share data is released first, because ShowAuth
                                        // acquires it again itself.
                                        shareData.SafeDispose();
                                        showAuthAction(tcs);
                                        break;

                                    case TaskStatus.Canceled:
                                        shareData.SafeDispose();
                                        tcs.TrySetCanceled();
                                        break;
                                }
                            });
                        }
                        else
                        {
                            shareData.SafeDispose();
                            showAuthAction(tcs);
                        }
                    });
            });
        }

        /// <summary>
        /// Exchanges a refresh token for an access token, then uses that token to fetch the top
        /// collection URLs; the two results are returned together.
        /// </summary>
        private Task<OAuthToken> GetOAuthToken(string refreshToken)
        {
            return Task<OAuthToken>.Factory.StartNewTCS(tcs =>
            {
                SugarSyncAPI.GetAccessToken(
                    _config.accessKeyId,
                    _config.privateAccessKey,
                    refreshToken).ContinueWithTCS(tcs, accessToken =>
                    {
                        GetTopCollectionsURL(accessToken).ContinueWithTCS(tcs,
                            topCollectionsURL =>
                            {
                                OAuthToken o = new OAuthToken
                                {
                                    accessToken = accessToken,
                                    topCollectionsURL = topCollectionsURL
                                };

                                tcs.TrySetResult(o);
                            });
                    });
            });
        }

        /// <summary>
        /// Unlike Login, the share data is acquired only after the dialog and both network calls
        /// finish, so it is not held while the user types.
        /// </summary>
        private void ShowAuth(TaskCompletionSource<VoidTaskResult> tcs)
        {
            // The dialog calls LoginWithUsernameAndPassword with what the user enters and yields a
            // refresh token.
            _authHandler.DialogAuthenticate(LoginWithUsernameAndPassword).ContinueWithTCS(tcs, refreshToken =>
            {
                GetOAuthToken(refreshToken).ContinueWithTCS(tcs, oauthToken =>
                {
                    _authHandler.AcquireShareDataTCS(
                        true, tcs,
                        shareData =>
                        {
                            _authHandler.RefreshToken = refreshToken;

                            _accessToken = oauthToken.accessToken;
                            _topCollectionsURL = oauthToken.topCollectionsURL;
                            _tokenValidStart = Environment.TickCount;
                            _tokenValidEnd = _tokenValidStart + 3300000;

                            // Write args
                            WriteShareData(shareData, _accessToken, _topCollectionsURL,
                                _tokenValidStart, _tokenValidEnd);
                            shareData.SafeDispose();

                            // Return result
                            tcs.TrySetResult();
                        });
                });
            });
        }

        private Task<string> LoginWithUsernameAndPassword(string[] loginData, CancellationToken cancellationToken)
        {
            // Expects exactly { username, password }; any other shape throws at once instead of
            // returning a faulted task.
            if (loginData == null || loginData.Length != 2)
                throw new ArgumentException();
            string username = loginData[0];
            string password = loginData[1];

            return SugarSyncAPI.GetRefreshToken(username, password, _config.applicationId, _config.accessKeyId, _config.privateAccessKey);
        }

        public Task Logout()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                // Clears the refresh token, access token, URLs and tick window, then writes the
                // null token, which WriteShareData stores as an empty blob, so every reader then
                // sees no valid token.
                _authHandler.AcquireShareDataTCS(true, tcs,
                    shareData =>
                    {
                        _authHandler.RefreshToken = null;

                        _accessToken = null;
                        _topCollectionsURL.deletedItemsUrl = null;
                        _topCollectionsURL.magicBriefcaseUrl = null;
                        _topCollectionsURL.mobilePhotosUrl = null;
                        _topCollectionsURL.syncfoldersUrl = null;
                        _topCollectionsURL.webArchiveUrl = null;
                        _tokenValidStart = 0;
                        _tokenValidEnd = 0;

                        WriteShareData(shareData, _accessToken, _topCollectionsURL,
                            _tokenValidStart, _tokenValidEnd);
                        shareData.SafeDispose();

                        tcs.TrySetResult();
                    });
            });
        }
        #endregion

        /// <summary>
        /// Runs action with a valid access token, refreshing it first when needed; the share data
        /// stays held until the action's task completes.
        /// </summary>
        private Task<T> AccessTokenTask<T>(
            Action<TaskCompletionSource<T>, string> action)
        {
            return Task<T>.Factory.StartNewTCS(tcs =>
            {
                _authHandler.AcquireShareDataTCS(false, tcs, shareData =>
                {
                    // The cheap path: the token loaded from shared data is still inside its
                    // window.
                    if (CheckAccessToken(shareData))
                    {
                        AccessTokenExecute(shareData, tcs, action);
                    }
                    else
                    {                        
                        // The token is missing or expired, so the lock is raised to exclusive
                        // before refreshing.
                        shareData.SafeLockExclusive().ContinueWithShareDataTCS(shareData, tcs, directUpgrade =>
                        {
                            // When the upgrade was not direct, the token is read and checked
                            // again; if it is now valid, no refresh is made.
                            if (directUpgrade || !CheckAccessToken(shareData))
                            {
                                string refreshToken = _authHandler.RefreshToken;
                                if (refreshToken != null)
                                {
                                    GetOAuthToken(refreshToken).ContinueWithShareDataTCS(shareData, tcs, oauthToken =>
                                    {
                                        _authHandler.RefreshToken = refreshToken;

                                        _accessToken = oauthToken.accessToken;
                                        _topCollectionsURL = oauthToken.topCollectionsURL;
                                        _tokenValidStart = Environment.TickCount;
                                        _tokenValidEnd = _tokenValidStart + 3300000;

                                        WriteShareData(shareData, _accessToken, _topCollectionsURL,
                                            _tokenValidStart, _tokenValidEnd);

                                        shareData.SafeUnlockExclusive();
                                        // The exclusive lock is dropped before the action runs,
                                        // but the share data itself stays held until
                                        // AccessTokenExecute disposes it.
                                        AccessTokenExecute(shareData, tcs, action);
                                    });
                                }
                                else
                                {
                                    shareData.SafeDispose();
                                    // Without a refresh token there is no way to get a new access
                                    // token silently, so callers get an unauthorized error instead
                                    // of a login prompt.
                                    tcs.TrySetException(new CloudUnauthorizedAccessException());
                                }
                            }
                            else
                            {
                                shareData.SafeUnlockExclusive();
                                AccessTokenExecute(shareData, tcs, action);
                            }
                        });
                    }
                });
            });
        }

        /// <summary>
        /// Has a side effect: it loads the access token, URLs and tick window from share data into
        /// the fields before checking them.
        /// </summary>
        private bool CheckAccessToken(IShareData shareData)
        {
            ReadShareData(shareData, ref _accessToken, ref _topCollectionsURL,
                ref _tokenValidStart, ref _tokenValidEnd);

            if (_accessToken != null)
            {
                int ticks = Environment.TickCount;
                // The subtraction form survives TickCount wrapping past int.MaxValue. With start =
                // int.MaxValue - 1,000, end wraps negative, yet ticks = start + 10 gives ticks -
                // start = 10 and ticks - end = -3,299,990, so the token still counts as valid.
                return ticks - _tokenValidStart >= 0 && ticks - _tokenValidEnd < 0;
            }
            return false;
        }

        private void AccessTokenExecute<T>(
            IShareData shareData,
            TaskCompletionSource<T> tcs,
            Action<TaskCompletionSource<T>, string> action)
        {
            // The action gets its own TCS so that, whatever its outcome, the share data is
            // disposed before the result is copied to the caller's tcs.
            Task<T>.Factory.StartNewTCS(
                tcs1 => action.Invoke(tcs1, _accessToken)).ContinueWithTCSTask(tcs, task =>
                {
                    shareData.SafeDispose();
                    task.TransferToTCS(tcs);
                });
        }

        internal Task<T> HttpExecute<T>(
            string uri,
            Action<TaskCompletionSource<T>, HttpWebRequest> action)
        {
            return HttpExecute(new Uri(uri), action);
        }

        internal Task<T> HttpExecute<T>(
            Uri uri,
            Action<TaskCompletionSource<T>, HttpWebRequest> action)
        {
            // The request is created inside the token-checked action, so it always carries the
            // token that was current after any refresh.
            return AccessTokenTask<T>((tcs, accessToken) => action(tcs, SugarSyncAPI.CreateHttp(uri, accessToken)));
        }

        /// <summary>
        /// A null shareData or null Data leaves the fields unchanged. An empty blob, a read error,
        /// or a blob with trailing bytes clears the token and the window, though the URL fields may
        /// keep any values already read.
        /// </summary>
        private static void ReadShareData(
            IShareData shareData,
            ref string accessToken,
            ref TopCollectionsURL topCollectionsURL,
            ref int tokenValidStart,
            ref int tokenValidEnd)
        {
            if (shareData == null)
            {
                return;
            }

            byte[] shareDataBytes = shareData.Data;
            if (shareDataBytes == null)
            {
                return;
            }

            if (shareDataBytes != null && shareDataBytes.Length > 0)
            {
                try
                {
                    using (var ms = new MemoryStream(shareDataBytes))
                    using (var br = new BinaryReader(ms))
                    {
                        // The read order must match WriteShareData exactly: token, five URLs, then
                        // the start and end ticks.
                        accessToken = br.ReadString();
                        topCollectionsURL.syncfoldersUrl = br.ReadString();
                        topCollectionsURL.deletedItemsUrl = br.ReadString();
                        topCollectionsURL.magicBriefcaseUrl = br.ReadString();
                        topCollectionsURL.webArchiveUrl = br.ReadString();
                        topCollectionsURL.mobilePhotosUrl = br.ReadString();

                        tokenValidStart = br.ReadInt32();
                        tokenValidEnd = br.ReadInt32();

                        // The blob is accepted only if it ends exactly after the last field; extra
                        // bytes mark it as a different layout.
                        if (ms.Position == ms.Length)
                        {
                            return;
                        }
                    }
                }
                catch { }
            }

            accessToken = null;
            tokenValidStart = 0;
            tokenValidEnd = 0;
        }

        private static void WriteShareData(
            IShareData shareData,
            string accessToken, 
            TopCollectionsURL topCollectionsURL,
            int tokenValidStart,
            int tokenValidEnd)
        {
            if (shareData == null)
            {
                return;
            }

            // A null token is stored as an empty array, which ReadShareData treats as "no token".
            if (accessToken != null)
            {
                try
                {
                    using (var ms = new MemoryStream())
                    using (var bw = new BinaryWriter(ms))
                    {
                        bw.Write(accessToken);
                        // BinaryWriter.Write throws on a null string, so a missing URL makes the
                        // write fail, and the catch below stores an empty blob instead.
                        bw.Write(topCollectionsURL.syncfoldersUrl);
                        bw.Write(topCollectionsURL.deletedItemsUrl);
                        bw.Write(topCollectionsURL.magicBriefcaseUrl);
                        bw.Write(topCollectionsURL.webArchiveUrl);
                        bw.Write(topCollectionsURL.mobilePhotosUrl);
                        bw.Write(tokenValidStart);
                        bw.Write(tokenValidEnd);

                        shareData.Data = ms.ToArray();

                        return;
                    }
                }
                catch { }
            }

            shareData.Data = new byte[0];
        }

        public CloudCapability GetCapability()
        {
            // Only uploading files and creating folders are reported.
            return CloudCapability.UploadFileCapability
                | CloudCapability.CreateFolderCapability
                ;
        }

        public KnownFolderKey SupportedFolders
        {
            get
            {
                // Matches the keys GetKnownFolder handles, except None, which GetKnownFolder also
                // accepts as the root.
                return KnownFolderKey.RootFolder |
                    KnownFolderKey.AppRootFolder |
                    KnownFolderKey.TrashFolder |
                    KnownFolderKey.PhotoAlbumFolder |
                    KnownFolderKey.ArchiveFolder;
            }
        }

        public Task<CloudAccountInfo> GetAccountInfo()
        {
            return Task<CloudAccountInfo>.Factory.StartNewTCS(tcs =>
            {
                SugarSyncAPI.GetAccountInfo(this).ContinueWithTCS(tcs, userStatus =>
                {
                    // The API's nickname becomes the display name and its userName becomes the
                    // email; the fields the API does not supply are empty strings, not null.
                    tcs.TrySetResult(new CloudAccountInfo
                    {
                        userName = userStatus.nickname,
                        email = userStatus.userName,
                        countryId = String.Empty,
                        groupName = String.Empty,
                        accountType = String.Empty,
                        userId = String.Empty
                    });
                });
            });
        }

        public Task<ICloudFolder> GetKnownFolder(KnownFolderKey key)
        {
            switch (key)
            {
                case KnownFolderKey.RootFolder:
                case KnownFolderKey.None:
                    // Root and None map to the fixed folder id "0"; no request is made, but the
                    // token check still runs.
                    return AccessTokenTask<ICloudFolder>((tcs, accessToken) =>
                        tcs.TrySetResult(new SugarSyncFolder("0", null, null, this)));

                case KnownFolderKey.TrashFolder:
                    // Run through AccessTokenTask so that _topCollectionsURL is reloaded from
                    // share data, or refreshed, before its id is extracted.
                    return AccessTokenTask<ICloudFolder>((tcs, accessToken) =>
                        tcs.TrySetResult(new SugarSyncFolder(SugarSyncAPI.ExtractId(_topCollectionsURL.deletedItemsUrl), null, null, this)));

                case KnownFolderKey.PhotoAlbumFolder:
                    return AccessTokenTask<ICloudFolder>((tcs, accessToken) =>
                        tcs.TrySetResult(new SugarSyncFolder(SugarSyncAPI.ExtractId(_topCollectionsURL.mobilePhotosUrl), null, null, this)));

                case KnownFolderKey.ArchiveFolder:
                    return AccessTokenTask<ICloudFolder>((tcs, accessToken) =>
                        tcs.TrySetResult(new SugarSyncFolder(SugarSyncAPI.ExtractId(_topCollectionsURL.webArchiveUrl), null, null, this)));

                case KnownFolderKey.AppRootFolder:
                    return AccessTokenTask<ICloudFolder>((tcs, accessToken) =>
                        tcs.TrySetResult(new SugarSyncFolder(SugarSyncAPI.ExtractId(_topCollectionsURL.magicBriefcaseUrl), null, null, this)));

                default:
                    throw new ArgumentOutOfRangeException("key", key, "Not supported KnownFolderKey");
            }
        }

        public ICloudFile GetFileById(string fileId, string filename = null)
        {
            // Only wraps the id; nothing is fetched and the id is not checked here.
            return new SugarSyncFile(fileId, filename, null, this);
        }

        public ICloudFolder GetFolderById(string folderId, string foldername = null)
        {
            return new SugarSyncFolder(folderId, foldername, null, this);
        }

        public Task<CloudQuota> GetQuota()
        {
            return Task<CloudQuota>.Factory.StartNewTCS(tcs =>
            {
                SugarSyncAPI.GetAccountInfo(this).ContinueWithTCS(tcs, userStatus =>
                {
                    // The subtraction is clamped at zero, for example limit 5,000 and usage 6,000
                    // give -1,000, which is reported as 0 available.
                    long available = userStatus.quota.limit - userStatus.quota.usage;
                    tcs.TrySetResult(new CloudQuota
                    {
                        available = available > 0L ? available : 0L,
                        total = userStatus.quota.limit,
                        used = userStatus.quota.usage
                    });
                });
            });
        }

        /// <summary>
        /// Takes the token explicitly because it runs during login, before the service fields hold
        /// a usable token.
        /// </summary>
        private Task<TopCollectionsURL> GetTopCollectionsURL(string accessToken)
        {
            return Task<TopCollectionsURL>.Factory.StartNewTCS(tcs =>
            {
                SugarSyncAPI.GetAccountInfo(accessToken).ContinueWithTCS(tcs, userStatus =>
                {
                    TopCollectionsURL topCollectionsURL = new TopCollectionsURL
                    {
                        deletedItemsUrl = userStatus.deletedItemsUrl,
                        magicBriefcaseUrl = userStatus.magicBriefcaseUrl,
                        mobilePhotosUrl = userStatus.mobilePhotosUrl,
                        syncfoldersUrl = userStatus.syncfoldersUrl,
                        webArchiveUrl = userStatus.webArchiveUrl
                    };

                    tcs.TrySetResult(topCollectionsURL);
                });
            });
        }

        public Task<Int64> GetMaxUploadSize()
        {
            // A fixed limit of 2^40 bytes, returned as an already completed task.
            return Task<Int64>.Factory.CompletedTask(1099511627776L);
        }

        public string GetDomain(ICloudEntry cloudEntry)
        {
            // The entry is ignored; every entry reports the host of the same fixed API URI.
            return new Uri("https://api.sugarsync.com/").Host;
        }
    }
}
