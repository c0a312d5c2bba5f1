/*
 * Holds the Box OAuth2 endpoints. CreateConfig packs them with the client credentials into an
 * OAuth2Config, and RevokeRefreshToken sends a form-encoded POST that revokes a refresh token.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using CloudStorageService.OAuth2;

namespace CloudStorageService.Box
{
    static class BoxOAuth2
    {
        const string AuthURL = "https://app.box.com/api/oauth2/authorize";
        const string TokenURL = "https://api.box.com/oauth2/token";
        const string RevokeURL = "https://api.box.com/oauth2/revoke";

        public static OAuth2Config CreateConfig(string clientId, string secret, string callbackURL)
        {
            // AuthURL is passed in both the first and third positions; the numeric arguments are
            // passed as given.
            return new OAuth2Config(AuthURL, TokenURL, AuthURL, callbackURL, clientId, secret, null, 520, 720, true, 60806);
        }

        public static Task RevokeRefreshToken(string clientId, string secret, string refreshToken)
        {
            // Each value is escaped so that characters such as & or = inside a secret or token
            // cannot split the form fields.
            string data = string.Format("client_id={0}&client_secret={1}&token={2}", Uri.EscapeDataString(clientId), Uri.EscapeDataString(secret), Uri.EscapeDataString(refreshToken));

            HttpWebRequest req = HttpWebRequestExtension.CreateHttpWebRequestWithTimeout(RevokeURL);
            req.Method = "POST";

            return Task.Factory.StartNewTCS((tcs) =>
            {
                // The body must be fully written before the response is requested; the task
                // completes once that response arrives.
                req.SetStringBody(data).ContinueWithTCS(tcs, () =>
                {
                    req.GetVoidResponse().CompleteWithTCS(tcs);
                });
            });
        }
    }
}
