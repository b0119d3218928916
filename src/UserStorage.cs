using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Domain.FileSerialization;

namespace Brimerel.MIP.Platform.FileStorage
{
    public class UserStorage : EntityPersistor<User>
    {
        /// <summary>
        /// The seed is the single built-in administrators user, holding every default group.
        /// </summary>
        public void SetDefault(IEnumerable<UserGroup> defaultUserGroups, Guid integrity)
        {
            base.SetDefault(CreateBuiltInUsers(defaultUserGroups), integrity);
        }

        /// <summary>
        /// Update the private and public keys for the User with the same id as the given updated Users.
        /// </summary>
        /// <param name="updated">The User that has updated keys.</param>
        /// <returns>True if the User was updated, false otherwise.</returns>
        public bool UpdateUserSecurityKeys(User updated)
        {
            var existing = GetItem(updated.Id, true);

            if (existing != null)
            {
                existing.SecureKey = updated.SecureKey;
                existing.PublicKey = updated.PublicKey;

                // The fetched copy is changed and then stored again through RemoveAndAdd; only the
                // two key fields come from the caller.
                RemoveAndAdd(existing);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Anytime a user tries to log in to the MiP application, read in that user's info from the file, or write it out to the file if they're not there already.
        /// This will return the User, as well as all of their UserGroups.
        /// </summary>
        /// <param name="uInfo">The info of the User.</param>
        /// <returns>The user with all of their UserGroups, or null if the user could not be found, and applicationVersion is set to not Create.</returns>
        public User GetUserWithLoginInfo(UserLoginInfo uInfo, ApplicationVersion applicationVersion)
        {
            var user = GetUser(uInfo.UserSid);

            if (user == null)
            {
                // An unknown user is stored when the version is Create, or when some stored
                // entry's Sid is one of the user's groups (for example the built-in S-1-5-32-544
                // entry); otherwise sign-in yields null and nothing is written.
                if (applicationVersion == ApplicationVersion.Create ||
                    IsAny(u => uInfo.UserGroups.Contains(u.Sid)))
                {
                    user = new User
                    {
                        Id = Guid.NewGuid(),
                        Sid = uInfo.UserSid,
                        DomainName = uInfo.UserDomainName,
                        FullName = uInfo.UserDomainName,
                        UserType = UserType.User,
                        IsGroupCreated = true,
                        IsActive = true
                    };

                    AddUser(user);
                }
                else
                {
                    return null;
                }
            }
            else
            {
                // Update domain name
                user.DomainName = uInfo.UserDomainName;
                user.IsActive = true;

                RemoveAndAdd(user);
            }
                
            // Memberships are pulled from stored entries whose Sid matches one of the sign-in
            // groups, and each of those entries' UserGroups is taken; the ToList forces the lookup
            // to run before CloneItem is called.
            var allUserGroups = GetItems(ug => uInfo.UserGroups.Contains(ug.Sid), true).ToList().SelectMany(ug => ug.UserGroups);

            var newUser = CloneItem(user);
            // Only groups the stored user does not already hold are appended, so a group held
            // directly and also through a matching entry appears once. These inherited groups go
            // on the returned clone alone and are never written back to the file.
            newUser.UserGroups.AddRange(allUserGroups.Distinct().Where(g => !user.UserGroups.Contains(g)));
            return newUser;
        }

        public bool AddUser(User user)
        {
            // Both Id and Sid must be unique; a clash on either one leaves storage unchanged and
            // returns false.
            if (IsAny(s => s.Id == user.Id || s.Sid == user.Sid))
            {
                return false;
            }
            return Add(user);
        }

        public User GetUser(string sid, bool clone = false)
        {
            return GetItems(s => s.Sid == sid, clone).FirstOrDefault();
        }

        public User GetUserByDomainName(string userDomainName, bool clone = false)
        {
            return GetItems(u => u.DomainName == userDomainName, clone).FirstOrDefault();
        }

        public IEnumerable<User> GetUsersHavingUserGroup(Guid userGroupId)
        {
            return GetItems(s => s.UserGroups.Any(a => a.Id == userGroupId), true).ToList();
        }

        public bool IsUserGroupInUse(Guid userGroupId)
        {
            return IsAny(s => s.UserGroups.Any(a => a.Id == userGroupId));
        }

        public void AddUserGroup(UserGroup userGroup)
        {
            if (userGroup.Users == null || userGroup.Users.Count == 0)
                return;

            foreach (var user in userGroup.Users)
            {
                var u = GetUser(user.Sid);
                // Users not found by Sid are skipped, and a user who already has the group keeps
                // it unchanged, so calling this twice adds nothing more.
                if (u != null && !u.UserGroups.Any(a => a.Id == userGroup.Id))
                {
                    u.UserGroups.Add(userGroup);
                    RemoveAndAdd(u);
                }
            }
        }

        public void UpdateUserGroupToUsers(UserGroup userGroup)
        {
            var updatedGroupUsers = new HashSet<string>();
            var addUserList = new List<User>();

            if (userGroup.Users != null)
            {
                //check userGroup.Users
                foreach (var user in userGroup.Users)
                {
                    if (IsAny(s => s.Sid == user.Sid))
                    {
                        updatedGroupUsers.Add(user.Sid);
                    }
                    else
                    {
                        addUserList.Add(user);
                    }
                }
            }

            //remove or add userGroup to exited Users
            foreach (var user in GetAllItems(true))
            {
                if (updatedGroupUsers.Contains(user.Sid))
                {
                    user.UserGroups.RemoveAll(a => a.Id == userGroup.Id);
                    user.UserGroups.Add(userGroup);
                    RemoveAndAdd(user);
                }
                else if (user.UserGroups.Any(a => a.Id == userGroup.Id))
                {
                    user.UserGroups.RemoveAll(a => a.Id == userGroup.Id);
                    RemoveAndAdd(user);
                }
            }

            //add a new user if necessary
            foreach (var user in addUserList)
            {
                // Users not yet stored are added with the group attached, once only, so a group
                // already on the incoming user is not duplicated.
                if (!user.UserGroups.Any(a => a.Id == userGroup.Id))
                {
                    user.UserGroups.Add(userGroup);
                }
                Add(user);
            }
        }

        private IEnumerable<User> CreateBuiltInUsers(IEnumerable<UserGroup> defaultUserGroups)
        {
            //Local admin
            var adminUser = new User
            {
                Id = new Guid("4234DFED-4663-4D65-ADD8-0FCDB317E1D9"),
                Sid = "S-1-5-32-544",
                DomainName = @"BUILTIN\Administrators",
                Info = "Created by Default Data",
                UserType = UserType.System,
                UserGroups = new List<UserGroup>(defaultUserGroups)
            };


            return new[]
                        {adminUser};
        }
    }
}
