/*
 * Creates the Google Drive service for an authentication handler. It picks one of two fixed OAuth2
 * configurations from the web authentication modes the handler reports. Both configurations share
 * the same redirect page and differ in their client credentials and the final flag.
 */
using CloudStorageService.OAuth2;
using static CloudStorageService.Utils;

namespace CloudStorageService.GoogleDrive
{
    public static class ServiceFactory
    {
        /// <summary>
        /// Built with the final flag true; chosen for handlers with the stronger authentication
        /// support tested in Create.
        /// </summary>
        static readonly OAuth2Config googleDriveConfigOOB = GoogleDriveOAuth2.CreateConfig(
                @"<GOOGLE_OAUTH_CLIENT_ID_OOB>",
                @"<GOOGLE_OAUTH_CLIENT_SECRET_OOB>",
                "https://www.vendor.example/cloudservices.htm",
                true
            );

        /// <summary>
        /// Built with the final flag false; the fallback for every other handler.
        /// </summary>
        static readonly OAuth2Config googleDriveConfigNoOOB = GoogleDriveOAuth2.CreateConfig(
               @"<GOOGLE_OAUTH_CLIENT_ID_NO_OOB>",
               @"<GOOGLE_OAUTH_CLIENT_SECRET_NO_OOB>",
               "https://www.vendor.example/cloudservices.htm",
               false
           );

        public static ICloudService Create(IAuthHandler handler)
        {
            WebAuthenticationMode mode = handler.SupportedWebAuthenticationMode;
            // The first config is chosen when the CEF flag is present, or when both localhost
            // flags are present together. A handler with only the webdialog localhost flag fails
            // the masked comparison and gets the second config.
            if (mode.HasFlag(WebAuthenticationMode.ABOVE_REDIRECT_URL_CEF_SUPPORT) || (mode & (WebAuthenticationMode.LOCALHOST_REDIRECT_URL_WEBDIALOG_SUPPORT|WebAuthenticationMode.LOCALHOST_REDIRECT_URL_BROWSER_SUPPORT)) == (WebAuthenticationMode.LOCALHOST_REDIRECT_URL_WEBDIALOG_SUPPORT| WebAuthenticationMode.LOCALHOST_REDIRECT_URL_BROWSER_SUPPORT)) 
            {
                return new GoogleDriveService(handler, googleDriveConfigOOB);
            }
            else
            {
                return new GoogleDriveService(handler, googleDriveConfigNoOOB);
            }
        }    
    }
}
