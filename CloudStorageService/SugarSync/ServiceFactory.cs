/*
 * Builds SugarSync cloud services; one shared configuration, created once from fixed application
 * credentials, is passed with the caller's auth handler into each new service.
 */
namespace CloudStorageService.SugarSync
{
    public static class ServiceFactory
    {
        private static readonly SugarSyncConfig sugarSyncConfig = SugarSyncService.CreateConfig(
                "YOUR_APPLICATION_ID",
                "YOUR_ACCESS_KEY_ID",
                "YOUR_PRIVATE_ACCESS_KEY");

        public static ICloudService Create(IAuthHandler handler)
        {
            return new SugarSyncService(handler, sugarSyncConfig);
        }
    }
}
