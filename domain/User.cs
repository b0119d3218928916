/*
 * Holds one stored user, with its identity, its kind, its flags, its keys and the groups it
 * belongs to. Every member is a data contract member, so all of these are written out and read
 * back together.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Brimerel.MIP.Platform.Domain
{
    public enum UserType
    {
        User,
        System
    }

    /// <summary>
    /// A user, stored together with the groups it belongs to.
    /// </summary>
    [DataContract]
    public class User : IEntity
    {
        private List<UserGroup> _userGroups;

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Sid { get; set; }

        [DataMember]
        public string DomainName { get; set; }

        [DataMember]
        public string FullName { get; set; }

        [DataMember]
        public string Info { get; set; }

        [DataMember]
        public UserType UserType { get; set; }

        [DataMember]
        public bool IsGroupCreated { get; set; }

        [DataMember]
        public bool IsActive { get; set; }

        [DataMember]
        public string SecureKey { get; set; }

        [DataMember]
        public string PublicKey { get; set; }

        [DataMember]
        public List<UserGroup> UserGroups
        {
            // DataContractSerializer does not run constructors or field initializers, so the field
            // stays null when the stored data has no group list. The getter then creates an empty
            // list and keeps it, so callers can add to it without a null check.
            get { return _userGroups ?? (_userGroups = new List<UserGroup>()); }
            set { _userGroups = value; }
        }
    }
}
