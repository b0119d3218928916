/*
 * Checks the audit trail in DDE mode. Login, settings and application-setting records are added
 * and the folder is reopened. GetAuditTrailRecords is then checked for how stored user data is
 * resolved, for a Verified flag that follows whether each dump's XML signature still matches, and
 * for filtering by user, record type and date range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.FileStorage;
using Xunit;

namespace Brimerel.MIP.Platform.FileStorage.Tests
{
    public class AuditTrailTests
    {
        private static readonly List<AuditTrailRecordType> SettingsOnly = new List<AuditTrailRecordType> { AuditTrailRecordType.Settings };

        [Fact]
        public void TheDdeAuditTrailKeepsLoginsAndSettingsAndChecksTheirSignatures()
        {
            Repository repository = Storage.Open(Storage.DdeType);
            Guid adminId = repository.GetUser(Storage.AdminSid).Id;
            // A failed login by a user the storage does not know. After reload the test expects
            // the id and domain name cleared, with the name kept only in the comment.
            AuditTrailLogin failed = new AuditTrailLogin { Success = false, UserDomainName = @"LAB\eve", UserId = Guid.NewGuid() };
            // Only the domain name is given; the stored record is expected to carry the admin
            // user's id and AdminSid.
            AuditTrailLogin success = new AuditTrailLogin { Success = true, UserDomainName = @"BUILTIN\Administrators" };
            // Signed and left unchanged, so Verified is expected to be true.
            AuditTrailSettings signed = new AuditTrailSettings
            {
                Id = Guid.NewGuid(), Date = DateTime.UtcNow, UserId = adminId, DataDump = Storage.Sign("<Settings><CommentRequired>False</CommentRequired></Settings>")
            };
            // Signed first and then changed from en to de, so the signature no longer matches the
            // content and Verified is expected to be false.
            AuditTrailApplicationSetting altered = new AuditTrailApplicationSetting
            {
                Id = Guid.NewGuid(), Date = DateTime.UtcNow, UserId = adminId, DataDump = Storage.Sign("<Setting><UILanguage>en</UILanguage></Setting>").Replace(">en<", ">de<")
            };
            repository.Add(failed);
            repository.Add(success);
            repository.Add(signed);
            repository.Add(altered);
            // Reopen disposes the repository and loads the same DDE folder again, so the checks
            // below read what was written to disk.
            repository = Storage.Reopen(repository, Storage.DdeType);

            AuditTrailLogin storedFailed = repository.GetAuditTrailLogin(failed.Id);
            Assert.Equal(Guid.Empty, storedFailed.UserId);
            Assert.Equal(string.Empty, storedFailed.UserDomainName);
            Assert.Contains(@"LAB\eve", storedFailed.Comment);
            Assert.Equal(adminId, repository.GetAuditTrailLogin(success.Id).UserId);
            Assert.Equal(Storage.AdminSid, repository.GetAuditTrailLogin(success.Id).UserSid);
            Assert.NotNull(repository.GetAuditTrailSettings(signed.Id));
            Assert.NotNull(repository.GetAuditTrailApplicationSetting(altered.Id));

            AuditTrailRecordModel all = repository.GetAuditTrailRecords(null, null, null, null);
            Assert.True(all.Success);
            Assert.Equal(4, all.Records.Count());
            Assert.True(all.Records.OfType<AuditTrailSettings>().Single().Verified);
            Assert.False(all.Records.OfType<AuditTrailApplicationSetting>().Single().Verified);
            // An empty type list is treated like null: all four records come back.
            Assert.Equal(4, repository.GetAuditTrailRecords(null, new List<AuditTrailRecordType>(), null, null).Records.Count());
            repository.Dispose();
        }

        [Fact]
        public void AuditRecordsAreFilteredByUserAndDatesAndADumpThatIsNotXmlFailsTheQuery()
        {
            Repository repository = Storage.Open(Storage.DdeType);
            Guid ann = Guid.NewGuid();
            // Ann has records on day and day+2, and another user has one on day+1.
            DateTime day = new DateTime(2026, 1, 10, 0, 0, 0, DateTimeKind.Utc);
            repository.Add(Unsigned(ann, day));
            repository.Add(Unsigned(ann, day.AddDays(2)));
            repository.Add(Unsigned(Guid.NewGuid(), day.AddDays(1)));

            Assert.Equal(2, repository.GetAuditTrailRecords(ann, SettingsOnly, null, null).Records.Count());
            // From day to day+1 the records at day and at day+1 are counted, so an end date equal
            // to a record's date is inclusive; day+2 falls outside.
            Assert.Equal(2, repository.GetAuditTrailRecords(null, SettingsOnly, day, day.AddDays(1)).Records.Count());
            // Ann from day+1 onward leaves only the day+2 record. It has no signature, so Verified
            // is false while the query still reports success.
            AuditTrailRecordModel late = repository.GetAuditTrailRecords(ann, SettingsOnly, day.AddDays(1), null);
            Assert.Equal(day.AddDays(2), late.Records.Single().Date);
            Assert.False(((AuditTrailSettings)late.Records.Single()).Verified);
            Assert.True(late.Success);

            // Once a record whose dump is not XML is stored, a Settings query is expected to
            // report failure instead of skipping the record.
            repository.Add(new AuditTrailApplicationSetting { Id = Guid.NewGuid(), Date = day, UserId = ann, DataDump = "not xml" });
            Assert.False(repository.GetAuditTrailRecords(null, SettingsOnly, null, null).Success);
            repository.Dispose();
        }

        /// <summary>
        /// A settings record whose dump is valid XML that carries no signature.
        /// </summary>
        private static AuditTrailSettings Unsigned(Guid userId, DateTime date)
        {
            return new AuditTrailSettings { Id = Guid.NewGuid(), Date = date, UserId = userId, DataDump = "<Settings />" };
        }
    }
}
