/*
 * Holds the endpoint URLs for Dropbox's OAuth 1.0 flow and builds an OAuthConfig from an app key,
 * secret and callback URL.
 */
using CloudStorageService.OAuth;

namespace CloudStorageService.Dropbox
{
    internal static class DropboxOAuth
    {
        private const string RequestURL = "https://api.dropbox.com/1/oauth/request_token";
        private const string AuthURL = "https://www.dropbox.com/1/oauth/authorize";
        private const string AccessURL = "https://api.dropbox.com/1/oauth/access_token";
        private const string DenyURL = "https://www.dropbox.com/home";
        private const string LogoutURL = "https://www.dropbox.com/logout?cont=";

        public static OAuthConfig CreateConfig(string key, string secret, string callbackURL)
        {
            return new OAuthConfig(RequestURL, AuthURL, AccessURL,
                callbackURL, DenyURL, key, secret, 600, 650, false);
        }

        /// <summary>
        /// Percent-escapes the full URI and sets it as the cont query value of the logout URL, so
        /// the result always points at the logout page.
        /// </summary>
        public static System.Uri FixAuthURL(System.Uri uri)
        {
            return new System.Uri(LogoutURL + System.Uri.EscapeDataString(uri.AbsoluteUri));
        }
    }
}
