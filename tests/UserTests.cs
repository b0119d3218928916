/*
 * Tests for the repository's user features: groups, sign-in, recent sessions, cloud search
 * strings, default plate and instrument, and UI settings. Each test gets a repository from
 * Storage.Open, changes it, and often calls Storage.Reopen between writing and checking, replacing
 * its variable with the repository that call returns. It disposes that repository at the end. The
 * helpers at the bottom build login info with any number of group SIDs, signed sessions bound to
 * the SIM2000 instrument, and real files on disk for recent-session paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Domain.FileSerialization;
using Brimerel.MIP.Platform.FileStorage;
using Xunit;

namespace Brimerel.MIP.Platform.FileStorage.Tests
{
    public class UserTests
    {
        /// <summary>
        /// Id of the built-in Administrators group, which starts with one member whose SID is
        /// Storage.AdminSid.
        /// </summary>
        private static readonly Guid AdministratorsId = new Guid("A55F5169-A9D0-424A-AA9D-1F9A3E51A30A");

        [Fact]
        public void UserGroupsAreAddedUpdatedAndDeletedWithTheirMembers()
        {
            // Fresh storage starts with five privileges, each with a name and description, and
            // three built-in groups.
            Repository repository = Storage.Open();
            Assert.Equal(5, repository.GetPrivileges().Count());
            Assert.All(repository.GetPrivileges(), p => Assert.False(string.IsNullOrEmpty(p.Name) || string.IsNullOrEmpty(p.Description)));
            Assert.Equal(new[] { "Administrators", "AdvancedOperators", "Service" }, repository.GetAllUserGroups().Select(g => g.Name).OrderBy(n => n));
            Assert.Equal(Storage.AdminSid, repository.GetUserGroup(AdministratorsId).Users.Single().Sid);

            // The new group starts with only the first privilege and the admin user, so the update
            // below can be checked against both changes.
            UserGroup lab = new UserGroup
            {
                Id = Guid.NewGuid(),
                Name = "Lab",
                Privileges = repository.GetPrivileges().Take(1).ToList(),
                Users = new List<User> { repository.GetUser(Storage.AdminSid) }
            };
            Assert.True(repository.AddUserGroup(lab));
            Assert.Equal(Storage.AdminSid, repository.GetUserGroup(lab.Id).Users.Single().Sid);

            // Renaming and granting all five privileges are saved by one UpdateUserGroup call.
            lab.Name = "Laboratory";
            lab.Privileges = repository.GetPrivileges().ToList();
            Assert.True(repository.UpdateUserGroup(lab));
            repository = Storage.Reopen(repository);
            Assert.Equal("Laboratory", repository.GetUserGroup(lab.Id).Name);
            Assert.Equal(5, repository.GetUserGroup(lab.Id).Privileges.Count);
            // Deletion is refused here because the group still has a member; the same call
            // succeeds once Users is emptied.
            Assert.False(repository.DeleteUserGroup(lab.Id));

            // Saving an empty member list removes the group from the admin user's UserGroups,
            // which is what lets the delete below succeed.
            lab.Users = new List<User>();
            Assert.True(repository.UpdateUserGroup(lab));
            Assert.DoesNotContain(repository.GetUser(Storage.AdminSid).UserGroups, g => g.Id == lab.Id);
            Assert.True(repository.DeleteUserGroup(lab.Id));
            // A deleted group id gives null rather than an exception.
            Assert.Null(repository.GetUserGroup(lab.Id));
            repository.Dispose();
        }

        [Fact]
        public void BuiltInGroupsCannotBeDeletedAndAdministratorsCannotBeEdited()
        {
            Repository repository = Storage.Open();
            UserGroup administrators = repository.GetUserGroup(AdministratorsId);
            administrators.Name = "Renamed";

            // The update reports true, yet the check below shows that the Administrators name is
            // left as it was.
            Assert.True(repository.UpdateUserGroup(administrators));
            Assert.Equal("Administrators", repository.GetUserGroup(AdministratorsId).Name);
            // Administrators is skipped by the filter because it has a member; the empty built-in
            // groups still refuse deletion, so three groups remain.
            Assert.All(repository.GetAllUserGroups().Where(g => !g.Users.Any()), g => Assert.False(repository.DeleteUserGroup(g.Id)));
            Assert.Equal(3, repository.GetAllUserGroups().Count());
            repository.Dispose();
        }

        [Fact]
        public void SignInCreatesTheUserInTheCreateVersionAndUsersAreFoundAndKeepTheirKeys()
        {
            Repository repository = Storage.Open();
            // No group SIDs are passed, yet fresh storage still creates the user on sign-in.
            User ann = repository.GetUserWithLoginInfo(Login("S-1-5-21-1", @"LAB\ann"));

            Assert.Equal(ann.Id, repository.GetUser("S-1-5-21-1").Id);
            Assert.Equal("S-1-5-21-1", repository.GetUser(ann.Id).Sid);
            Assert.Equal(ann.Id, repository.GetUserByDomainName(@"LAB\ann").Id);
            // Two users: the admin that storage starts with, plus ann.
            Assert.Equal(2, repository.GetUsers().Count());

            ann.SecureKey = "secure";
            ann.PublicKey = "public";
            Assert.True(repository.UpdateUserSecurityKeys(ann));
            repository = Storage.Reopen(repository);
            Assert.Equal("public", repository.GetUser(ann.Id).PublicKey);
            // Signing in again with the same SID but a new domain name returns the same user and
            // stores the new name.
            Assert.Equal(ann.Id, repository.GetUserWithLoginInfo(Login("S-1-5-21-1", @"LAB\ann2")).Id);
            Assert.Equal(@"LAB\ann2", repository.GetUser("S-1-5-21-1").DomainName);
            repository.Dispose();
        }

        [Fact]
        public void SignInOutsideTheCreateVersionNeedsAStoredGroupSidAndGetsEachGroupOnce()
        {
            Repository repository = Storage.Open();
            // Sets up a user with SID S-GROUP and makes it a member of Administrators.
            // ApplicationVersion is then set to "1", so later sign-ins need a group SID that is
            // already stored.
            repository.GetUserWithLoginInfo(Login("S-GROUP", @"LAB\Operators"));
            UserGroup administrators = repository.GetUserGroup(AdministratorsId);
            administrators.Users.Add(repository.GetUser("S-GROUP"));
            repository.UpdateUserGroup(administrators);
            ApplicationSettings settings = repository.StoredApplicationSettings;
            settings.GetAllSettings().Single(s => s.Name == "ApplicationVersion").Value = "1";
            repository.SaveApplicationSettings(settings);
            repository = Storage.Reopen(repository);

            // Eve lists only an unknown group SID, so sign-in returns null and no user is stored.
            Assert.Null(repository.GetUserWithLoginInfo(Login("S-1-5-21-9", @"LAB\eve", "S-OTHER")));
            Assert.Null(repository.GetUser("S-1-5-21-9"));

            // Both group SIDs belong to Administrators, yet the returned user lists that group
            // once.
            User bob = repository.GetUserWithLoginInfo(Login("S-1-5-21-2", @"LAB\bob", Storage.AdminSid, "S-GROUP"));
            Assert.Equal(new[] { AdministratorsId }, bob.UserGroups.Select(g => g.Id));
            // The stored user has no groups; the membership appears only on the object that
            // sign-in returned.
            Assert.Empty(repository.GetUser("S-1-5-21-2").UserGroups);
            repository.Dispose();
        }

        [Fact]
        public void RecentSessionsComeNewestFirstAndKeepTheirPins()
        {
            Repository repository = Storage.Open();
            // The first result is already signed and carries the instrument name because
            // NewSession sets SignedByUser and the SIM2000 instrument.
            string[] paths = SessionFiles(2);
            RecentSessionPersistClass first = repository.UpdateOrAddRecentSession(NewSession(repository, paths[0]), Storage.AdminSid);
            repository.UpdateOrAddRecentSession(NewSession(repository, paths[1]), Storage.AdminSid);

            Assert.True(first.IsSigned);
            Assert.Equal("Varioskan LUX", first.InstrumentName);
            // The session added last is listed first.
            Assert.Equal(new[] { paths[1], paths[0] }, repository.GetRecentSessions(Storage.AdminSid).Select(s => s.Path));
            Assert.True(repository.ChangeIsPinned(Storage.AdminSid, paths[0], true).IsPinned);
            // Pinning a path that is not in the list returns null.
            Assert.Null(repository.ChangeIsPinned(Storage.AdminSid, "/nowhere.ses", true));

            repository = Storage.Reopen(repository);
            Assert.True(repository.GetRecentSessions(Storage.AdminSid).Single(s => s.Path == paths[0]).IsPinned);
            repository.Dispose();
        }

        [Fact]
        public void RecentSessionsDropTheOldestUnpinnedAtTenRefuseWhenAllArePinnedAndPruneMissingFiles()
        {
            Repository repository = Storage.Open();
            // Twelve files: ten fill the list, the eleventh forces a drop, and the twelfth is
            // offered when every entry is pinned.
            string[] paths = SessionFiles(12);
            foreach (string path in paths.Take(10))
            {
                repository.UpdateOrAddRecentSession(NewSession(repository, path), Storage.AdminSid);
            }

            // With paths[0] pinned, adding paths[10] drops paths[1], the oldest unpinned entry,
            // and keeps the count at ten.
            repository.ChangeIsPinned(Storage.AdminSid, paths[0], true);
            repository.UpdateOrAddRecentSession(NewSession(repository, paths[10]), Storage.AdminSid);
            List<string> recent = repository.GetRecentSessions(Storage.AdminSid).Select(s => s.Path).ToList();
            Assert.Equal(10, recent.Count);
            Assert.Contains(paths[0], recent);
            Assert.DoesNotContain(paths[1], recent);

            // After this loop every entry is pinned, so nothing can make room for a new session.
            foreach (string path in recent)
            {
                repository.ChangeIsPinned(Storage.AdminSid, path, true);
            }

            // Adding when all ten are pinned returns null and leaves the list unchanged.
            Assert.Null(repository.UpdateOrAddRecentSession(NewSession(repository, paths[11]), Storage.AdminSid));
            Assert.DoesNotContain(paths[11], repository.GetRecentSessions(Storage.AdminSid).Select(s => s.Path));

            // A session whose file is gone is left out of the list. After reopening, recreating
            // the file does not bring it back, so the entry was removed from storage and not just
            // hidden.
            File.Delete(paths[5]);
            Assert.Equal(9, repository.GetRecentSessions(Storage.AdminSid).Count());
            repository = Storage.Reopen(repository);
            File.WriteAllText(paths[5], "session");
            Assert.Equal(9, repository.GetRecentSessions(Storage.AdminSid).Count());
            repository.Dispose();
        }

        [Fact]
        public void CloudSearchStringsAndTheirFlagAreStoredPerUser()
        {
            Repository repository = Storage.Open();
            // A known user starts with an empty list and the flag set to false.
            Assert.Empty(repository.GetCloudSearchStrings(Storage.AdminSid));
            Assert.False(repository.GetIsPredefinedCloudSearchStringsSet(Storage.AdminSid));

            repository.SetCloudSearchStrings(Storage.AdminSid, new[] { "server1", "instrument2" });
            repository.SetIsPredefinedCloudSearchStringsSet(Storage.AdminSid, true);
            repository = Storage.Reopen(repository);

            Assert.Equal(new[] { "server1", "instrument2" }, repository.GetCloudSearchStrings(Storage.AdminSid));
            Assert.True(repository.GetIsPredefinedCloudSearchStringsSet(Storage.AdminSid));
            // An unknown SID gives null instead of an empty list.
            Assert.Null(repository.GetCloudSearchStrings("S-UNKNOWN"));
            repository.Dispose();
        }

        [Fact]
        public void UserDefaultsFallBackToTheBuiltInTemplateAndTheFamilyDefault()
        {
            Repository repository = Storage.Open();
            // The 384-well template is the only one with 24 columns.
            Guid plate384 = repository.PlateTemplates.Single(t => t.WellCountX == 24).Id;
            Assert.Equal(Storage.FallbackPlateTemplateId, repository.GetUserDefaultPlateTemplate(Storage.AdminSid).Id);
            Assert.True(repository.SetUserDefaultPlateTemplate(Storage.AdminSid, plate384));
            // An id that matches no template is refused and the earlier choice is kept.
            Assert.False(repository.SetUserDefaultPlateTemplate(Storage.AdminSid, Guid.NewGuid()));
            Assert.Equal(plate384, repository.GetUserDefaultPlateTemplate(Storage.AdminSid).Id);
            InstrumentType product1510 = InstrumentIdentification.InstrumentTypes.Single(t => t.ProductId == 1510);
            // With the 1510 instrument type passed in, the result is the fallback template, not
            // the user's 384-well choice.
            Assert.Equal(Storage.FallbackPlateTemplateId, repository.GetUserDefaultPlateTemplate(Storage.AdminSid, product1510).Id);

            // The default instrument starts as SIM2000; SIM1510 is accepted and an unknown serial
            // number is refused.
            Assert.Equal("SIM2000", repository.GetUserDefaultInstrument(Storage.AdminSid).SerialNumber);
            Assert.True(repository.SetUserDefaultInstrument(Storage.AdminSid, "SIM1510"));
            Assert.False(repository.SetUserDefaultInstrument(Storage.AdminSid, "UNKNOWN"));
            repository = Storage.Reopen(repository);

            Assert.Equal("SIM1510", repository.GetUserDefaultInstrumentSerialNumber(Storage.AdminSid));
            Assert.Equal(plate384, repository.GetUserDefaultPlateTemplate(Storage.AdminSid).Id);
            repository.Dispose();
        }

        [Fact]
        public void UserUISettingsAreStored()
        {
            Repository repository = Storage.Open();
            // A known user's settings start with no session path.
            UserSettings settings = repository.GetUserUISettings(Storage.AdminSid);
            Assert.Null(settings.SessionPath);

            settings.SessionPath = "/data/sessions";
            settings.ExportPath = "/data/export";
            repository.UpdateUserUISettings(Storage.AdminSid, settings);
            repository = Storage.Reopen(repository);

            Assert.Equal("/data/sessions", repository.GetUserUISettings(Storage.AdminSid).SessionPath);
            Assert.Equal("/data/export", repository.GetUserUISettings(Storage.AdminSid).ExportPath);
            // An unknown SID gives null settings, not an empty object.
            Assert.Null(repository.GetUserUISettings("S-UNKNOWN"));
            repository.Dispose();
        }

        /// <summary>
        /// With no group SIDs given, params makes UserGroups an empty list.
        /// </summary>
        private static UserLoginInfo Login(string sid, string domainName, params string[] groupSids)
        {
            return new UserLoginInfo { UserSid = sid, UserDomainName = domainName, UserGroups = groupSids.ToList() };
        }

        /// <summary>
        /// The SignedByUser state is what makes the stored recent session report IsSigned.
        /// </summary>
        private static Session NewSession(Repository repository, string path)
        {
            return new Session(path) { Instrument = repository.GetInstrument("SIM2000"), State = SessionState.SignedByUser };
        }

        /// <summary>
        /// Deletes and recreates one shared temp folder so that files from earlier runs do not
        /// linger. Each path gets a real file because recent sessions whose files are missing are
        /// dropped.
        /// </summary>
        private static string[] SessionFiles(int count)
        {
            string folder = Path.Combine(Path.GetTempPath(), "RecentSessions");
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }

            Directory.CreateDirectory(folder);
            string[] paths = Enumerable.Range(0, count).Select(i => Path.Combine(folder, "session" + i + ".ses")).ToArray();
            foreach (string path in paths)
            {
                File.WriteAllText(path, "session");
            }

            return paths;
        }
    }
}
