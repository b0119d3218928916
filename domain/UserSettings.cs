namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// A user's UI settings: the user's paths. Stored as XML (XmlSerializer).
    /// </summary>
    public class UserSettings
    {
        public string SessionPath { get; set; }

        public string ExportPath { get; set; }
    }
}
