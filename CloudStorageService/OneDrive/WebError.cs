/*
 * Maps an error JSON body: WebError wraps one Error, whose innererror nests another Error, forming
 * a chain that ends at null.
 */
using System.Runtime.Serialization;

namespace CloudStorageService.OneDrive
{

    [DataContract]
    internal class WebError
    {
        [DataMember(Name = "error")]
        public Error error;
    }

    [DataContract]
    internal class Error
    {
        [DataMember(Name = "code")]
        public string code;
        [DataMember(Name = "message")]
        public string message;
        [DataMember(Name = "innererror")]
        public Error innererror;
    }

}
