/*
 * Implements the cloud service interface for MediaFire around a short-lived access token. Login
 * reuses a stored credential string (email, password and signature joined by '|') to fetch a
 * token. It falls back to the authentication dialog when no string is stored or the fetch fails,
 * and the dialog path stores that string through the auth handler. Every HTTP, download and upload
 * helper goes through AccessTokenTask, which renews the token when it is missing or its window has
 * passed, before the request runs. Account, quota and limit queries map MediaFireAPI results onto
 * the shared result types.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.MediaFire
{
    internal class MediaFireService : ICloudService, IEDPService
    {
        private readonly IAuthHandler _authHandler;
        private readonly MediaFireConfig _config;
        /// <summary>
        /// The token and its validity window are kept in Environment.TickCount milliseconds. Login,
        /// CompleteLogin and AccessTokenTask set all three together, and Logout clears them.
        /// </summary>
        private string _accessToken;
        private int _tokenValidStart;
        private int _tokenValidEnd;

        static public MediaFireConfig CreateConfig(string applicationId, string APIKey)
        {
            return new MediaFireConfig(applicationId, APIKey);
        }

        public MediaFireService(IAuthHandler authHandler, MediaFireConfig config)
        {
            _authHandler = authHandler;
            _config = config;

            _accessToken = null;
        }

        #region ICloudService

        public KnownFolderKey SupportedFolders { get { return KnownFolderKey.None; } }

        public Task Login()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                // ShowAuth is wrapped through SynchronizationContextDispatcher.CreateAction and is
                // reached both when no credential is stored and when the stored one fails.
                var showAuth = SynchronizationContextDispatcher.CreateAction((Action<TaskCompletionSource<VoidTaskResult>>)ShowAuth);

                var refreshToken = _authHandler.RefreshToken;
                if (refreshToken != null)
                {
                    // The stored string is split into email, password and signature, in the same
                    // order AccessTokenTask and CompleteLogin use.
                    var elems = refreshToken.Split(new[] { '|' });

                    MediaFireAPI.GetAccessToken(elems[0], elems[1], _config.applicationId, elems[2])
                        .ContinueWithTCSTask(tcs, task =>
                        {
                            switch (task.Status)
                            {
                                case TaskStatus.RanToCompletion:
                                    var accessToken = task.Result;

                                    _authHandler.RefreshToken = refreshToken;
                                    _accessToken = accessToken;
                                    _tokenValidStart = Environment.TickCount;
                                    // 360000 ms gives the token a six-minute window before
                                    // AccessTokenTask renews it.
                                    _tokenValidEnd = _tokenValidStart + 360000;
                                    tcs.TrySetResult();
                                    break;

                                case TaskStatus.Faulted:
                                    // Reading Exception marks the fault as observed; the failed
                                    // token request is then dropped in favour of the dialog.
                                    var _ = task.Exception;
                                    showAuth(tcs);
                                    break;

                                case TaskStatus.Canceled:
                                    tcs.TrySetCanceled();
                                    break;
                            }
                        });
                }
                else
                {
                    showAuth(tcs);
                }
            });
        }

        public Task Logout()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                // Clearing the stored credential and zeroing the window makes the next
                // AccessTokenTask fail with CloudUnauthorizedAccessException until the user logs
                // in again.
                _authHandler.RefreshToken = null;
                _accessToken = null;
                _tokenValidStart = 0;
                _tokenValidEnd = 0;
                tcs.TrySetResult();
            });
        }

        public Task<CloudAccountInfo> GetAccountInfo()
        {
            return Task<CloudAccountInfo>.Factory.StartNewTCS(tcs =>
            {
                MediaFireAPI.GetAccountInfo(this).ContinueWithTCS(tcs, accountInfo =>
                {
                    // Fields MediaFire does not supply are set to empty strings. Only a premium
                    // value of exactly "Yes" yields the pro account label, and a null location
                    // becomes an empty string.
                    tcs.TrySetResult(new CloudAccountInfo
                    {
                        userName = accountInfo.displayName,
                        email = accountInfo.email,
                        countryId = accountInfo.location ?? string.Empty,
                        groupName = string.Empty,
                        userId = string.Empty,
                        accountType = accountInfo.premium == "Yes" ? CloudStoragePicker.MediaFire.Resources.MEDIAFIRE_PRO_ACCOUNT : CloudStoragePicker.MediaFire.Resources.MEDIAFIRE_FREE_ACCOUNT,
                    });
                });
            });
        }

        public Task<ICloudFolder> GetKnownFolder(KnownFolderKey key)
        {
            ICloudFolder result = null;
            // Root and MyDocuments both map to the myfiles folder. Any other key throws here,
            // before a task is created, instead of returning a faulted task.
            switch(key)
            {
                case KnownFolderKey.Root:
                    result = new MediaFireFolder("myfiles", null, this, null);
                    break;

                case KnownFolderKey.MyDocuments:
                    result = new MediaFireFolder("myfiles", null, this, null);
                    break;

                default:
                    throw new ArgumentOutOfRangeException("key", key, "Not supported KnownFolderKey");
            }

            return Task<ICloudFolder>.Factory.CompletedTask(result);
        }

        public ICloudFile GetFileById(string fileId, string filename = null)
        {
            string id;
            // Only the part after the last ':' is kept, so "x:y:abc" yields "abc", and an id
            // without a colon is used as is.
            if (fileId.LastIndexOf(':') == -1)
            {
                id = fileId;
            }
            else
            {
                id = fileId.Substring(fileId.LastIndexOf(':') + 1);
            }

            return new MediaFireFile(id, null, this, filename);
        }


        public ICloudFolder GetFolderById(string folderId, string foldername = null)
        {
            // An empty id is rejected, and the exception carries the folder name rather than the
            // id.
            if (folderId == string.Empty)
            {
                throw new CloudFileNotFoundException(foldername);
            }

            // The same last-colon rule as GetFileById applies to folder ids.
            string id;
            if (folderId.LastIndexOf(':') == -1)
            {
                id = folderId;
            }
            else
            {
                id = folderId.Substring(folderId.LastIndexOf(':') + 1);
            }

            return new MediaFireFolder(id, null, this, foldername);
        }

        public Task<CloudQuota> GetQuota()
        {
            return Task<CloudQuota>.Factory.StartNewTCS(tcs =>
            {
                MediaFireAPI.GetAccountInfo(this).ContinueWithTCS(tcs, accountInfo =>
                {
                    // available is clamped at zero: a limit of 100 with 120 used reports 0
                    // available, while used and total stay as returned.
                    var remainSpace = accountInfo.storageLimit - accountInfo.usedStorageSize;
                    tcs.TrySetResult(new CloudQuota()
                    {
                        available = remainSpace > 0 ? remainSpace : 0,
                        total = accountInfo.storageLimit,
                        used = accountInfo.usedStorageSize
                    });
                });
            });
        }

        public CloudCapability GetCapability()
        {
            return CloudCapability.DirectDownloadByUrl | CloudCapability.DirectUploadByUrl;
        }

        public Task<long> GetMaxUploadSize()
        {
            return Task<long>.Factory.StartNewTCS(tcs =>
            {
                MediaFireAPI.GetSystemLimits(this).ContinueWithTCS(tcs, systemLimits =>
                {
                    // The largest single upload is reported from the system limits'
                    // maxChunkFileSize.
                    tcs.TrySetResult(systemLimits.maxChunkFileSize);
                });
            });
        }

        #endregion

        #region IEDPService

        /// <summary>
        /// Ensures a current token first, then builds the request with it, so the action sees the
        /// token that AccessTokenTask has just checked or renewed.
        /// </summary>
        internal Task<T> HttpExecute<T>(string prefixUrlString, Action<TaskCompletionSource<T>, HttpWebRequest> action)
        {
            return AccessTokenTask<T>(tcs =>
            {
                action(tcs, MediaFireAPI.CreateHttp(prefixUrlString, _accessToken));
            });
        }

        /// <summary>
        /// The downloader is created without the token, but the token check still runs first, so
        /// this call also fails when no login exists.
        /// </summary>
        public Task<T> ExternalDownloaderExecute<T>(string downloadUrlString, Action<TaskCompletionSource<T>, IExternalDownloader> action)
        {
            return AccessTokenTask<T>(tcs =>
            {
                action(tcs, MediaFireAPI.CreateExternalDownloader(downloadUrlString));
            });
        }

        public Task<T> ExternalUploaderExecute<T>(string prefixUrlString, Action<TaskCompletionSource<T>, IExternalUploader> action)
        {
            return AccessTokenTask<T>(tcs =>
            {
                action(tcs, MediaFireAPI.CreateExternalUploader(prefixUrlString, _accessToken));
            });
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Runs action after making sure _accessToken is usable. A token inside its window is used
        /// directly; otherwise the stored credential is split and exchanged for a new token, and
        /// the window is reset. If no credential is stored, CloudUnauthorizedAccessException is set
        /// on the task. A credential that does not split into exactly three parts throws
        /// InvalidOperationException.
        /// </summary>
        private Task<T> AccessTokenTask<T>(Action<TaskCompletionSource<T>> action)
        {
            return Task<T>.Factory.StartNewTCS(tcs =>
            {
                if (_accessToken != null)
                {
                    var now = Environment.TickCount;
                    // Comparing differences rather than raw tick values keeps the test valid when
                    // TickCount wraps past int.MaxValue, because the subtraction wraps too. For
                    // example, start 100, end 360100 and now 5000 passes.
                    if (now - _tokenValidStart >= 0 && now - _tokenValidEnd < 0)
                    {
                        AccessTokenExecute(tcs, action);
                        return;
                    }
                }

                var refreshToken = _authHandler.RefreshToken;
                if (refreshToken == null)
                {
                    tcs.TrySetException(new CloudUnauthorizedAccessException());
                    return;
                }

                var elems = refreshToken.Split(new[] { '|' });
                if (elems.Length != 3)
                {
                    throw new InvalidOperationException();
                }

                MediaFireAPI.GetAccessToken(elems[0], elems[1], _config.applicationId, elems[2])
                    .ContinueWithTCS(tcs, accessToken =>
                    {
                        _accessToken = accessToken;
                        _tokenValidStart = Environment.TickCount;
                        _tokenValidEnd = _tokenValidStart + 360000;
                        AccessTokenExecute(tcs, action);
                    });
            });
        }

        /// <summary>
        /// Runs action against its own completion source, then transfers that task's result, fault
        /// or cancellation to tcs.
        /// </summary>
        private void AccessTokenExecute<T>(TaskCompletionSource<T> tcs, Action<TaskCompletionSource<T>> action)
        {
            Task<T>.Factory.StartNewTCS(tcs1 => { action(tcs1); }).ContinueWithTCSTask(tcs, (task) =>
            {
                task.TransferToTCS(tcs);
            });
        }

        private void ShowAuth(TaskCompletionSource<VoidTaskResult> tcs)
        {
            // The dialog calls LoginWithEmailAndPassword with the entered fields, and the joined
            // string it returns is handed to CompleteLogin.
            _authHandler.DialogAuthenticate((p, c) => LoginWithEmailAndPassword(p, c))
                .ContinueWithTCS(tcs, authData => { CompleteLogin(tcs, authData); });
        }

        /// <summary>
        /// Expects exactly two fields, email then password, and any other length throws
        /// ArgumentException. On success it returns the four-part string
        /// email|password|signature|accessToken.
        /// </summary>
        private Task<string> LoginWithEmailAndPassword(string[] loginData, CancellationToken cancellationToken)
        {
            return Task<string>.Factory.StartNewTCS(tcs =>
            {
                if (loginData == null || loginData.Length != 2)
                {
                    throw new ArgumentException();
                }

                string email = loginData[0];
                string password = loginData[1];

                string signature = CalculateSignature(email, password);

                MediaFireAPI.GetAccessToken(email, password, _config.applicationId, signature)
                    .ContinueWithTCS(tcs, accessToken =>
                    {
                        tcs.SetResult(string.Join("|", new[]
                        {
                            email,
                            password,
                            signature,
                            accessToken,
                        }));
                    });
            });
        }

        /// <summary>
        /// Splits the four-part string from LoginWithEmailAndPassword. The fourth field becomes the
        /// live token, and the first three are stored as the credential that Login and
        /// AccessTokenTask split later.
        /// </summary>
        private void CompleteLogin(TaskCompletionSource<VoidTaskResult> tcs, string authToken)
        {
            var elems = authToken.Split(new[] { '|' });

            _accessToken = elems[3];
            _tokenValidStart = Environment.TickCount;
            _tokenValidEnd = _tokenValidStart + 360000;

            _authHandler.RefreshToken = string.Join("|", new[]
            {
                elems[0],
                elems[1],
                elems[2],
            });

            tcs.TrySetResult();
        }

        /// <summary>
        /// Concatenates email, password, application id and API key in that order, hashes the UTF-8
        /// bytes with SHA-1, and returns uppercase hex with two digits per byte: 40 characters for
        /// the 20-byte hash.
        /// </summary>
        private string CalculateSignature(string email, string password)
        {
            var str = email + password + _config.applicationId + _config.APIKey;
            var hash = ExternalManager.ExternalCryptographic.SHA1(Encoding.UTF8.GetBytes(str));
            var builder = new StringBuilder();
            foreach (var value in hash)
            {
                builder.Append(value.ToString("X2"));
            }

            return builder.ToString();
        }

        #endregion

        /// <summary>
        /// Returns the host of the upload API URL; cloudEntry is not consulted, so every entry
        /// reports the same domain.
        /// </summary>
        public string GetDomain(ICloudEntry cloudEntry)
        {
            Uri uri = new Uri(MediaFireAPI.MediaFireUploadAPIURL);
            return uri.Host;
        }

    }
}
