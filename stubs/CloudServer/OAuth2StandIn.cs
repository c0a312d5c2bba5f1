// Stand-in for the OAuth 2 sign-in of the cloud services: the authorize page approves at once, the token endpoint
// exchanges codes and refresh tokens for access tokens that expire, and revoke invalidates a refresh token.
using System;
using System.Collections.Generic;

namespace CloudServer
{
    public class OAuth2StandIn
    {
        readonly Dictionary<string, DateTime> _accessTokens = new Dictionary<string, DateTime>();
        readonly HashSet<string> _codes = new HashSet<string>();
        readonly HashSet<string> _refreshTokens = new HashSet<string>();

        public TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);
        public bool RotateRefreshTokens;     // hand out a new refresh token at each refresh (and drop the old one)

        public IEnumerable<string> RefreshTokens { get { return _refreshTokens; } }

        static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }

        // GET authorize?client_id&redirect_uri&state: approved at once, back to the redirect_uri with a code.
        public void Authorize(Request request, Response response)
        {
            string redirectUri = request.Query["redirect_uri"];
            if (string.IsNullOrEmpty(redirectUri) || string.IsNullOrEmpty(request.Query["client_id"]))
            {
                response.Text("invalid_request", status: 400);
                return;
            }
            string code = NewToken();
            _codes.Add(code);
            string state = request.Query["state"];
            response.Redirect(redirectUri + (redirectUri.Contains("?") ? "&" : "?") + "code=" + code + (state != null ? "&state=" + Uri.EscapeDataString(state) : ""));
        }

        // POST grant_type=authorization_code|refresh_token
        public void Token(Request request, Response response)
        {
            var form = request.Form;
            string refreshToken;
            if (form["grant_type"] == "authorization_code" && _codes.Remove(form["code"] ?? ""))
            {
                refreshToken = NewToken();
                _refreshTokens.Add(refreshToken);
            }
            else if (form["grant_type"] == "refresh_token" && _refreshTokens.Contains(form["refresh_token"] ?? ""))
            {
                refreshToken = form["refresh_token"];
                if (RotateRefreshTokens)
                {
                    _refreshTokens.Remove(refreshToken);
                    refreshToken = NewToken();
                    _refreshTokens.Add(refreshToken);
                }
            }
            else
            {
                response.Json(new Dictionary<string, object> { { "error", "invalid_grant" }, { "error_description", "Invalid grant" } }, 400);
                return;
            }
            string accessToken = NewToken();
            _accessTokens[accessToken] = DateTime.UtcNow + AccessTokenLifetime;
            response.Json(new Dictionary<string, object>
            {
                { "access_token", accessToken }, { "refresh_token", refreshToken },
                { "token_type", "bearer" }, { "expires_in", (long)AccessTokenLifetime.TotalSeconds },
            });
        }

        // POST or GET with token=: the refresh token no longer works.
        public void Revoke(Request request, Response response)
        {
            string token = request.Query["token"] ?? request.Form["token"];
            _refreshTokens.Remove(token ?? "");
            _accessTokens.Remove(token ?? "");
            response.Text("");
        }

        // Whether the request carries a known access token that has not expired.
        public bool Authorized(Request request)
        {
            DateTime end;
            string token = request.BearerToken;
            return token != null && _accessTokens.TryGetValue(token, out end) && DateTime.UtcNow < end;
        }

        public void ExpireAccessTokens()
        {
            foreach (var token in new List<string>(_accessTokens.Keys))
                _accessTokens[token] = DateTime.MinValue;
        }
    }
}
