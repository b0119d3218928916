/*
 * Checks what a repository does when it starts on a folder. A standard start writes the default
 * files, with no audit or .hsx files, and loads them the next time. A DDE start also writes the
 * audit files, a .hsx file beside each file and one shared integrity id, and it refuses a folder
 * with a missing, foreign or hand-edited file. A standard start replaces a missing user file or an
 * unreadable group file with defaults but throws for other broken files. The export test checks
 * that only factory data is written out.
 */
using System;
using System.IO;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.FileStorage;
using Xunit;

namespace Brimerel.MIP.Platform.FileStorage.Tests
{
    public class StorageStartTests
    {
        /// <summary>
        /// Written by every start.
        /// </summary>
        private static readonly string[] StandardFiles =
        {
            "ApplicationSettings.xml", "PlateTemplates.xml", "PlateAdapters.xml", "PlateTemplatesAdapters.xml", "Instruments.xml",
            "KFactors.xml", "Users.xml", "UserGroups.xml", "UserSettings.xml", "Curves.xml"
        };

        /// <summary>
        /// Written only in DDE mode.
        /// </summary>
        private static readonly string[] AuditFiles = { "AuditTrailSettings.xml", "AuditTrailApplicationSettings.xml", "AuditTrailLogin.xml" };

        [Fact]
        public void StandardStartCreatesTheDefaultsAndTheNextStartLoadsThem()
        {
            // Only this test uses the singleton. Its folder was cleared and its configuration set
            // to the Instance type by the module initializer.
            Repository repository = Repository.Instance;

            Assert.Same(repository, Repository.Instance);
            Assert.Equal(Storage.Folder(Storage.InstanceType), repository.StoragePath);
            Assert.All(StandardFiles, f => Assert.True(File.Exists(Path.Combine(repository.StoragePath, f)), f));
            Assert.All(AuditFiles, f => Assert.False(File.Exists(Path.Combine(repository.StoragePath, f)), f));
            Assert.Empty(Directory.GetFiles(repository.StoragePath, "*.hsx"));
            // Even in standard mode the integrity id is written into KFactors.xml.
            Assert.Contains(repository.Integrity.ToString(), File.ReadAllText(Path.Combine(repository.StoragePath, "KFactors.xml")));
            Curve curve = new Curve { Id = Guid.NewGuid() };
            repository.AddCurve(curve);

            // A second repository on the same folder, opened without clearing it, stands for the
            // next start. It sees the curve the singleton added and the six simulators, and the
            // integrity id in the file is unchanged.
            Repository next = Storage.Open(Storage.InstanceType, false);
            Assert.NotNull(next.GetCurve(curve.Id));
            Assert.Equal(6, next.GetAllInstruments().Count());
            Assert.Contains(repository.Integrity.ToString(), File.ReadAllText(Path.Combine(repository.StoragePath, "KFactors.xml")));
            next.Dispose();
        }

        [Fact]
        public void DdeStartWritesOneIntegrityIdWithHashesAndReloadsStrictly()
        {
            Repository repository = Storage.Open(Storage.DdeType);

            Assert.Equal(ApplicationVersion.Dde, repository.ApplicationVersion);
            foreach (string file in StandardFiles.Concat(AuditFiles))
            {
                // Every file, the audit files included, carries the same integrity id and has a
                // .hsx file with the same base name.
                Assert.Contains("<Integrity>" + repository.Integrity + "</Integrity>", File.ReadAllText(Storage.File(Storage.DdeType, file)));
                Assert.True(File.Exists(Storage.File(Storage.DdeType, Path.ChangeExtension(file, ".hsx"))), file);
            }

            // DDE mode adds the ElectronicSignatures privilege and gives it to the group whose id
            // UserGroup treats as the system-admin group.
            Assert.Contains(repository.GetPrivileges(), p => p.Type == Activity.ElectronicSignatures);
            Assert.Contains(repository.GetUserGroup(new Guid("A55F5169-A9D0-424A-AA9D-1F9A3E51A30A")).Privileges, p => p.Type == Activity.ElectronicSignatures);

            // The integrity id survives a reopen.
            Guid integrity = repository.Integrity;
            repository = Storage.Reopen(repository, Storage.DdeType);
            Assert.Equal(integrity, repository.Integrity);
            repository.Dispose();
        }

        [Fact]
        public void DdeStartRefusesAPartialFileSetAForeignFileAndAFileChangedByHand()
        {
            Storage.Open(Storage.DdeType).Dispose();
            // A DDE folder with one file missing is refused.
            File.Delete(Storage.File(Storage.DdeType, "Users.xml"));
            Exception partial = Assert.ThrowsAny<Exception>(() => Storage.Open(Storage.DdeType, false));
            Assert.Equal("Some file missing!", partial.Message);

            Storage.Open(Storage.DdeType).Dispose();
            // The KFactors files are copied out of one DDE folder and then put back into a freshly
            // created one, which has a new integrity id. The ids no longer agree, so the start
            // fails.
            string foreign = Path.Combine(Path.GetTempPath(), "ForeignKFactors");
            Directory.CreateDirectory(foreign);
            foreach (string name in new[] { "KFactors.xml", "KFactors.hsx" })
            {
                File.Copy(Storage.File(Storage.DdeType, name), Path.Combine(foreign, name), true);
            }

            Storage.Open(Storage.DdeType).Dispose();
            foreach (string name in new[] { "KFactors.xml", "KFactors.hsx" })
            {
                File.Copy(Path.Combine(foreign, name), Storage.File(Storage.DdeType, name), true);
            }

            Exception broken = Assert.ThrowsAny<Exception>(() => Storage.Open(Storage.DdeType, false));
            Assert.Equal("Integrity is broken", broken.Message);

            // A name edited by hand in either file, with its .hsx file left as it was, is expected
            // to make the DDE start fail.
            foreach (string name in new[] { "UserGroups.xml", "Instruments.xml" })
            {
                Storage.Open(Storage.DdeType).Dispose();
                string file = Storage.File(Storage.DdeType, name);
                File.WriteAllText(file, File.ReadAllText(file).Replace("<a:Name>", "<a:Name>X"));
                Assert.ThrowsAny<Exception>(() => Storage.Open(Storage.DdeType, false));
            }
        }

