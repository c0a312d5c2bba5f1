/*
 * Holds an upload session's JSON: its target URL, its expiry as a raw string, and the next
 * expected ranges as unparsed strings.
 */
using System.Runtime.Serialization;
namespace CloudStorageService.OneDrive
{
    [DataContract]
    internal class UploadSession  
    {
        [DataMember(Name = "uploadUrl")]
        public string uploadUrl;
        [DataMember(Name = "expirationDateTime")]
        public string expirationDateTime;
        [DataMember(Name = "nextExpectedRanges")]
        public string[] nextExpectedRanges;
    }
}
