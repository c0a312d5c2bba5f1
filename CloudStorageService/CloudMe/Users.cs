/*
 * Maps the SOAP login reply for DataContractSerializer: the body's loginResponse yields the user
 * id, the username, the home folder id and a list of drives, each with its folder id, current
 * size, quota limit and maximum file size.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace CloudStorageService.CloudMe
{
    #region Envelope
    [DataContractAttribute(Name = "Envelope", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
    class UserEnvelope
    {
        [DataMemberAttribute(Name = "Body")]
        public UserBody body;
    }
    #endregion

    #region Body
    [DataContractAttribute(Name = "Body", Namespace = "http://xcerion.com/xcRepository.xsd")]
    class UserBody
    {
        [DataMemberAttribute(Name = "loginResponse")]
        public User user;
    }
    #endregion

    #region User
    /// <summary>
    /// Only the relative Order matters: userid, username, home and drives must arrive in that
    /// sequence to be read, and unknown elements between them are skipped.
    /// </summary>
    [DataContractAttribute(Name = "loginResponse", Namespace = "")]
    class User
    {
        [DataMemberAttribute(Name = "userid", Order = 0)]
        public string userId;

        [DataMemberAttribute(Name = "username", Order = 1)]
        public string username;

        [DataMemberAttribute(Name = "home", Order = 7)]
        public string rootId;

        [DataMemberAttribute(Name = "drives", Order = 17)]
        public Drives drives;
    }
    #endregion

    #region Drives
    /// <summary>
    /// Collects repeated drive elements, named after Drive's contract, into a list. An empty drives
    /// element yields an empty list.
    /// </summary>
    [CollectionDataContractAttribute(Name = "drives", Namespace = "")]
    internal class Drives : List<Drive>
    { }
    #endregion

    #region Drive
    [DataContractAttribute(Name = "drive", Namespace = "")]
    class Drive
    {
        [DataMemberAttribute(Name = "folderId", Order = 2)]
        public string folderId;

        /// <summary>
        /// The sizes are Int64 and stay 0 when their element is absent.
        /// </summary>
        [DataMemberAttribute(Name = "currentSize", Order = 6)]
        public Int64 currentSize;

        [DataMemberAttribute(Name = "quotaLimit", Order = 7)]
        public Int64 quotaLimit;

        [DataMemberAttribute(Name = "maxFileSize", Order = 8)]
        public Int64 maxFileSize;
    }
    #endregion
}