        [Fact]
        public void StandardStartReplacesMissingOrUnreadableSettingsButRefusesOtherBrokenFiles()
        {
            Repository repository = Storage.Open();
            // A fourth group is added, so the later count shows whether UserGroups.xml was read or
            // replaced.
            repository.AddUserGroup(new UserGroup { Id = Guid.NewGuid(), Name = "Lab", Privileges = repository.GetPrivileges().ToList() });
            repository.Dispose();
            File.WriteAllText(Storage.File(Storage.StandardType, "UserGroups.xml"), "not xml");
            File.Delete(Storage.File(Storage.StandardType, "Users.xml"));

            // With the unreadable group file and the missing user file, the standard start is
            // expected to fall back to the three built-in groups and recreate the admin user. It
            // still offers no ElectronicSignatures privilege, which only DDE mode adds.
            repository = Storage.Open(Storage.StandardType, false);
            Assert.Equal(3, repository.GetAllUserGroups().Count());
            Assert.NotNull(repository.GetUser(Storage.AdminSid));
            Assert.DoesNotContain(repository.GetPrivileges(), p => p.Type == Activity.ElectronicSignatures);
            repository.Dispose();

            // An unreadable KFactors.xml is not replaced with defaults; the start throws instead.
            File.WriteAllText(Storage.File(Storage.StandardType, "KFactors.xml"), "not xml");
            Assert.Equal("File corrupted", Assert.ThrowsAny<Exception>(() => Storage.Open(Storage.StandardType, false)).Message);

            Storage.Open().Dispose();
            string users = Storage.File(Storage.StandardType, "Users.xml");
            // Raising DataSchemaRevision in Users.xml from 1 to 2 makes the start refuse the file
            // as newer than it supports.
            File.WriteAllText(users, File.ReadAllText(users).Replace("<DataSchemaRevision>1<", "<DataSchemaRevision>2<"));
            Assert.Equal("Dataschemaversion is higher than supported.", Assert.ThrowsAny<Exception>(() => Storage.Open(Storage.StandardType, false)).Message);
        }

        [Fact]
        public void ExportWritesTheSystemFilesWithFactoryTemplatesKFactorsAndSimulatorsOnly()
        {
            // A template of its own linked to an adapter, a user k-factor and a real instrument
            // are added, so the export can be seen to leave them out.
            Repository repository = Storage.Open();
            PlateTemplate own = repository.GetPlateTemplate(Storage.FallbackPlateTemplateId);
            own.Id = Guid.NewGuid();
            own.ReadOnly = false;
            repository.AddPlateTemplate(own);
            repository.UpdateAdapterPlateTemplateLinks(repository.PlateAdapters.First().Id, new[] { own.Id, Storage.FallbackPlateTemplateId });
            KFactor kFactor = new KFactor { Id = Guid.NewGuid() };
            repository.AddKFactor(kFactor);
            repository.AddInstrument(new Instrument { SerialNumber = "REAL-EXPORT", InstrumentType = new InstrumentType { ProductId = 1510 } });
            string path = Path.Combine(Path.GetTempPath(), "SystemFilesExport");
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }

            repository.ExportSystemFiles(path);

            // Exactly six files are exported; the user, user-group, user-settings, curve and audit
            // files are not.
            Assert.Equal(
                new[] { "ApplicationSettings.xml", "Instruments.xml", "KFactors.xml", "PlateAdapters.xml", "PlateTemplates.xml", "PlateTemplatesAdapters.xml" },
                Directory.GetFiles(path).Select(Path.GetFileName).OrderBy(f => f));
            string exported = string.Concat(Directory.GetFiles(path).Select(File.ReadAllText));
            Assert.Contains(Storage.FallbackPlateTemplateId.ToString(), exported);
            // The fallback template and SIM2000 are exported and none of the added items are,
            // while ApplicationSettings.xml keeps InstrumentFamilyType.
            Assert.Contains("SIM2000", exported);
            Assert.DoesNotContain(own.Id.ToString(), exported);
            Assert.DoesNotContain(kFactor.Id.ToString(), exported);
            Assert.DoesNotContain("REAL-EXPORT", exported);
            Assert.Contains("InstrumentFamilyType", File.ReadAllText(Path.Combine(path, "ApplicationSettings.xml")));
            repository.Dispose();
        }
    }
}
