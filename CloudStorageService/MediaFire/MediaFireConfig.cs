/*
 * Holds a MediaFire application id and API key, both set once at construction and read-only.
 */
namespace CloudStorageService.MediaFire
{
    class MediaFireConfig
    {
        public readonly string applicationId;
        public readonly string APIKey;

        public MediaFireConfig(string applicationId, string APIKey)
        {
            this.applicationId = applicationId;
            this.APIKey = APIKey;
        }
    }
}
