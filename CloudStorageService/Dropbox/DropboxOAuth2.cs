/*
 * Builds an OAuth2Config for Dropbox's OAuth 2 authorize and token endpoints from a client id,
 * secret and callback URL.
 */
using CloudStorageService.OAuth2;

namespace CloudStorageService.Dropbox
{
    internal static class DropboxOAuth2
    {
        private const string AuthURL = "https://www.dropbox.com/oauth2/authorize";
        /// <summary>
        /// The out-of-band URL is the same as the authorize endpoint.
        /// </summary>
        private const string OOBURL = "https://www.dropbox.com/oauth2/authorize";
        private const string LogoutURL = "https://www.dropbox.com/logout?cont=";
        private const string TokenURL = "https://api.dropbox.com/oauth2/token";
        /// <summary>
        /// Fixed local port passed into the config.
        /// </summary>
        private const int LocalPort = 60810;

        public static OAuth2Config CreateConfig(string clientId, string secret, string callbackURL)
        {
            return new OAuth2Config(AuthURL, TokenURL, OOBURL, callbackURL,
                 clientId, secret, null, 600, 650, true, LocalPort);
        }
    }
}
