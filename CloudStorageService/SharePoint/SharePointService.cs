/*
 * Signs in to a SharePoint site and keeps the session that HTTP requests to it are built from.
 * Login first tries a stored refresh token of the form siteUrl|accessToken|webFullUrl. If that is
 * missing or fails, it falls back to a credentials dialog whose login action parses the typed
 * address, signs in and returns a new token. CompleteLogin then stores the parts in fields and
 * writes the token back to the auth handler. For hosts ending in .sharepoint.com, a cookie
 * container is fetched first and kept as well. CreateHttp goes through AccessTokenTask, which
 * signs in again silently when the session is incomplete, and Logout clears everything.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net;

namespace CloudStorageService.SharePoint
{
    internal class SharePointService : ICloudService, IEDPService
    {
        #region Members

        readonly IAuthHandler _authHandler;
        /// <summary>
        /// Site base URL; ParseSiteUrl shapes typed addresses to end with '/', and CreateHttp
        /// appends relative paths to it.
        /// </summary>
        internal String _siteUrl;
        internal String _webFullUrl;
        /// <summary>
        /// For dialog logins this holds the user name with '\' turned into ':', then ':' and the
        /// password.
        /// </summary>
        internal String _accessToken;
        internal CookieContainer _cookieContainer;
        /// <summary>
        /// Set from the site host on every login path; it selects the cookie-based branches and the
        /// FedAuth check in AccessTokenTask.
        /// </summary>
        internal Boolean _isSharePointOnline;

        #endregion

        #region Constructors

        public SharePointService(IAuthHandler authHandler)
        {
            this._authHandler = authHandler;
        }

        #endregion

        #region ICloudService Members

        public Task Login()
        {
            // A stored token is tried first; a faulted login falls back to the dialog instead of
            // faulting, while a cancelled one cancels the whole login.
            return Task.Factory.StartNewTCS(tcs =>
            {
                String siteUrl, accessToken;
                // ShowAuth is wrapped through SynchronizationContextDispatcher, and every fallback
                // path below calls this wrapped action rather than ShowAuth directly.
                var showAuthAction = SynchronizationContextDispatcher.CreateAction<TaskCompletionSource<VoidTaskResult>>(ShowAuth);
                var refreshToken = _authHandler.RefreshToken;

                if(refreshToken != null)
                {
                    // Only the first two parts are read here; the stored webFullUrl is replaced by
                    // the one the API login returns.
                    var split = refreshToken.Split('|');
                    siteUrl = split[0];
                    accessToken = split[1];
                    _isSharePointOnline = CheckSharePointOnlineUrl(siteUrl);

                    if(_isSharePointOnline)
                    {
                        // Online sites need the cookie before the API login, and FormatSiteUrl may
                        // switch the URL to https when the cookie does not cover it.
                        SharePointOnlineAuth.GetCookie(siteUrl, accessToken).ContinueWithTCS(tcs, cookie =>
                        {
                            siteUrl = FormatSiteUrl(siteUrl, cookie);
                            SharePointAPI.Login(siteUrl, accessToken, cookie, true).ContinueWithTCSTask(tcs, task =>
                            {
                                switch(task.Status)
                                {
                                    case TaskStatus.RanToCompletion:
                                        // Unlike CompleteLogin, this success path leaves
                                        // _authHandler.RefreshToken as it was.
                                        _siteUrl = siteUrl;
                                        _webFullUrl = task.Result;
                                        _accessToken = accessToken;
                                        _cookieContainer = cookie;
                                        tcs.TrySetResult();
                                        break;
                                    case TaskStatus.Faulted:
                                        var exception = task.Exception;
                                        showAuthAction(tcs);
                                        break;
                                    case TaskStatus.Canceled:
                                        tcs.TrySetCanceled();
                                        break;
                                }
                            });
                        });
                    }
                    else
                    {
                        // Other hosts sign in with no cookie container, and _cookieContainer is
                        // left untouched.
                        SharePointAPI.Login(siteUrl, accessToken, null, false).ContinueWithTCSTask(tcs, task =>
                        {
                            switch(task.Status)
                            {
                                case TaskStatus.RanToCompletion:
                                    _siteUrl = siteUrl;
                                    _webFullUrl = task.Result;
                                    _accessToken = accessToken;
                                    tcs.TrySetResult();
                                    break;
                                case TaskStatus.Faulted:
                                    var exception = task.Exception;
                                    showAuthAction(tcs);
                                    break;
                                case TaskStatus.Canceled:
                                    tcs.TrySetCanceled();
                                    break;
                            }
                        });
                    }
                }
                else
                {
                    showAuthAction(tcs);
                }
            });
        }

        /// <summary>
        /// The result of DialogAuthenticate is treated as a refresh token string and passed to
        /// CompleteLogin, which finishes tcs.
        /// </summary>
        void ShowAuth(TaskCompletionSource<VoidTaskResult> tcs)
        {
            _authHandler.DialogAuthenticate(LoginWithUsernameAndPassword).ContinueWithTCS(tcs, authData => CompleteLogin(tcs, authData));
        }

        Task<String> LoginWithUsernameAndPassword(String[] loginData, CancellationToken cancellationToken)
        {
            // loginData must hold exactly site address, user name and password; anything else
            // throws synchronously, before any task exists, as does a failure in ParseSiteUrl.
            if(loginData == null || loginData.Length != 3)
            {
                throw new ArgumentException();
            }

            String siteUrl = ParseSiteUrl(loginData[0]);
            String username = loginData[1];
            String password = loginData[2];

            return Task<String>.Factory.StartNewTCS(tcs =>
            {
                _isSharePointOnline = CheckSharePointOnlineUrl(siteUrl);
                var accessToken = username.Replace(@"\", ":") + ":" + password;

                if(_isSharePointOnline)
                {
                    SharePointOnlineAuth.GetCookie(siteUrl, accessToken).ContinueWithTCS(tcs, cookie =>
                    {
                        siteUrl = FormatSiteUrl(siteUrl, cookie);
                        SharePointAPI.Login(siteUrl, accessToken, cookie, true).ContinueWithTCS(tcs, webFullUrl =>
                        {
                            _siteUrl = siteUrl;
                            _webFullUrl = webFullUrl;
                            _accessToken = accessToken;
                            _cookieContainer = cookie;
                            // The result uses the siteUrl|accessToken|webFullUrl layout that
                            // Login, LoginSilent and CompleteLogin split.
                            tcs.TrySetResult(siteUrl + "|" + accessToken + "|" + webFullUrl);
                        });
                    });
                }
                else
                {
                    // Unlike the Online branch, _accessToken and _cookieContainer are not set
                    // here.
                    SharePointAPI.Login(siteUrl, accessToken, null, false).ContinueWithTCS(tcs, webFullUrl =>
                    {
                        _siteUrl = siteUrl;
                        _webFullUrl = webFullUrl;
                        tcs.TrySetResult(siteUrl + "|" + accessToken + "|" + webFullUrl);
                    });
                }
            });
        }

        /// <summary>
        /// new Uri throws UriFormatException when the string is not an absolute URI, and only the
        /// host is matched, so sharepoint.com appearing in the path does not count.
        /// </summary>
        static Boolean CheckSharePointOnlineUrl(String siteUrl)
        {
            var uri = new Uri(siteUrl);
            if(uri.Host.EndsWith(".sharepoint.com"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Cuts a pasted browser address down to the site base at the first known page marker, with
        /// the markers tried in this order.
        /// </summary>
        static String ParseSiteUrl(String siteUrl)
        {
            var index = siteUrl.IndexOf("_layouts/", StringComparison.OrdinalIgnoreCase);
            if(index != -1 && siteUrl.Contains(".aspx"))
            {
                return siteUrl.Substring(0, index);
            }

            index = siteUrl.IndexOf("SitePages/Home.aspx", StringComparison.OrdinalIgnoreCase);
            if(index != -1)
            {
                return siteUrl.Substring(0, index);
            }

            index = siteUrl.IndexOf("/Forms/AllItems.aspx", StringComparison.OrdinalIgnoreCase);
            if(index != -1)
            {
                index = siteUrl.Substring(0, index).LastIndexOf("/");
                return siteUrl.Substring(0, index + 1);
            }

            index = siteUrl.IndexOf("/DraftApps/AllItems.aspx", StringComparison.OrdinalIgnoreCase);
            if(index != -1)
            {
                index = siteUrl.Substring(0, index).LastIndexOf("/");
                return siteUrl.Substring(0, index + 1);
            }

            // an Online address keeps its site's path, without a query or fragment
            if(CheckSharePointOnlineUrl(siteUrl))
            {
                var uri = new Uri(siteUrl);
                return uri.Scheme + "://" + uri.Host + uri.AbsolutePath.TrimEnd('/') + "/";
            }

            // Any other address is kept as typed and only gains a trailing '/' so that relative
            // paths can be appended.
            return siteUrl.EndsWith("/") ? siteUrl : siteUrl + "/";
        }

        static String FormatSiteUrl(String siteUrl, CookieContainer cookie)
        {
            var url = siteUrl;
            if(cookie.GetCookies(SharePointAPI.FixUriForCookies(siteUrl)).Count == 0)
            {
                url = url.Replace("http://", "https://");
            }
            return url;
        }

        /// <summary>
        /// refreshToken needs at least three '|'-separated parts: extra parts are ignored, and
        /// fewer throw IndexOutOfRangeException. The fields and the handler's token are set before
        /// tcs completes, so continuations see the new session.
        /// </summary>
        void CompleteLogin(TaskCompletionSource<VoidTaskResult> tcs, String refreshToken)
        {
            var split = refreshToken.Split('|');
            _siteUrl = split[0];
            _accessToken = split[1];
            _webFullUrl = split[2];
            _authHandler.RefreshToken = _siteUrl + "|" + _accessToken + "|" + _webFullUrl;
            tcs.TrySetResult();
        }

        /// <summary>
        /// Signs in again from the stored token without a dialog; with no token it returns an
        /// already faulted task carrying CloudUnauthorizedAccessException.
        /// </summary>
        Task LoginSilent()
        {
            var refreshToken = _authHandler.RefreshToken;
            if(refreshToken == null)
            {
                return Task.Factory.FaultedTask(new CloudUnauthorizedAccessException());
            }

            return Task.Factory.StartNewTCS(tcs =>
            {
                var split = refreshToken.Split('|');

                _isSharePointOnline = CheckSharePointOnlineUrl(split[0]);
                if(_isSharePointOnline)
                {
                    var siteUrl = split[0];
                    var accessToken = split[1];

                    SharePointOnlineAuth.GetCookie(siteUrl, accessToken).ContinueWithTCS(tcs, cookie =>
                    {
                        siteUrl = FormatSiteUrl(siteUrl, cookie);
                        SharePointAPI.Login(siteUrl, accessToken, cookie, true).ContinueWithTCS(tcs, webFullUrl =>
                        {
                            _cookieContainer = cookie;
                            // The token is rebuilt because FormatSiteUrl and the login may have
                            // changed the site URL and webFullUrl.
                            refreshToken = siteUrl + "|" + accessToken + "|" + webFullUrl;
                            CompleteLogin(tcs, refreshToken);
                        });
                    });
                }
                else
                {
                    // The stored string goes to CompleteLogin unchanged, so its webFullUrl is kept
                    // instead of the one just returned.
                    SharePointAPI.Login(split[0], split[1], null, false).ContinueWithTCS(tcs, webFullUrl =>
                    {
                        CompleteLogin(tcs, refreshToken);
                    });
                }
            });
        }

        /// <summary>
        /// Clears the session synchronously and erases the stored token as well, so the next Login
        /// goes straight to the dialog.
        /// </summary>
        public Task Logout()
        {
            _accessToken = null;
            _cookieContainer = null;
            _siteUrl = null;
            _webFullUrl = null;
            _authHandler.RefreshToken = null;
            _isSharePointOnline = false;

            return Task.Factory.CompletedTask();
        }

        internal Task<HttpWebRequest> CreateHttp(String url)
        {
            return AccessTokenTask(new Func<String, String, CookieContainer, Boolean, HttpWebRequest>((siteUrl, accessToken, cookieContainer, isSharePointOnline) =>
            {
                return SharePointAPI.CreateHttp(siteUrl + url, accessToken, cookieContainer, isSharePointOnline);
            }));
        }

        /// <summary>
        /// Runs action with the session values, signing in silently first when they are incomplete
        /// or when an Online site lacks a FedAuth cookie. The values are read after LoginSilent
        /// finishes, so action sees the refreshed fields.
        /// </summary>
        Task<T> AccessTokenTask<T>(Func<String, String, CookieContainer, Boolean, T> action)
        {
            return Task<T>.Factory.StartNewTCS(tcs =>
            {
                // Refresh session by authenticating again if the token has expired
                if((_isSharePointOnline == true
                    && (_cookieContainer == null
                    || _cookieContainer.GetCookies(SharePointAPI.FixUriForCookies(_siteUrl))["FedAuth"] == null)) // dropped once expired
                    || _accessToken == null
                    || _siteUrl == null
                    || _webFullUrl == null)
                {
                    LoginSilent().ContinueWithTCS(tcs, () =>
                    {
                        tcs.TrySetResult(action(_siteUrl, _accessToken, _cookieContainer, _isSharePointOnline));
                    });
                }
                else
                {
                    tcs.TrySetResult(action(_siteUrl, _accessToken, _cookieContainer, _isSharePointOnline));
                }
            });
        }

        public KnownFolderKey SupportedFolders
        {
            get { return KnownFolderKey.Folders_Document; }
        }

        public Task<CloudAccountInfo> GetAccountInfo()
        {
            return Task<CloudAccountInfo>.Factory.StartNewTCS(tcs =>
            {
                SharePointAPI.GetAccountInfo(this).ContinueWithTCS(tcs, userInfo =>
                {
                    // The user record is reached through a fixed chain of nested response objects,
                    // and isSiteAdmin must equal the string True exactly to get the admin label.
                    var user = userInfo.userBody.userInfoResponse.userInfoResult.userItem.user;
                    tcs.TrySetResult(new CloudAccountInfo()
                                                {
                                                    userName = user.loginName,
                                                    email = user.email,
                                                    countryId = String.Empty,
                                                    groupName = String.Empty,
                                                    userId = user.userId,
                                                    accountType = user.isSiteAdmin == "True" ? CloudStoragePicker.SharePoint.Resources.SHAREPOINT_ADMIN_ACCOUNT : CloudStoragePicker.SharePoint.Resources.SHAREPOINT_USER_ACCOUNT
                                                });
                });
            });
        }

        /// <summary>
        /// Root and Default both give the same top-level folder built from the literal SharePoint
        /// and nulls; any other key throws synchronously instead of returning a faulted task.
        /// </summary>
        public Task<ICloudFolder> GetKnownFolder(KnownFolderKey key)
        {
            ICloudFolder folder;
            switch(key)
            {
                case KnownFolderKey.Root:
                case KnownFolderKey.Default:
                    folder = new SharePointFolder("SharePoint", (string)null, null, this);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("key", key, "Not supported KnownFolderKey");
            }

            return Task<ICloudFolder>.Factory.CompletedTask(folder);
        }

        public ICloudFile GetFileById(String fileId, String filename = null)
        {
            // No request is made; the object only wraps the id, the optional name and this
            // service.
            return new SharePointFile(fileId, filename, null, this);
        }

        public ICloudFolder GetFolderById(String folderId, String foldername = null)
        {
            // No request is made; the object only wraps the id, the optional name and this
            // service.
            return new SharePointFolder(folderId, foldername, null, this);
        }

        public Task<CloudQuota> GetQuota()
        {
            // Throws synchronously instead of returning a faulted task.
            throw new NotSupportedException();
        }

        public CloudCapability GetCapability()
        {
            return CloudCapability.CreateFolder | 
                CloudCapability.DownloadFile | 
                CloudCapability.DirectLink;
        }

        public Task<Int64> GetMaxUploadSize()
        {
            // The same constant on every call, answered without any request.
            return Task<Int64>.Factory.CompletedTask(52428800L);
        }

        public String GetDomain(ICloudEntry cloudEntry)
        {
            // cloudEntry is not used; the host comes from the current site, and is empty before
            // login or after Logout.
            if (!String.IsNullOrEmpty(_siteUrl))
                return new Uri(_siteUrl).Host;
            else
                return String.Empty;
        }

        #endregion
    }
}
