/*
 * Reads typed values by name from a list of settings it keeps rather than copies, so edits to
 * those instances show on the next read.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// The host of all application settings. A setting is changed through the instances that
    /// GetAllSettings returns.
    /// </summary>
    public class ApplicationSettings
    {
        private readonly List<ApplicationSetting> _settings;

        public ApplicationSettings(List<ApplicationSetting> settings)
        {
            _settings = settings;
        }

        public IEnumerable<ApplicationSetting> GetAllSettings()
        {
            return _settings;
        }

        public int ApplicationVersion
        {
            // Parsed with invariant culture; a value that is not an integer throws
            // FormatException.
            get { return int.Parse(GetValue("ApplicationVersion"), CultureInfo.InvariantCulture); }
        }

        public string InstrumentFamilyType
        {
            get { return GetValue("InstrumentFamilyType"); }
        }

        public string UILanguage
        {
            get { return GetValue("UILanguage"); }
        }

        private string GetValue(string name)
        {
            // The match is exact and case-sensitive; a missing name makes First throw
            // InvalidOperationException, and with duplicate names the earliest in the list wins.
            return _settings.First(s => s.Name == name).Value;
        }
    }
}
