namespace CloudStorageService.Dropbox
{
    // ServiceFactory class creates Dropbox service; the languages choose the callback page
    public static class ServiceFactory
    {
        /// <summary>
        /// callbackLang selects the path of the redirect page, and lang is passed to that page as a
        /// query value.
        /// </summary>
        public static ICloudService Create(IAuthHandler handler, string lang, string callbackLang)
        {
            return new DropboxService(handler, DropboxOAuth2.CreateConfig("YOUR_DROPBOX_APP_KEY", "YOUR_DROPBOX_APP_SECRET",
                "https://redirect.example/" + callbackLang + "/cloudservices.htm?lang=" + lang));
        }
    }
}
