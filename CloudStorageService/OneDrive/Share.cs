/*
 * Data-contract classes for a permissions JSON response: Permissions holds an array of ShareLink
 * entries, each with its roles, an optional Link and an optional GrantedTo that reuses the drive
 * User class.
 */
using System.Runtime.Serialization;

namespace CloudStorageService.OneDrive
{
    [DataContract]
    internal class Permissions
    {
        [DataMember(Name = "@odata.context")]
        public string context;
        [DataMember(Name = "value")]
        public ShareLink[] value;
    }

    [DataContract]
    internal class GrantedTo
    {
        [DataMember(Name = "user")]
        public User user;
    }

    [DataContract]
    internal class ShareLink
    {
        [DataMember(Name = "id")]
        public string id;
        /// <summary>
        /// Roles stay raw strings, and an absent key leaves this null rather than an empty array.
        /// </summary>
        [DataMember(Name = "roles")]
        public string[] roles;
        [DataMember(Name = "link")]
        public Link link;
        [DataMember(Name = "grantedTo")]
        public GrantedTo grantedTo;
    }

    [DataContract]
    internal class Link
    {
        [DataMember(Name = "type")]
        public string type;
        [DataMember(Name = "webUrl")]
        public string webUrl;
    }
}
