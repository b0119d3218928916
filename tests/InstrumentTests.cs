/*
 * Checks instrument storage on a fresh standard folder, which starts with six simulators. Real
 * builds instruments that hold only a serial number, a name and a product id. The repository is
 * expected to fill in the catalogue type and to refuse unknown products and duplicate serials.
 * Renames and updates must survive a reopen. The user's default instrument and the closest match
 * must be chosen as the assertions lay out.
 */
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.FileStorage;
using Xunit;

namespace Brimerel.MIP.Platform.FileStorage.Tests
{
    public class InstrumentTests
    {
        [Fact]
        public void InstrumentsAreAddedRenamedUpdatedMatchedAndRemoved()
        {
            Repository repository = Storage.Open();
            Assert.Equal(6, repository.GetAllInstruments().Count(i => i.IsSimulator));
            // While no real instrument exists, the family default is the simulator of type
            // VARIOSKAN_LUX_ID.
            Assert.Equal(InstrumentIdentification.VARIOSKAN_LUX_ID, repository.GetDefaultInstrumentOfFamily().InstrumentType.Id);
            Instrument reader = Real("R1510", 1510);
            reader.IncubatorSetTemperature = 30;
            // The module names its adapter by number only. After reload it is expected to carry
            // the stored adapter 2 with its tray height of 20.0.
            reader.Modules.Add(new InstrumentModule { ModuleType = InstrumentModuleType.Plate, PlateAdapter = new PlateAdapter { Number = 2 } });

            Assert.True(repository.AddInstrument(reader));
            // Product id 1510 is expected to resolve to the catalogue identifier Product1510.
            Assert.Equal("Product1510", repository.GetInstrument("R1510").InstrumentType.Identifier);
            Assert.True(repository.RenameInstrument("R1510", "Renamed"));
            Instrument changed = repository.GetInstrument("R1510");
            // An empty name passed to UpdateInstrument with false keeps the name given by the
            // rename, while the new temperature of 37 is stored.
            changed.Name = "";
            changed.IncubatorSetTemperature = 37;
            Assert.True(repository.UpdateInstrument(changed, false));
            repository = Storage.Reopen(repository);

            Instrument stored = repository.GetInstrument("R1510");
            Assert.Equal("Renamed", stored.Name);
            Assert.Equal(37, stored.IncubatorSetTemperature);
            Assert.Equal(20.0m, stored.GetInstrumentModules(true, true).Single().PlateAdapter.TrayZHeight);
            Assert.True(repository.InstrumentExists("R1510"));
            // Once a real instrument exists, the family default moves from the simulator to R1510.
            // For fluoroskan the simulator SIM374 stays the default.
            Assert.Equal("R1510", repository.GetDefaultInstrumentOfFamily().SerialNumber);
            Assert.Equal("SIM374", repository.GetDefaultInstrumentOfFamily("fluoroskan").SerialNumber);
            // For the 1510 simulator the closest match is the real reader with the same product
            // id.
            Assert.Equal("R1510", repository.FindClosestMatch(repository.GetInstrument("SIM1510"), repository.GetUser(Storage.AdminSid), true).SerialNumber);

            // The reopen shows that the removal was written to disk.
            Assert.True(repository.RemoveInstrument("R1510"));
            repository = Storage.Reopen(repository);
            Assert.False(repository.InstrumentExists("R1510"));
            repository.Dispose();
        }

        [Fact]
        public void AddInstrumentTakesTheCatalogueTypeAndRefusesUnknownProductsAndDuplicateSerials()
        {
            Repository repository = Storage.Open();
            User admin = repository.GetUser(Storage.AdminSid);

            // Both have product 374 yet are expected to get different catalogue types, as the
            // assertions below show.
            Assert.True(repository.AddInstrument(Real("F100c", 374)));
            Assert.True(repository.AddInstrument(Real("F200", 374)));
            // Refused in turn: an unknown product id, a serial already in use even with another
            // product, and an instrument with no type.
            Assert.False(repository.AddInstrument(Real("X1", 9999)));
            Assert.False(repository.AddInstrument(Real("F200", 1510)));
            Assert.False(repository.AddInstrument(new Instrument { SerialNumber = "X2" }));

            Assert.Equal(InstrumentIdentification.FLUOROSKAN_FL_ID, repository.GetInstrument("F100c").InstrumentType.Id);
            Assert.Equal(InstrumentIdentification.FLUOROSKAN_ID, repository.GetInstrument("F200").InstrumentType.Id);
            Assert.False(repository.InstrumentExists("X1"));
            // Each real fluoroskan is expected to be the closest match for the simulator of its
            // own catalogue type.
            Assert.Equal("F100c", repository.FindClosestMatch(repository.GetInstrument("SIM374C"), admin, true).SerialNumber);
            Assert.Equal("F200", repository.FindClosestMatch(repository.GetInstrument("SIM374"), admin, true).SerialNumber);
            repository.Dispose();
        }

