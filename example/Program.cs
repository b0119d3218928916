/*
 * Console example that opens the shared repository singleton. It prints the storage folder and the
 * application version, then every instrument, plate template, plate adapter, k-factor, user and
 * user group the repository returns. It disposes the repository at the end.
 */
using System;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.FileStorage;

namespace Brimerel.MIP.Platform.FileStorage.Example
{
    /// <summary>
    /// Opens the storage as a caller of the library would and prints what it holds.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // The tests expect every read of Instance to return this same object, whose folder
            // follows the type set in the "version" configuration section.
            Repository repository = Repository.Instance;
            Console.WriteLine("Storage: " + repository.StoragePath);
            Console.WriteLine("Version: " + repository.ApplicationVersion);
            foreach (Instrument instrument in repository.GetAllInstruments())
            {
                Console.WriteLine("Instrument: " + instrument.SerialNumber + " " + instrument.Name + (instrument.IsSimulator ? " (simulator)" : ""));
            }

            foreach (PlateTemplate plateTemplate in repository.PlateTemplates)
            {
                Console.WriteLine("Plate template: " + plateTemplate.Name + " " + plateTemplate.Id);
            }

            foreach (PlateAdapter plateAdapter in repository.PlateAdapters)
            {
                // TrayZHeight is the adapter's stored height; the tests expect 12.5 for adapter 1
                // and 20.0 for adapter 2 on a fresh folder.
                Console.WriteLine("Plate adapter: " + plateAdapter.Number + ", tray height " + plateAdapter.TrayZHeight + ", " + plateAdapter.PlateTemplates.Count + " templates");
            }

            foreach (KFactor kFactor in repository.KFactors)
            {
                Console.WriteLine("K-factor: " + kFactor.Id + (kFactor.ReadOnly ? " (read-only)" : ""));
            }

            foreach (User user in repository.GetUsers())
            {
                Console.WriteLine("User: " + user.DomainName + " " + user.Sid);
            }

            foreach (UserGroup userGroup in repository.GetAllUserGroups())
            {
                // Both Privileges and Users are dereferenced, so each group the repository returns
                // is taken to carry both lists.
                Console.WriteLine("User group: " + userGroup.Name + ", " + userGroup.Privileges.Count + " privileges, " + userGroup.Users.Count + " users");
            }

            repository.Dispose();
        }
    }
}
