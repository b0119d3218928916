/*
 * Supplies the application's settings as a set of named string values, stored through the
 * inherited entity persistor. A static factory builds a complete default set, with the version
 * value chosen by a flag. The loading path falls back to these defaults only when the stored items
 * cannot be loaded, and a second path hands the defaults to the base class together with an
 * integrity Guid. The get and set methods convert between the ApplicationSettings host object and
 * the flat list of ApplicationSetting items the base class stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Domain.FileSerialization;
using Brimerel.MIP.Platform.Domain.Security;

namespace Brimerel.MIP.Platform.FileStorage
{
    /// <summary>
    /// Persists ApplicationSetting items and adds helpers for creating defaults and for moving
    /// settings in and out of an ApplicationSettings host.
    /// </summary>
    public class ApplicationSettingStorage : EntityPersistor<ApplicationSetting>
    {
        /// <summary>
        /// Builds a fresh default set without touching storage, so it can be called before any file
        /// exists; isDde only changes the ApplicationVersion value.
        /// </summary>
        public static ApplicationSettings CreateDefaultApplicationSettings(bool isDde = false)
        {
            // Holds 23 settings. Every value is a string, so booleans are stored as "True" or
            // "False" and numbers as digits, for example AutoLockTimeInSeconds "3600" (one hour)
            // with a maximum of "86400" (one day). Setting names are kept exactly as written,
            // because they are the keys stored as items.
            var defaultSettings = new[]
            {
                new ApplicationSetting
                {
                    // Each setting gets a new Guid on every call, so two default sets never share
                    // Ids even though their names and values match.
                    Id = Guid.NewGuid(),
                    Name = "InstrumentFamilyType",
                    Value = "Readers"
                },
                new ApplicationSetting
                {
                    Id = Guid.NewGuid(),
                    Name = "ApplicationVersion",
                    Value = isDde ? "2" : "0"
                },
                new ApplicationSetting
                {
                    Id = Guid.NewGuid(),
                    Name = "UILanguage",
                    Value = "en"
                },
                new ApplicationSetting
                {
                    Id = Guid.NewGuid(),
                    Name = "CommentRequired",
                    Value = "True"
                },
                new ApplicationSetting
                {
                    Id = Guid.NewGuid(),
                    Name = "AutoLockTimeInSeconds",
                    Value = "3600"
                },
                new ApplicationSetting
                {
                    Id = Guid.NewGuid(),
                    Name = "AutoLockTimeInSecondsMax",
                    Value = "86400"
                },
                new ApplicationSetting
                {
                    Id = Guid.NewGuid(),
                    Name = "CheckPlateBeforeExecution",
                    Value = "True"
                },
                new ApplicationSetting
                {
                    Id = Guid.NewGuid(),
                    Name = "OpticalResponseCompensation",
                    Value = "True"
                },
                new ApplicationSetting
                {
                    Id = Guid.NewGuid(),
                    Name = "LeavePlateInAfterExecution",
                    Value = "False"
                },
                new ApplicationSetting
                {
                    Id = Guid.NewGuid(),
                    Name = "GenerateIntrumentCommunicationLog",
                    Value = "False"
                },
                new ApplicationSetting
                {
                    Id = Guid.NewGuid(),
                    Name = "PhotometricDataNumberFormat",
                    Value = "4"
                },
                new ApplicationSetting
                {
                    Id = Guid.NewGuid(),
                    Name = "LuminescenceDataNumberFormat",
                    Value = "4"
                },
                new ApplicationSetting
                {
                    Id = Guid.NewGuid(),
                    Name = "AlphaScreenDataNumberFormat",
                    Value = "4"
                },
                new ApplicationSetting
                {
                    Id = Guid.NewGuid(),
                    Name = "TrfDataNumberFormat",
                    Value = "4"
                },
                new ApplicationSetting
                {
                    Id = Guid.NewGuid(),
                    Name = "FluorometricDataNumberFormat",
                    Value = "4"
                },
                new ApplicationSetting
                {
                    Id = Guid.NewGuid(),
                    Name = "CalculatedDataNumberFormatType",
                    Value = "SignificantDigits"
                },
                new ApplicationSetting
                {
                    Id = Guid.NewGuid(),
                    Name = "CalculatedDataNumberFormat",
                    Value = "4"
                },
                new ApplicationSetting
                {
                    Id = Guid.NewGuid(),
                    Name = "EmailServer",
                    Value = string.Empty
                },
                new ApplicationSetting
                {
                    Id = Guid.NewGuid(),
                    Name = "EmailAddress",
                    Value = string.Empty
                },
                new ApplicationSetting
                {
                    Id = Guid.NewGuid(),
                    Name = "LaboratoryName",
                    Value = string.Empty
                },
                new ApplicationSetting
                {
                    Id = Guid.NewGuid(),
                    Name = "LaboratoryAddress",
                    Value = string.Empty
                },
                new ApplicationSetting
                {
                    Id = Guid.NewGuid(),
                    Name = "LaboratoryPhoneNumner",
                    Value = string.Empty
                },
                new ApplicationSetting
                {
                    Id = Guid.NewGuid(),
                    Name = "LaboratoryEmail",
                    Value = string.Empty
                },
            };

            // Copies the array into a new list before wrapping it in the host.
            return new ApplicationSettings(new List<ApplicationSetting>(defaultSettings));
        }

        /// <summary>
        /// Loads stored settings and writes the defaults only when loading reports failure, so
        /// settings that already exist are left unchanged.
        /// </summary>
        public void LoadOrSetDefaultValues()
        {
            // Load returns false when stored items cannot be loaded; true skips the defaults
            // entirely.
            if (!Load())
            {
                // Uses the inherited IsDde flag, so the stored ApplicationVersion is "2" when it
                // is set and "0" otherwise.
                var appSettings = CreateDefaultApplicationSettings(IsDde);
                // Replaces the persistor's items with the full default list.
                SetAllItems(appSettings.GetAllSettings());
            }
        }

        /// <summary>
        /// Writes the defaults unconditionally, passing the integrity Guid to the base SetDefault
        /// along with them.
        /// </summary>
        public void SetDefaultValues(Guid integrity)
        {
            // New default objects are built here, so the Ids differ from any earlier default set.
            var appSettings = CreateDefaultApplicationSettings(IsDde);
            SetDefault(appSettings.GetAllSettings(), integrity);
        }

        /// <summary>
        /// Gets an application settings host with all settings from file.
        /// </summary>
        /// <returns>The application settings.</returns>
        public ApplicationSettings GetApplicationSettings()
        {
            // Materializes the stored items into a list so the host gets its own collection rather
            // than a lazy query.
            return new ApplicationSettings(GetAllItems(true).ToList());
        }

        /// <summary>
        /// Sets the individual settings from an application settings host.
        /// </summary>
        public void SetApplicationSettings(ApplicationSettings applicationSettings)
        {
            // Stores whatever the host currently holds by replacing all items through the base
            // SetAllItems.
            SetAllItems(applicationSettings.GetAllSettings());
        }
    }
}
