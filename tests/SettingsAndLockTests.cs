/*
 * Checks the stored application settings and the locks on sessions and instruments, on a fresh
 * standard folder.
 */
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.FileStorage;
using Xunit;

namespace Brimerel.MIP.Platform.FileStorage.Tests
{
    public class SettingsAndLockTests
    {
        [Fact]
        public void ApplicationSettingsAreReadChangedAndSaved()
        {
            Repository repository = Storage.Open();
            // A fresh folder reports ApplicationVersion.Create, while the stored setting reads 0.
            Assert.Equal(ApplicationVersion.Create, repository.ApplicationVersion);
            Assert.Equal(0, repository.StoredApplicationSettings.ApplicationVersion);
            Assert.Equal("Readers", repository.InstrumentFamilyType);
            Assert.Equal("en", repository.UILanguage);

            ApplicationSettings settings = repository.StoredApplicationSettings;
            // Settings are changed in the generic list by name. Storing 1 as ApplicationVersion is
            // expected to read back as ApplicationVersion.Qualifier after a reopen.
            settings.GetAllSettings().Single(s => s.Name == "UILanguage").Value = "de";
            settings.GetAllSettings().Single(s => s.Name == "ApplicationVersion").Value = "1";
            repository.SaveApplicationSettings(settings);
            // The new language applies right after saving, not only after a reopen.
            Assert.Equal("de", repository.UILanguage);

            repository = Storage.Reopen(repository);
            Assert.Equal("de", repository.UILanguage);
            Assert.Equal(ApplicationVersion.Qualifier, repository.ApplicationVersion);
            repository.Dispose();
        }

        [Fact]
        public void SessionLocksMatchPathsExactlyAndInstrumentLocksIgnoreCase()
        {
            Repository repository = Storage.Open();
            repository.LockSession("/data/a.ses");
            repository.LockInstrument("ab1");

            // Session paths compare case-sensitively, while instrument serials match in any case,
            // both for locking and for unlocking.
            Assert.True(repository.IsSessionLocked("/data/a.ses"));
            Assert.False(repository.IsSessionLocked("/data/A.ses"));
            Assert.True(repository.IsLockedInstrument("AB1"));

            repository.UnlockSession("/data/a.ses");
            repository.UnlockInstrument("Ab1");
            Assert.False(repository.IsSessionLocked("/data/a.ses"));
            Assert.False(repository.IsLockedInstrument("ab1"));
            repository.Dispose();
        }
    }
}