        [Fact]
        public void UsersDefaultInstrumentMovesToTheFirstRealInstrumentAndToTheClosestMatchOnRemoval()
        {
            Repository repository = Storage.Open();
            // On a fresh folder the admin's default is the SIM2000 simulator.
            Assert.Equal("SIM2000", repository.GetUserDefaultInstrumentSerialNumber(Storage.AdminSid));

            Assert.True(repository.AddInstrument(Real("R1", 1510)));
            // The first real instrument added becomes the default, and a second real one does not
            // replace it.
            Assert.Equal("R1", repository.GetUserDefaultInstrumentSerialNumber(Storage.AdminSid));
            Assert.True(repository.AddInstrument(Real("R2", 1510)));
            Assert.Equal("R1", repository.GetUserDefaultInstrumentSerialNumber(Storage.AdminSid));

            // Removing the default instrument moves the default to R2, and that choice is expected
            // to be stored.
            Assert.True(repository.RemoveInstrument("R1"));
            repository = Storage.Reopen(repository);
            Assert.Equal("R2", repository.GetUserDefaultInstrumentSerialNumber(Storage.AdminSid));
            repository.Dispose();
        }

        [Fact]
        public void ClosestMatchPrefersTheUserDefaultThenARealInstrumentAndAsksForACuvetteWhereOneIsInstalled()
        {
            Repository repository = Storage.Open();
            User admin = repository.GetUser(Storage.AdminSid);
            Instrument withCuvette = Real("R2", 1510);
            withCuvette.Modules.Add(new InstrumentModule { ModuleType = InstrumentModuleType.Cuvette });
            repository.AddInstrument(Real("R1", 1510));
            repository.AddInstrument(withCuvette);
            Instrument r1 = repository.GetInstrument("R1");
            Instrument r2 = repository.GetInstrument("R2");

            // With the third argument left out, R1 is expected to match itself.
            Assert.Equal("R1", repository.FindClosestMatch(r1, admin).SerialNumber);
            repository.SetUserDefaultInstrument(Storage.AdminSid, "SIM1510");
            // The user default SIM1510 has R1's product and is taken as the match.
            Assert.Equal("SIM1510", repository.FindClosestMatch(r1, admin, true).SerialNumber);
            repository.SetUserDefaultInstrument(Storage.AdminSid, "SIM2000");
            // With SIM2000 as the default, the expected match is R2, the reader with a cuvette
            // module, not R1 itself.
            Assert.Equal("R2", repository.FindClosestMatch(r1, admin, true).SerialNumber);
            repository.SetUserDefaultInstrument(Storage.AdminSid, "R1");
            // For R2 with R1 as the user default, the expected match is SIM1510 rather than R1,
            // which has no cuvette.
            Assert.Equal("SIM1510", repository.FindClosestMatch(r2, admin, true).SerialNumber);
            repository.Dispose();
        }

        [Fact]
        public void UpdateInstrumentKeepsTheValuesLeftUnsetAndTheSimulatorFlag()
        {
            Repository repository = Storage.Open();
            Instrument changed = repository.GetInstrument("SIM1510");
            // Three changes: the simulator flag, auto-prime, and int.MinValue as the temperature.
            changed.IsSimulator = false;
            changed.AutoPrimeSetting = true;
            changed.IncubatorSetTemperature = int.MinValue;

            // With false, the stored IsSimulator and AutoPrimeSetting are expected to stay, and
            // the temperature reads 0 rather than int.MinValue. With true the auto-prime change is
            // taken.
            Assert.True(repository.UpdateInstrument(changed, false));
            Instrument stored = repository.GetInstrument("SIM1510");
            Assert.True(stored.IsSimulator);
            Assert.False(stored.AutoPrimeSetting);
            Assert.Equal(0, stored.IncubatorSetTemperature);
            Assert.True(repository.UpdateInstrument(changed, true));
            Assert.True(repository.GetInstrument("SIM1510").AutoPrimeSetting);
            repository.Dispose();
        }

        /// <summary>
        /// Only the serial, the name and the product id are set, so the repository has to supply
        /// the rest of the type.
        /// </summary>
        private static Instrument Real(string serialNumber, int productId)
        {
            return new Instrument { SerialNumber = serialNumber, Name = serialNumber, InstrumentType = new InstrumentType { ProductId = productId } };
        }
    }
}
