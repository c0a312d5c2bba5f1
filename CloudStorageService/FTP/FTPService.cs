/*
 * Holds the FTP connection state (the site URL, a comma-separated credential string and an
 * optional subdirectory) and implements the cloud service interface on top of it. Login either
 * replays the stored refresh token, of the form site|credentials, through LoginSilent, or runs the
 * auth handler's dialog with LoginWithArguments, which verifies the input and builds that token.
 * Later requests go through AccessTokenTask, which performs a silent login first when the site or
 * credentials are missing. Entries are plain path objects created on demand, and the Documents
 * folder is resolved by probing candidate directories in order.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.FTP
{
    internal class FTPService : ICloudService, IEDPService
    {
        /// <summary>
        /// Holds the persisted refresh token and runs the interactive login dialog.
        /// </summary>
        readonly IAuthHandler _authHandler;

        internal string _ftpSite;
        internal string _subDirectory;
        /// <summary>
        /// Comma-separated login data: user and password, then either one further field or three
        /// proxy fields, optionally followed by the subdirectory.
        /// </summary>
        internal string _accessToken;

        public FTPService(IAuthHandler authHandler)
        {
            this._subDirectory = string.Empty;
            _authHandler = authHandler;
        }

        public Task Login()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                string refreshToken = _authHandler.RefreshToken;
                // A stored token skips the dialog; if the silent login fails, the task faults
                // rather than falling back to the dialog.
                if (refreshToken != null)
                {
                    LoginSilent().CompleteWithTCS(tcs);
                }
                else
                {
                    _authHandler.DialogAuthenticate(LoginWithArguments).ContinueWithTCS(tcs, authData =>
                    {
                        CompleteLogin(tcs, authData);
                    });
                }
            });
        }

        Task<string> LoginWithArguments(string[] loginData, CancellationToken cancellationToken)
        {
            bool isIncludingProxy = false;

            if (loginData != null)
            {
                // Seven values include proxy data and five do not; a null array or any other count
                // throws before any network call.
                if (loginData.Length == 7)
                    isIncludingProxy = true;
                else if (loginData.Length != 5)
                    throw new ArgumentException();
            }
            else
                throw new ArgumentException();

            string ftpSite = loginData[0];
            string userId = loginData[1]; //user
            string pwd = loginData[2];
            string subdir = loginData[3];
            // Example without proxy: the values site, u, p, d, x give the credential string
            // "u,p,x,d", because the subdirectory at index 3 is moved to the end.
            string accessTokenString = userId + "," + pwd;
            if (isIncludingProxy)
                accessTokenString = accessTokenString + "," + loginData[4] + "," + loginData[5] + "," + loginData[6] + "," + subdir;
            else
                accessTokenString = accessTokenString + "," + loginData[4] + "," + subdir;

            return Task<string>.Factory.StartNewTCS(tcs =>
            {
                FTPAPI.Login(ftpSite, accessTokenString).ContinueWithTCS(tcs, () =>
                {
                    _ftpSite = ftpSite;
                    _subDirectory = subdir;
                    // The refresh token joins site and credentials with '|', the format that
                    // CompleteLogin and LoginSilent split.
                    var refreshToken = ftpSite + "|" + accessTokenString;

                    tcs.TrySetResult(refreshToken);
                });
            });
        }

        void CompleteLogin(TaskCompletionSource<VoidTaskResult> tcs, string refreshToken)
        {
            // Splitting into at most two parts keeps any '|' inside the credentials; the token is
            // then written back to the handler in the same form.
            string[] siteAndToken = refreshToken.Split(new[] { '|' }, 2);
            _ftpSite = siteAndToken[0];
            _accessToken = siteAndToken[1];
            _authHandler.RefreshToken = _ftpSite + "|" + _accessToken;
            tcs.TrySetResult();
        }

        Task LoginSilent()
        {
            string refreshToken = _authHandler.RefreshToken;
            if (refreshToken == null)
                return TaskFactoryExtension.FaultedTask(Task.Factory, new CloudUnauthorizedAccessException());

            return Task.Factory.StartNewTCS(tcs =>
            {
                string[] siteAndToken = refreshToken.Split(new[] { '|' }, 2);
                string ftpSite = siteAndToken[0];
                string accessTokenString = siteAndToken[1];

                FTPAPI.Login(ftpSite, accessTokenString).ContinueWithTCS(tcs, () =>
                {
                    _ftpSite = ftpSite;
                    _accessToken = accessTokenString;
                    var loginInfo = _accessToken.Split(',');
                    // Four or six fields mean a subdirectory was stored as the last field; three
                    // or five mean there is none. A stored empty subdirectory still yields four
                    // fields and an empty value.
                    if (loginInfo.Length == 3 || loginInfo.Length == 5)
                    {
                        _subDirectory = string.Empty;
                    }
                    else if (loginInfo.Length == 4 || loginInfo.Length == 6)
                    {
                        _subDirectory = loginInfo[loginInfo.Length - 1];
                    }

                    CompleteLogin(tcs, refreshToken);
                });
            });
        }

        public Task Logout()
        {
            // Clearing the handler's refresh token makes the next Login open the dialog again.
            _accessToken = null;
            _ftpSite = null;
            _subDirectory = string.Empty;
            _authHandler.RefreshToken = null;
            return Task.Factory.CompletedTask();
        }

        internal Task<FtpWebRequest> CreateFtpRequest(string url)
        {
            return AccessTokenTask(
                (siteUrl, accessToken) => FTPAPI.CreateFtpRequest(siteUrl + "//" + url, accessToken));
        }

        private Task<T> AccessTokenTask<T>(Func<string, string, T> action)
        {
            return Task<T>.Factory.StartNewTCS(tcs =>
            {
                // A missing site or credential string triggers a silent login, which faults with
                // CloudUnauthorizedAccessException if no refresh token is stored.
                if (_accessToken == null || _ftpSite == null)
                {
                    LoginSilent().ContinueWithTCS(tcs, () =>
                    {
                        tcs.TrySetResult(action(_ftpSite, _accessToken));
                    });
                }
                else
                {
                    tcs.TrySetResult(action(_ftpSite, _accessToken));
                }
            });
        }

        #region ICloudService

        public CloudCapability GetCapability()
        {
            return CloudCapability.CreateFolder
                | CloudCapability.DeleteFolder
                | CloudCapability.RenameFolder
                | CloudCapability.MoveFolder
                | CloudCapability.CreateFile
                | CloudCapability.DeleteFile
                | CloudCapability.RenameFile
                | CloudCapability.MoveFile;
        }

        public KnownFolderKey SupportedFolders
        {
            get { return KnownFolderKey.Documents; }
        }

        public Task<CloudAccountInfo> GetAccountInfo()
        {
            return AccessTokenTask((ftpSite, accessToken) =>
            {
                string userId = _accessToken.Split(',')[0];
                return new CloudAccountInfo
                {
                    userName = userId,
                    email = string.Empty,
                    countryId = string.Empty,
                    groupName = string.Empty,
                    userId = userId + "@" + ftpSite.Substring(6),
                    accountType = string.Empty
                };
            });
        }

        private void CheckFolderExist(string[] folderIds, int index, TaskCompletionSource<ICloudFolder> tcs)
        {
            // Tries folderIds[index]; a successful listing shows that the directory exists and
            // ends the search.
            var folderId = folderIds[index];
            FTPAPI.ListDetails(folderId, this).ContinueWithTCSTaskInContext(tcs, task =>
            {
                switch (task.Status)
                {
                    case TaskStatus.RanToCompletion:
                        tcs.TrySetResult(new FTPFolder(folderId, this));
                        break;

                    case TaskStatus.Canceled:
                        tcs.TrySetCanceled();
                        break;

                    case TaskStatus.Faulted:
                        var exception = task.Exception.InnerException;
                        // A failed listing moves on to the next candidate; when none is left, the
                        // root is returned instead of a failure.
                        if (++index < folderIds.Length)
                        {
                            CheckFolderExist(folderIds, index, tcs);
                        }
                        else
                            tcs.TrySetResult(new FTPFolder(string.Empty, this));
                        break;

                    default:
                        throw new InvalidOperationException("Task not completed");
                }
            });
        }

        public Task<ICloudFolder> GetKnownFolder(KnownFolderKey key)
        {
            switch (key)
            {
                case KnownFolderKey.CameraRoll:
                case KnownFolderKey.Photos:
                    // These keys map straight to the root.
                    return Task<ICloudFolder>.Factory.CompletedTask<ICloudFolder>(new FTPFolder(String.Empty, this));

                case KnownFolderKey.Documents:
                    return Task<ICloudFolder>.Factory.StartNewTCS(tcs =>
                    {
                        AccessTokenTask((ftpSite, accessToken) =>
                        {
                            // Candidates in order: the configured subdirectory, a directory named
                            // after the user, then the root. Example: subdirectory "docs" and user
                            // "u" give ["docs", "u", ""].
                            List<string> folderIds = new List<string>();
                            string userId = _accessToken.Split(',')[0];
                            if (!string.IsNullOrEmpty(_subDirectory))
                                folderIds.Add(_subDirectory);

                            if (!string.IsNullOrEmpty(userId))
                                folderIds.Add(userId);

                            folderIds.Add(string.Empty); //ROOT
                            return folderIds.ToArray();
                        }).ContinueWithTCS(tcs, folderIds =>
                        {
                            CheckFolderExist(folderIds, 0, tcs);
                        });
                    });

                default:
                    throw new ArgumentOutOfRangeException("key", key, "Not supported KnownFolderKey");
            }
        }

        public ICloudFile GetFileById(string fileId, string filename = null)
        {
            // No server call is made: the entry is built from the path and is unloaded, so the
            // file need not exist yet.
            return new FTPFile(fileId, this);
        }

        public ICloudFolder GetFolderById(string folderId, string foldername = null)
        {
            // Like GetFileById, this only builds an unloaded object from the path, so the result
            // is never null.
            return new FTPFolder(folderId, this);
        }

        public Task<CloudQuota> GetQuota()
        {
            throw new NotSupportedException();
        }

        public Task<long> GetMaxUploadSize()
        {
            // No upload limit is reported.
            return Task<long>.Factory.CompletedTask(long.MaxValue);
        }

        public string GetDomain(ICloudEntry cloudEntry)
        {
            // Returns the host part of the site URL, or an empty string before login.
            if (!string.IsNullOrEmpty(_ftpSite))
                return new Uri(_ftpSite).Host;
            return string.Empty;
        }
        #endregion
    }

    public static class ServiceFactory
    {
        /// <summary>
        /// Public entry point; the concrete service type is internal.
        /// </summary>
        public static ICloudService Create(IAuthHandler handler)
        {
            return new FTPService(handler);
        }
    }
}
