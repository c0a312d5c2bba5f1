/*
 * Builds the OAuth2 configuration for the Microsoft identity platform v2.0 authorize and token
 * endpoints. It asks for offline_access, which allows a refresh token to be issued, and
 * files.readwrite.all. The two-argument overload uses the built-in callback URL, and the
 * three-argument one takes the caller's.
 */
namespace CloudStorageService.OneDrive
{
    using CloudStorageService.OAuth2;

    internal static class OneDriveOAuth2
    {
        private const string AuthURL = "https://login.microsoftonline.com/common/oauth2/v2.0/authorize";
        private const string TokenURL = "https://login.microsoftonline.com/common/oauth2/v2.0/token";
        private const string CallbackURL = "https://www.vendor.example/cloudservices.htm"; // used for Native Application
        private const string OfflineScope = "offline_access";
        private const string ReadWriteScope = "files.readwrite.all";

        public static OAuth2Config CreateConfig(string clientId, string secret)
        {
            return CreateConfig(clientId, secret, CallbackURL);
        }

        public static OAuth2Config CreateConfig(string clientId, string secret, string callbackURL)
        {
            return new OAuth2Config(AuthURL, TokenURL, AuthURL, callbackURL, clientId, secret, new string[] { OfflineScope, ReadWriteScope }, 
				520, 770, true, 60803);
        }
    }
}
