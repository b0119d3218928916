using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// A group of users with its privileges. Two groups with the same id are equal.
    /// </summary>
    [DataContract]
    public class UserGroup : IEntity
    {
        private static readonly Guid AdministratorsId = new Guid("A55F5169-A9D0-424A-AA9D-1F9A3E51A30A");

        /// <summary>
        /// Administrators, AdvancedOperators and Service.
        /// </summary>
        private static readonly Guid[] BuiltInIds =
        {
            AdministratorsId,
            new Guid("1257A83E-5CDB-42EC-B379-99F2E4FCCA74"),
            new Guid("83159280-E88F-4651-BC86-244B5BB433B9")
        };

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public List<Privilege> Privileges { get; set; }

        /// <summary>
        /// The members, filled in on reading; users are stored with their groups, not groups with
        /// their users.
        /// </summary>
        public List<User> Users { get; set; }

        /// <summary>
        /// The Administrators group is the system-admin group.
        /// </summary>
        public bool IsSysAdmin
        {
            get { return Id == AdministratorsId; }
        }

        public bool CanEdit
        {
            get { return !IsSysAdmin; }
        }

        public bool CanDelete
        {
            get { return !BuiltInIds.Contains(Id); }
        }

        public override bool Equals(object obj)
        {
            UserGroup other = obj as UserGroup;
            return other != null && other.Id == Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }
}
