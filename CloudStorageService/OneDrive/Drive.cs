/*
 * Data-contract classes that a serializer fills from a drive's JSON: Drive holds its id, type,
 * owner and quota, Owner wraps a User, and Quota holds the storage counters. Each DataMember Name
 * is the exact JSON key, so a field can be renamed freely but its Name cannot.
 */
using System;
using System.Runtime.Serialization;

namespace CloudStorageService.OneDrive
{
    [DataContract]
    internal class Drive
    {
        [DataMember(Name = "id")]
        public string id;
        [DataMember(Name = "driveType")]
        public string driveType;
        [DataMember(Name = "owner")]
        public Owner owner;
        [DataMember(Name = "quota")]
        public Quota quota;
    }
    [DataContract]
    internal class Owner
    {
        [DataMember(Name = "user")]
        public User user;
    }
    [DataContract]
    internal class User
    {
        [DataMember(Name = "displayName")]
        public string displayName;
        [DataMember(Name = "id")]
        public string id;
    }
    [DataContract]
    internal class Quota
    {
        /// <summary>
        /// The counters are Int64 so values beyond Int32 range fit, and a key missing from the JSON
        /// leaves its counter at 0.
        /// </summary>
        [DataMember(Name = "deleted")]
        public Int64 deleted;
        [DataMember(Name = "remaining")]
        public Int64 remaining;
        [DataMember(Name = "state")]
        public string state;
        [DataMember(Name = "total")]
        public Int64 total;
        [DataMember(Name = "used")]
        public Int64 used;
    }
}
