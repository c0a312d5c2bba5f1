/*
 * Holds the three SugarSync credential strings in readonly fields set once by the constructor, so
 * one config can be shared unchanged by many service instances.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text;
namespace CloudStorageService.SugarSync
{
    class SugarSyncConfig
    {
        public readonly string applicationId;
        public readonly string accessKeyId;
        public readonly string privateAccessKey;

        public SugarSyncConfig( string applicationId, string accessKeyId, string privateAccessKey )
        {
            this.applicationId = applicationId;
            this.accessKeyId = accessKeyId;
            this.privateAccessKey = privateAccessKey;
        }
    }
}
