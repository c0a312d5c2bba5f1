/*
 * Holds the settings of OAuth 1 and OAuth 2 services and, in OAuth2Service, the OAuth 2 sign-in
 * and token handling. Login uses the stored refresh token when there is one and falls back to the
 * browser flow in WebLogin when the token endpoint refuses it. WebLogin listens on a loopback
 * port, has the host show the authorize page, then exchanges the code that comes back.
 * RequestToken is the only place that stores tokens: the access token and its end time go into
 * fields, and the refresh token goes into IAuthHandler.RefreshToken. HttpExecute and the
 * External*Execute methods put the access token on each request and, through AccessTokenTask,
 * refresh it and retry once if the service refuses it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.OAuth
{
    // The settings of an OAuth 1 service.
    public class OAuthConfig
    {
        /// <summary>
        /// The constructor stores its arguments as given and checks none of them.
        /// </summary>
        public OAuthConfig(string requestURL, string authURL, string accessURL, string callbackURL, string denyURL,
            string consumerKey, string consumerSecret, int width, int height, bool supportRefreshToken)
        {
            RequestURL = requestURL;
            AuthURL = authURL;
            AccessURL = accessURL;
            CallbackURL = callbackURL;
            DenyURL = denyURL;
            ConsumerKey = consumerKey;
            ConsumerSecret = consumerSecret;
            Width = width;
            Height = height;
            SupportRefreshToken = supportRefreshToken;
        }

        public string RequestURL { get; private set; }
        public string AuthURL { get; private set; }
        public string AccessURL { get; private set; }
        public string CallbackURL { get; private set; }
        public string DenyURL { get; private set; }
        public string ConsumerKey { get; private set; }
        public string ConsumerSecret { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public bool SupportRefreshToken { get; private set; }
    }
}

namespace CloudStorageService.OAuth2
{
    // The settings of an OAuth 2 service: its endpoints, client, scopes, the size of the sign-in window
    // and the loopback port the authorize page redirects to (0: any free port).
    public class OAuth2Config
    {
        /// <summary>
        /// localPort defaults to 0, which WebLogin reads as a request for any free port.
        /// </summary>
        public OAuth2Config(string authURL, string tokenURL, string oobURL, string callbackURL, string clientId, string secret,
            string[] scopes, int width, int height, bool supportRefreshToken, int localPort = 0)
        {
            AuthURL = authURL;
            TokenURL = tokenURL;
            OOBURL = oobURL;
            CallbackURL = callbackURL;
            ClientId = clientId;
            Secret = secret;
            Scopes = scopes;
            Width = width;
            Height = height;
            SupportRefreshToken = supportRefreshToken;
            LocalPort = localPort;
        }

        public string AuthURL { get; private set; }
        public string TokenURL { get; private set; }
        public string OOBURL { get; private set; }
        public string CallbackURL { get; private set; }
        public string ClientId { get; private set; }
        public string Secret { get; private set; }
        public string[] Scopes { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public bool SupportRefreshToken { get; private set; }
        public int LocalPort { get; private set; }
    }

    /// <summary>
    /// The DataMember names match the JSON fields of the token response. expiresIn is nullable, so
    /// a missing field reads as null, and RequestToken then assumes 3600 seconds.
    /// </summary>
    [DataContract]
    class OAuth2Token
    {
        [DataMember(Name = "access_token")] public string accessToken;
        [DataMember(Name = "refresh_token")] public string refreshToken;
        [DataMember(Name = "expires_in")] public long? expiresIn;
    }

    // The base of the services that sign in with OAuth 2: the browser sign-in with a loopback redirect,
    // the refresh token kept through IAuthHandler.RefreshToken, and requests made with a valid access token.
    public abstract class OAuth2Service
    {
        /// <summary>
        /// The serializer is static, so every service instance shares one for reading token
        /// responses.
        /// </summary>
        static readonly DataContractJsonSerializer TokenSerializer = new DataContractJsonSerializer(typeof(OAuth2Token));

        readonly IAuthHandler _authHandler;
        readonly OAuth2Config _config;
        /// <summary>
        /// Null means there is no usable token. RequestToken sets it, and Logout and
        /// AccessTokenTask clear it.
        /// </summary>
        string _accessToken;
        /// <summary>
        /// This is a UTC time set 60 seconds before the expiry the service reported, so a token is
        /// replaced a little early.
        /// </summary>
        DateTime _accessTokenEnd;
        readonly object _refreshGate = new object();
        Task _refresh;      // the refresh under way, which concurrent calls share: a refresh token may be good for one refresh only

        protected OAuth2Service(IAuthHandler authHandler, OAuth2Config config)
        {
            _authHandler = authHandler;
            _config = config;
        }

        /// <summary>
        /// The default does nothing; Logout calls it with the refresh token it has just cleared.
        /// </summary>
        protected virtual Task RevokeRefreshToken(string clientId, string secret, string refreshToken)
        {
            return Task.Factory.CompletedTask();
        }

        // Appended to the authorize URL.
        protected virtual string GetExtraAuthParam()
        {
            // The result is appended as is, with no separator, so a non-empty override must start
            // with & and escape its own values.
            return string.Empty;
        }

        public Task Login()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                // Without a stored refresh token there is nothing to refresh, so the browser flow
                // runs at once.
                if (_authHandler.RefreshToken == null)
                {
                    WebLogin().CompleteWithTCS(tcs);
                    return;
                }
                RefreshAccessToken().ContinueWithTCSTask(tcs, task =>
                {
                    // Only a refused token leads to the browser; any other failure, such as a
                    // network error, ends Login with that error.
                    if (task.IsFaulted && task.Exception.InnerException is CloudUnauthorizedAccessException)
                        WebLogin().CompleteWithTCS(tcs);
                    else
                        task.TransferToTCS(tcs);
                });
            });
        }

        public Task Logout()
        {
            // The token is read before it is cleared so that it can still be revoked. Because
            // local state is cleared first, the service counts as signed out even if revoking
            // fails.
            string refreshToken = _authHandler.RefreshToken;
            _accessToken = null;
            _authHandler.RefreshToken = null;
            if (refreshToken == null)
                return Task.Factory.CompletedTask();
            return RevokeRefreshToken(_config.ClientId, _config.Secret, refreshToken);
        }

        Task WebLogin()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                // A configured LocalPort is used as is; 0 takes a port from FreePort.
                int port = _config.LocalPort != 0 ? _config.LocalPort : FreePort();
                // This string is both the listener prefix and the redirect_uri, and it is sent
                // again unchanged when the code is exchanged. HttpListener requires the trailing
                // slash.
                string redirectUri = "http://127.0.0.1:" + port + "/";
                // The state is 32 hex characters, and the redirect is accepted only if it brings
                // this value back.
                string state = Guid.NewGuid().ToString("N");
                // Example: scopes {"a", "b"} become "&scope=a%20b", because they are joined with a
                // space before escaping.
                string authorizeUrl = _config.AuthURL + "?response_type=code"
                    + "&client_id=" + Uri.EscapeDataString(_config.ClientId)
                    + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
                    + "&state=" + state
                    + (_config.Scopes != null ? "&scope=" + Uri.EscapeDataString(string.Join(" ", _config.Scopes)) : string.Empty)
                    + GetExtraAuthParam();

                // The listener starts before the page is shown, so the redirect cannot arrive
                // before anything is listening.
                var listener = new HttpListener();
                listener.Prefixes.Add(redirectUri);
                listener.Start();
                // This is cancelled once the redirect has been handled, which signals
                // WebAuthenticate through its token and tells the continuation below to ignore the
                // dialog's end.
                var cancellation = new CancellationTokenSource();

                _authHandler.WebAuthenticate(new Uri(authorizeUrl), _config.Width, _config.Height, cancellation.Token).ContinueWith(task =>
                {
                    // After the redirect, the listener side owns the outcome, so the dialog's own
                    // ending is ignored.
                    if (cancellation.IsCancellationRequested)
                        return;
                    if (task.IsFaulted)
                        tcs.TrySetException(task.Exception.InnerExceptions);
                    else if (task.IsCanceled)
                        tcs.TrySetCanceled();
                    // A dialog that ends normally leaves tcs open and the listener running, so a
                    // redirect still on its way can finish the sign-in. A failed or canceled
                    // dialog closes the listener.
                    if (tcs.Task.IsCompleted)
                        listener.Close();
                }, TaskContinuationOptions.ExecuteSynchronously);

                // Only the first request that reaches the listener is handled, whatever its path.
                listener.GetContextAsync().ContinueWithTCS(tcs, context =>
                {
                    string code = context.Request.QueryString["code"];
                    // Both a code and the matching state are needed; a missing or different state
                    // counts as not approved.
                    bool approved = code != null && context.Request.QueryString["state"] == state;
                    byte[] page = Encoding.UTF8.GetBytes("<html><body>" + (approved ? "Signed in." : "Not signed in.") + " You can close this window.</body></html>");
                    // The finally block closes the listener and cancels the dialog even if writing
                    // the page fails.
                    try
                    {
                        context.Response.ContentType = "text/html; charset=utf-8";
                        context.Response.OutputStream.Write(page, 0, page.Length);
                        context.Response.Close();
                    }
                    finally
                    {
                        listener.Close();
                        cancellation.Cancel();
                    }

                    // The service's error parameter, which may be null, becomes the message, and
                    // the exception type lets callers tell a refusal apart from other failures.
                    if (!approved)
                        throw new CloudUnauthorizedAccessException(context.Request.QueryString["error"], null);
                    RequestToken("grant_type=authorization_code&code=" + Uri.EscapeDataString(code)
                        + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)).CompleteWithTCS(tcs);
                });
            });
        }

        /// <summary>
        /// Binding to port 0 lets the operating system pick a port, which is read and then released
        /// so that HttpListener can take it.
        /// </summary>
        static int FreePort()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        Task RefreshAccessToken()
        {
            // The lock makes the check and the start of a refresh one step, so calls arriving at
            // the same moment cannot start two refreshes.
            lock (_refreshGate)
            {
                string refreshToken = _authHandler.RefreshToken;
                // With no refresh token, the failure has the same type as a refused token, so
                // Login falls back to the browser.
                if (refreshToken == null)
                    return Task.Factory.FaultedTask(new CloudUnauthorizedAccessException());
                // Example: two calls arriving while no refresh is running get the same task and
                // cause one POST; a call arriving after that task has ended starts a new one.
                if (_refresh == null || _refresh.IsCompleted)
                    _refresh = RequestToken("grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(refreshToken));
                return _refresh;
            }
        }

        // Asks the token endpoint for an access token; keeps the refresh token it hands out.
        Task RequestToken(string grant)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                var req = HttpWebRequestExtension.CreateHttpWebRequestWithTimeout(_config.TokenURL);
                req.Method = "POST";
                // The body is form-encoded: the grant plus the client id and secret, each escaped.
                string body = grant + "&client_id=" + Uri.EscapeDataString(_config.ClientId) + "&client_secret=" + Uri.EscapeDataString(_config.Secret);
                req.SetStringBody(body).ContinueWithExceptionHandlerTCS(tcs, () =>
                {
                    req.GetJsonResponse<OAuth2Token>(TokenSerializer).ContinueWithExceptionHandlerTCS(tcs, token =>
                    {
                        _accessToken = token.accessToken;
                        // Example: expires_in 3600 gives an end 3540 seconds from now, and a
                        // missing value counts as 3600. A value under 60 gives an end already
                        // past, so the next call refreshes again.
                        _accessTokenEnd = DateTime.UtcNow.AddSeconds((token.expiresIn ?? 3600) - 60);
                        // A response without a refresh token keeps the stored one.
                        if (token.refreshToken != null)
                            _authHandler.RefreshToken = token.refreshToken;
                        tcs.TrySetResult();
                    }, HandleTokenException);
                }, HandleTokenException);
            });
        }

        static void HandleTokenException<T>(TaskCompletionSource<T> tcs, AggregateException exception)
        {
            // Only a WebException that carries an HTTP response is mapped; anything else is passed
            // on unchanged.
            var webException = exception.InnerException as WebException;
            var response = webException != null ? webException.Response as HttpWebResponse : null;
            if (response == null)
            {
                tcs.TrySetException(exception.InnerExceptions);
                return;
            }

            // 400 and 401 from the token endpoint become CloudUnauthorizedAccessException, which
            // Login answers with the browser flow. Any other status becomes CloudUnknownException
            // with the status text.
            Exception error = response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.Unauthorized
                ? (Exception)new CloudUnauthorizedAccessException(response.StatusDescription, webException)
                : new CloudUnknownException(response.StatusDescription, webException);
            // The response is disposed once its status has been read, since only the exception
            // goes on.
            response.Dispose();
            tcs.TrySetException(error);
        }

        // Runs action with a valid access token, refreshing it when it has expired or the service refused it.
        Task<T> AccessTokenTask<T>(Action<TaskCompletionSource<T>, string> action)
        {
            // Example: a request refused as unauthorized clears the token, gets a valid one
            // through a refresh and runs action once more. The second run completes the outer tcs
            // directly, so it is never retried again.
            return Task<T>.Factory.StartNewTCS(tcs =>
            {
                ValidAccessToken().ContinueWithTCS(tcs, accessToken =>
                {
                    Task<T>.Factory.StartNewTCS(tcs1 => action(tcs1, accessToken)).ContinueWithTCSTask(tcs, task =>
                    {
                        if (task.IsFaulted && task.Exception.InnerException is CloudUnauthorizedAccessException)
                        {
                            // The token is cleared only if it is still the one that failed, so a
                            // token that another call refreshed meanwhile is kept.
                            if (accessToken == _accessToken)
                                _accessToken = null;
                            ValidAccessToken().ContinueWithTCS(tcs, newToken => action(tcs, newToken));
                        }
                        else
                            task.TransferToTCS(tcs);
                    });
                });
            });
        }

        Task<string> ValidAccessToken()
        {
            return Task<string>.Factory.StartNewTCS(tcs =>
            {
                // A token is valid when it is set and not past its end. Otherwise the result is
                // whatever access token the refresh stored.
                if (_accessToken != null && DateTime.UtcNow < _accessTokenEnd)
                    tcs.TrySetResult(_accessToken);
                else
                    RefreshAccessToken().ContinueWithTCS(tcs, () => tcs.TrySetResult(_accessToken));
            });
        }

        public Task<T> HttpExecute<T>(string url, Action<TaskCompletionSource<T>, HttpWebRequest> action)
        {
            // new Uri throws here, before any task exists, when url is not a valid absolute URI.
            return HttpExecute(new Uri(url), action);
        }

        public Task<T> HttpExecute<T>(Uri uri, Action<TaskCompletionSource<T>, HttpWebRequest> action)
        {
            return AccessTokenTask<T>((tcs, accessToken) =>
            {
                var req = HttpWebRequestExtension.CreateHttpWebRequestWithTimeout(uri);
                // Each attempt builds a new request, so a retry after a refresh carries the new
                // token.
                req.Headers[HttpRequestHeader.Authorization] = "Bearer " + accessToken;
                action(tcs, req);
            });
        }

        public Task<T> ExternalDownloaderExecute<T>(string url, Action<TaskCompletionSource<T>, IExternalDownloader> action)
        {
            return AccessTokenTask<T>((tcs, accessToken) =>
            {
                // ExternalManager.ExternalTransfer is read on every attempt, so the host must have
                // set it before the first call.
                var downloader = ExternalManager.ExternalTransfer.CreateExternalDownloader(url);
                downloader.SetHeader("Authorization", "Bearer " + accessToken);
                action(tcs, downloader);
            });
        }

        public Task<T> ExternalUploaderExecute<T>(string url, Action<TaskCompletionSource<T>, IExternalUploader> action)
        {
            return AccessTokenTask<T>((tcs, accessToken) =>
            {
                var uploader = ExternalManager.ExternalTransfer.CreateExternalUploader(url);
                uploader.SetHeader("Authorization", "Bearer " + accessToken);
                action(tcs, uploader);
            });
        }
    }
}
