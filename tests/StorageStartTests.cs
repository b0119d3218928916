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
        private static readonly string[] StandardFiles =
        {
            "ApplicationSettings.xml", "PlateTemplates.xml", "PlateAdapters.xml", "PlateTemplatesAdapters.xml", "Instruments.xml",
            "KFactors.xml", "Users.xml", "UserGroups.xml", "UserSettings.xml", "Curves.xml"
        };

        private static readonly string[] AuditFiles = { "AuditTrailSettings.xml", "AuditTrailApplicationSettings.xml", "AuditTrailLogin.xml" };

        [Fact]
        public void Job01_StandardStartCreatesTheDefaultsAndTheNextStartLoadsThem()
        {
            Repository repository = Repository.Instance;

            Assert.Same(repository, Repository.Instance);
            Assert.Equal(Storage.Folder(Storage.InstanceType), repository.StoragePath);
            Assert.All(StandardFiles, f => Assert.True(File.Exists(Path.Combine(repository.StoragePath, f)), f));
            Assert.All(AuditFiles, f => Assert.False(File.Exists(Path.Combine(repository.StoragePath, f)), f));
            Assert.Contains(repository.Integrity.ToString(), File.ReadAllText(Path.Combine(repository.StoragePath, "KFactors.xml")));
            Curve curve = new Curve { Id = Guid.NewGuid() };
            repository.AddCurve(curve);

            Repository next = Storage.Open(Storage.InstanceType, false);
            Assert.NotNull(next.GetCurve(curve.Id));
            Assert.Equal(6, next.GetAllInstruments().Count());
            Assert.Contains(repository.Integrity.ToString(), File.ReadAllText(Path.Combine(repository.StoragePath, "KFactors.xml")));
            next.Dispose();
        }
    }
}
