/*
 * Keeps an in-memory dictionary of instruments keyed by serial number and mirrors each successful
 * change to one file through a FilePersistor. An Initialize overload must run first, because the
 * path, DDE flag and known types it stores are used by the persistor, by every clone and by the
 * parsing of default content. The fullest overload does one of two things. If the file exists, it
 * loads it and checks the stored revisions against the supported ones. Otherwise it parses UTF-8
 * default content, keeps only supported instrument types and writes them out. Reads hand out
 * serialized clones by default, and Add, Rename, Update and Remove rewrite the whole file whenever
 * they succeed.
 */
#region Using Directives

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Domain.FileSerialization;
using Brimerel.MIP.Platform.FileStorage.Resources;

#endregion

namespace Brimerel.MIP.Platform.FileStorage
{
    public class InstrumentStorage
    {
        /// <summary>
        /// These are the revisions in force until an Initialize overload supplies others.
        /// CheckDataVersion rejects a file whose stored content or schema revision is higher than
        /// the current values, and SaveInstruments stamps the current values on every write.
        /// </summary>
        private const int DEFAULT_SUPPORTED_DATA_CONTENT_REVISION = 1;

        private const int DEFAULT_SUPPORTED_DATA_SCHEMA_REVISION = 1;

        private string _filePath;

        /// <summary>
        /// This flag is handed to every FilePersistor the class creates. When it is set,
        /// LoadInstruments also requires a hash file next to the data file with the extension .hsx.
        /// </summary>
        private bool _isDDE;

        /// <summary>
        /// These types go to the serializer, to the persistors and to every CloneEntity call.
        /// Initialize replaces the assembly-derived default only when it is given a non-null
        /// sequence; passing null keeps the current list.
        /// </summary>
        private List<Type> _knownTypes = new List<Type>(AssemblyTypes.GetTypeArrayForXMLSerialization());

        /// <summary>
        /// Holds the live instruments, so a serial number appears at most once. The values are the
        /// stored instances themselves, and GetInstrument, GetAllInstruments and
        /// GetDefaultInstrumentOfFamily hand these out directly only when cloning is switched off.
        /// </summary>
        private ConcurrentDictionary<string, Instrument> _instrumentDict = new ConcurrentDictionary<string, Instrument>();

        private FilePersistor<PersistenceContainer<Instrument>> _filePersistor = new FilePersistor<PersistenceContainer<Instrument>>();

        public int DataContentRevision { get; private set; }

        public int DataSchemaRevision { get; private set; }

        /// <summary>
        /// This Guid is written into every container saved to the main file. It comes from the
        /// loaded file or from the default-content path, while Export writes Guid.Empty instead.
        /// </summary>
        public Guid Integrity { get; private set; }

        public InstrumentStorage()
        {
            DataContentRevision = DEFAULT_SUPPORTED_DATA_CONTENT_REVISION;
            DataSchemaRevision = DEFAULT_SUPPORTED_DATA_SCHEMA_REVISION;
        }

        /// <summary>
        /// Releases the long-lived persistor that all saves to the main file go through.
        /// </summary>
        public void Dispose()
        {
            _filePersistor.Dispose();
        }

        /// <summary>
        /// Prepares the persistor for the given path but neither reads the file nor fills the
        /// dictionary. Revisions stay at whatever they were before the call.
        /// </summary>
        public void Initialize(string filePath, IEnumerable<Type> knownTypes, bool isDde)
        {
            _filePath = filePath;
            _isDDE = isDde;
            if (knownTypes != null)
            {
                _knownTypes = new List<Type>(knownTypes);
            }

            _filePersistor.Initialize(_filePath, _isDDE, _knownTypes);
        }

        /// <summary>
        /// The revisions are assigned after the persistor is set up, so they take effect at the
        /// next load check or save.
        /// </summary>
        public void Initialize(string filePath, IEnumerable<Type> knownTypes, bool isDde, int dataContentRevision, int dataSchemaRevision)
        {
            Initialize(filePath, knownTypes, isDde);
            DataContentRevision = dataContentRevision;
            DataSchemaRevision = dataSchemaRevision;
        }

        /// <summary>
        /// The parameter order differs from the other overloads, with the revisions before isDde.
        /// An existing file must load with distinct serial numbers, otherwise a plain Exception is
        /// thrown. A missing file is created from the default content, and that is the only path
        /// that uses the integrity argument.
        /// </summary>
        public void Initialize(string filePath, IEnumerable<Type> knownTypes, int dataContentRevision, int dataSchemaRevision, bool isDde, Guid integrity, string defaultContentAsUtf8String)
        {
            Initialize(filePath, knownTypes, isDde, dataContentRevision, dataSchemaRevision);
            if (File.Exists(_filePath))
            {
                if (!LoadInstruments())
                {
                    throw new Exception("File corrupted");
                }
            }
            else
            {
                SetDefault(defaultContentAsUtf8String, integrity);
            }
        }

        /// <summary>
        /// Works like the default-content path, but parses the instrument list held in the
        /// Platform_FileStorage resource class.
        /// </summary>
        private void InstallFactoryInstruments(Guid integrity)
        {
            SetDefault(Platform_FileStorage.Instruments, integrity);
        }

        /// <summary>
        /// Deserializes the string into a PersistenceContainer of instruments and drops every entry
        /// whose type Id is not in InstrumentIdentification's supported set. It then replaces the
        /// dictionary with the survivors and writes the same filtered container to the main file.
        /// </summary>
        private void SetDefault(string factoryInstruments, Guid integrity)
        {
            // Must be set before saving, because SaveInstruments stamps this value into the
            // container.
            Integrity = integrity;
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(factoryInstruments ?? "")))
            {
                var serializer = SerializationMethods.GetDataContractSerializer<PersistenceContainer<Instrument>>(_knownTypes, null);
                PersistenceContainer<Instrument> instrument_container = (PersistenceContainer<Instrument>)serializer.ReadObject(stream);

                HashSet<Guid> supportedInstrumentTypes = InstrumentIdentification.GetSupportedInstrumentTypes();

                List<Instrument> supportedInstruments = new List<Instrument>(instrument_container.ItemList.Where(s => supportedInstrumentTypes.Contains(s.InstrumentType.Id)));

                // The container receives the filtered list as well, so the file written below
                // holds the same instruments as the dictionary.
                instrument_container.ItemList = new ConcurrentBag<Instrument>(supportedInstruments);

                SetInstruments(supportedInstruments);
                SaveInstruments(instrument_container);
            }
        }

        /// <summary>
        /// Writes only the simulators, as clones, with an empty integrity Guid. It calls the
        /// two-argument SaveInstruments so the stored Integrity is not stamped. A null or empty
        /// path, or one equal to the main path, sends the export to the main file itself.
        /// </summary>
        public void Export(string path)
        {
            PersistenceContainer<Instrument> persistInstruments = new PersistenceContainer<Instrument>();
            foreach (var kvp in _instrumentDict)
            {
                if (kvp.Value.IsSimulator)
                {
                    persistInstruments.ItemList.Add(SerializationMethods.CloneEntity<Instrument>(kvp.Value, _knownTypes));
                }
            }

            persistInstruments.Integrity = Guid.Empty;
            SaveInstruments(persistInstruments, path);
        }

        public bool InstrumentExists(string serialNumber)
        {
            // A null serial number makes ConcurrentDictionary throw ArgumentNullException; the
            // same holds for the other lookups by serial number.
            return _instrumentDict.ContainsKey(serialNumber);
        }

        public bool AreAllSimulators()
        {
            // Returns true for an empty store, because All over no items is true.
            return _instrumentDict.All(s => s.Value.IsSimulator);
        }

        /// <summary>
        /// An unknown serial number gives null. With cloneEntity false the stored instance is
        /// returned, and edits to it change the store but only reach the file when some later
        /// change persists it.
        /// </summary>
        public Instrument GetInstrument(string serialNumber, bool cloneEntity = true)
        {
            Instrument instrument = null;
            if (_instrumentDict.TryGetValue(serialNumber, out instrument))
            {
                if (instrument != null && cloneEntity)
                {
                    return SerializationMethods.CloneEntity<Instrument>(instrument, _knownTypes);
                }
            }

            return instrument;
        }

        /// <summary>
        /// Without cloning, ToList takes a snapshot list of the stored instances. With cloning,
        /// each instance is copied through serialization, so the result is detached from the store.
        /// </summary>
        public IEnumerable<Instrument> GetAllInstruments(bool cloneEntity = true)
        {
            if (!cloneEntity)
            {
                return _instrumentDict.Values.ToList();
            }

            List<Instrument> returnValue = new List<Instrument>();
            foreach (var instrument in _instrumentDict.Values)
            {
                returnValue.Add(SerializationMethods.CloneEntity<Instrument>(instrument, _knownTypes));
            }

            return returnValue;
        }

        /// <summary>
        /// Returns false for any of these: a null instrument, a blank serial number, a missing
        /// type, an unknown product id, or a serial number already present. The stored copy is a
        /// clone whose InstrumentType is replaced by the matching entry from
        /// InstrumentIdentification. Only the caller's ProductId, plus the serial number for
        /// product id 374, decides the type.
        /// </summary>
        public bool AddInstrument(Instrument instrument)
        {
            var returnValue = false;
            if (instrument == null)
            {
                return returnValue;
            }

            if (string.IsNullOrWhiteSpace(instrument.SerialNumber))
            {
                return returnValue;
            }

            if (instrument.InstrumentType == null)
            {
                return returnValue;
            }

            InstrumentType instrumentType;
            // Product id 374 alone does not pick a type. A serial number ending in c or C, such as
            // "AB12c", selects the first of the two type ids below, and any other serial number
            // selects the second.
            if (instrument.InstrumentType.ProductId == 374)
            {
                // Fluoroskan and FL share the same product id apparently. This is a bit odd, but fine.
                if (instrument.SerialNumber.ToLowerInvariant().EndsWith("c"))
                {
                    instrumentType = InstrumentIdentification.GetInstrumentType(InstrumentIdentification.FLUOROSKAN_FL_ID);
                }
                else
                {
                    instrumentType = InstrumentIdentification.GetInstrumentType(InstrumentIdentification.FLUOROSKAN_ID);
                }
            }
            else
            {
                // Takes the first known type with the same ProductId. If none matches, the result
                // is null and is rejected below.
                instrumentType = InstrumentIdentification.InstrumentTypes.FirstOrDefault(s => s.ProductId == instrument.InstrumentType.ProductId);
            }

            if (instrumentType == null)
            {
                return returnValue;
            }

            // This check runs before cloning, so duplicates cost nothing. TryAdd still returns
            // false if another thread adds the same serial number in between.
            if (_instrumentDict.ContainsKey(instrument.SerialNumber))
            {
                return returnValue;
            }

            Instrument cloned = SerializationMethods.CloneEntity<Instrument>(instrument, _knownTypes);
            cloned.InstrumentType = instrumentType;
            returnValue = _instrumentDict.TryAdd(cloned.SerialNumber, cloned);
            if (returnValue)
            {
                PersistInstruments();
            }

            return returnValue;
        }

        /// <summary>
        /// Renames the stored instance in place rather than swapping in a clone, then rewrites the
        /// file. An unknown serial number returns false without saving.
        /// </summary>
        public bool RenameInstrument(string serialNumber, string newName)
        {
            bool returnValue = false;
            Instrument instrument;
            if (_instrumentDict.TryGetValue(serialNumber, out instrument))
            {
                instrument.Name = newName;
                returnValue = true;
            }

            if (returnValue)
            {
                PersistInstruments();
            }

            return returnValue;
        }

        public bool RemoveInstrument(string serialNumber)
        {
            Instrument item;
            bool returnValue = _instrumentDict.TryRemove(serialNumber, out item);
            if (returnValue)
            {
                PersistInstruments();
            }

            return returnValue;
        }

        /// <summary>
        /// Replaces the stored instrument with a clone of changedInstrument, but some values come
        /// from the stored one. IsSimulator is always kept. Name is kept when the new one is null
        /// or empty, AutoPrimeSetting unless updateAutoPrime is true, and IncubatorSetTemperature
        /// when the new value is int.MinValue. An unknown serial number or a null InstrumentType
        /// returns false without saving.
        /// </summary>
        public bool UpdateInstrument(Instrument changedInstrument, bool updateAutoPrime, IEnumerable<PlateAdapter> plateAdapters)
        {
            bool returnValue = false;
            Instrument instrument;
            if (_instrumentDict.TryGetValue(changedInstrument.SerialNumber, out instrument))
            {
                Instrument changedInstrumentClone = SerializationMethods.CloneEntity<Instrument>(changedInstrument, _knownTypes);
                if (string.IsNullOrEmpty(changedInstrument.Name))
                {
                    changedInstrumentClone.Name = instrument.Name;
                }

                changedInstrumentClone.IsSimulator = instrument.IsSimulator;

                if (!updateAutoPrime)
                {
                    changedInstrumentClone.AutoPrimeSetting = instrument.AutoPrimeSetting;
                }

                if (changedInstrument.InstrumentType == null)
                {
                    return returnValue;
                }

                if (changedInstrument.IncubatorSetTemperature == int.MinValue)
                {
                    changedInstrumentClone.IncubatorSetTemperature = instrument.IncubatorSetTemperature;
                }

                var modules = changedInstrumentClone.GetInstrumentModules(true, true).Where(m => m.PlateAdapter != null);
                foreach (var module in modules)
                {
                    // Each module's adapter is swapped for the entry in plateAdapters with the
                    // same Number. If no entry matches, the module ends up with a null adapter.
                    // plateAdapters must be non-null whenever any module has an adapter.
                    module.PlateAdapter = plateAdapters.FirstOrDefault(p => p.Number == module.PlateAdapter.Number);
                }

                Instrument tmpInstrument;
                // The entry is removed and then re-added rather than written through the indexer.
                // If another thread removed it first, TryRemove fails and the method reports false
                // without saving.
                if (_instrumentDict.TryRemove(changedInstrumentClone.SerialNumber, out tmpInstrument))
                {
                    if (_instrumentDict.TryAdd(changedInstrumentClone.SerialNumber, changedInstrumentClone))
                    {
                        returnValue = true;
                    }
                }
            }

            if (returnValue)
            {
                PersistInstruments();
            }

            return returnValue;
        }

        /// <summary>
        /// An empty store returns null. With no product, the first non-simulator wins, and
        /// otherwise the first instrument whose type Id equals the fixed InstrumentIdentification
        /// constant below, where First throws InvalidOperationException if none exists. With a
        /// product, a non-simulator of the matching type is preferred, then any instrument of that
        /// type, and otherwise null. "First" follows ConcurrentDictionary enumeration order, which
        /// it does not define.
        /// </summary>
        public Instrument GetDefaultInstrumentOfFamily(string product = "", bool cloneEntity = true)
        {
            Instrument instrument = null;

            if (!_instrumentDict.Any())
            {
                return instrument;
            }

            if (string.IsNullOrWhiteSpace(product))
            {
                if (_instrumentDict.Any(s => !s.Value.IsSimulator))
                {
                    instrument = _instrumentDict.First(s => !s.Value.IsSimulator).Value;
                }

                if (instrument == null)
                {
                    instrument = _instrumentDict.First(s => s.Value.InstrumentType.Id == InstrumentIdentification.VARIOSKAN_LUX_ID).Value;
                }
            }
            else if (_instrumentDict.Any(s => !s.Value.IsSimulator && InstrumentIdentification.IsSameInstrumentType(s.Value.InstrumentType, product)))
            {
                instrument = _instrumentDict.First(s => !s.Value.IsSimulator && InstrumentIdentification.IsSameInstrumentType(s.Value.InstrumentType, product)).Value;
            }
            else if (_instrumentDict.Any(s => InstrumentIdentification.IsSameInstrumentType(s.Value.InstrumentType, product)))
            {
                instrument = _instrumentDict.First(s => InstrumentIdentification.IsSameInstrumentType(s.Value.InstrumentType, product)).Value;
            }

            if (instrument != null && cloneEntity)
            {
                return SerializationMethods.CloneEntity<Instrument>(instrument, _knownTypes);
            }

            return instrument;
        }

        /// <summary>
        /// Unless ignoreOriginal is set, an instrument stored under the original's serial number is
        /// returned as a clone. Otherwise the method chooses among clones of other instruments with
        /// the same product id. Product id 374 is further split by identifier.
        /// </summary>
        public Instrument FindClosestMatch(Instrument original, string userDefaultInstrumentSerialNumber, bool ignoreOriginal = false)
        {
            if (!ignoreOriginal)
            {
                Instrument clone = GetInstrument(original.SerialNumber, true);
                if (clone != null)
                {
                    return clone;
                }
            }

            bool isFluoroskan = false;

            // differentiate between Fluoroskan and FL - they have same product ID and are otherwise treated the same way
            bool isFL = false;
            if (original != null)
            {
                if (original.InstrumentType.ProductId == 374)
                {
                    // Identifiers are compared with ampersands and spaces removed, and here the
                    // comparison is case-sensitive. For example, "A & B" and "AB" compare equal.
                    if (original.InstrumentType.Identifier.Replace("&", string.Empty).Replace(" ", string.Empty) == "FluoroskanFL")
                    {
                        isFL = true;
                    }
                    else if (original.InstrumentType.Identifier.Replace("&", string.Empty).Replace(" ", string.Empty) == "Fluoroskan")
                    {
                        isFluoroskan = true;
                    }
                }
            }

            Instrument user_default_instrument = null;
            if (!string.IsNullOrWhiteSpace(userDefaultInstrumentSerialNumber))
            {
                user_default_instrument = GetInstrument(userDefaultInstrumentSerialNumber, true);
            }

            // GetAllInstruments runs once in the branch below, so the deferred Where query only
            // refilters that one cloned list each time Any, First or foreach enumerates it.
            IEnumerable<Instrument> candidates = null;

            if (isFL)
            {
                candidates = GetAllInstruments(true).Where(i => i.InstrumentType.ProductId == original.InstrumentType.ProductId && i.SerialNumber != original.SerialNumber && i.InstrumentType.Identifier.Replace("&", string.Empty).Replace(" ", string.Empty) == "FluoroskanFL");
            }
            else if (isFluoroskan)
            {
                candidates = GetAllInstruments(true).Where(i => i.InstrumentType.ProductId == original.InstrumentType.ProductId && i.SerialNumber != original.SerialNumber && i.InstrumentType.Identifier.Replace("&", string.Empty).Replace(" ", string.Empty) == "Fluoroskan");
            }
            else
            {
                // Excludes the original's own serial number, so the original is never offered as
                // its own replacement.
                candidates = GetAllInstruments(true).Where(i => i.InstrumentType.ProductId == original.InstrumentType.ProductId && i.SerialNumber != original.SerialNumber);
            }

            // The cuvette state narrows the choice only for these three product ids, and only when
            // the original has a cuvette installed. In that case the general rules further down
            // are never reached.
            if (original.InstrumentType.ProductId == 1510 ||
                original.InstrumentType.ProductId == 1540 ||
                original.InstrumentType.ProductId == 1530)
            {
                if (original.IsCuvetteInstalled())
                {
                    // The user default is taken first, but only if it shares the product id, has a
                    // different serial number and also has a cuvette installed.
                    if (user_default_instrument != null && original.InstrumentType.ProductId == user_default_instrument.InstrumentType.ProductId && user_default_instrument.SerialNumber != original.SerialNumber && user_default_instrument.IsCuvetteInstalled())
                    {
                        return user_default_instrument;
                    }

                    // Non-simulators with a cuvette come next. If none qualifies, the first
                    // simulator candidate is returned whether or not it has a cuvette, and First
                    // throws InvalidOperationException when there is none.
                    foreach (var instrument in candidates.Where(i => i.IsSimulator == false))
                    {
                        if (instrument.IsCuvetteInstalled())
                        {
                            return instrument;
                        }
                    }

                    // then go look for simulators
                    return candidates.First(i => i.IsSimulator);
                }
            }

            // A user default with the same product id and a different serial number wins. For
            // product id 374 its identifier must also match the original's, ignoring case,
            // ampersands and spaces.
            if (user_default_instrument != null && original.InstrumentType.ProductId == user_default_instrument.InstrumentType.ProductId && user_default_instrument.SerialNumber != original.SerialNumber)
            {
                if (user_default_instrument.InstrumentType.ProductId == 374)
                {
                    string user_default_instrument_filtered = user_default_instrument.InstrumentType.Identifier.Replace("&", string.Empty).Replace(" ", string.Empty);
                    string original_filtered = original.InstrumentType.Identifier.Replace("&", string.Empty).Replace(" ", string.Empty);

                    if (user_default_instrument_filtered.Equals(original_filtered, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return user_default_instrument;
                    }
                }
                else
                {
                    return user_default_instrument;
                }
            }

            // second choice: has same product id.
            if (candidates.Any(i => !i.IsSimulator))
            {
                return candidates.First(i => !i.IsSimulator);
            }
            else
            {
                // Reached when no candidate is a non-simulator. An empty candidate set makes First
                // throw InvalidOperationException.
                return candidates.First(i => i.IsSimulator);
            }
        }

        /// <summary>
        /// Builds a fresh container from clones of every stored instrument, so the saved object
        /// graph is separate from the live entries. The whole file is rewritten on each call.
        /// </summary>
        private void PersistInstruments()
        {
            PersistenceContainer<Instrument> persistInstruments = new PersistenceContainer<Instrument>();
            foreach (var kvp in _instrumentDict)
            {
                persistInstruments.ItemList.Add(SerializationMethods.CloneEntity<Instrument>(kvp.Value, _knownTypes));
            }

            SaveInstruments(persistInstruments);
        }

        /// <summary>
        /// Stamps the stored Integrity, so only writes to the main file carry it.
        /// </summary>
        private void SaveInstruments(PersistenceContainer<Instrument> persistInstruments)
        {
            persistInstruments.Integrity = Integrity;
            SaveInstruments(persistInstruments, _filePath);
        }

        /// <summary>
        /// Both revisions are stamped on every write. An empty path or the main path reuses the
        /// long-lived persistor. Any other path gets a temporary persistor with the same DDE flag
        /// and known types, which is disposed right after saving.
        /// </summary>
        private void SaveInstruments(PersistenceContainer<Instrument> persistInstruments, string filePath)
        {
            persistInstruments.DataContentRevision = DataContentRevision;
            persistInstruments.DataSchemaRevision = DataSchemaRevision;
            if (string.IsNullOrEmpty(filePath) || filePath == _filePath)
            {
                _filePersistor.Save(persistInstruments);
                return;
            }

            var exportPersistor = new FilePersistor<PersistenceContainer<Instrument>>();
            exportPersistor.Initialize(filePath, _isDDE, _knownTypes);
            exportPersistor.Save(persistInstruments);
            exportPersistor.Dispose();
        }

        /// <summary>
        /// Throws if the data file is missing or if, under DDE, its hash file is missing. For
        /// example, "inst.dat" needs "inst.hsx". After loading, it takes Integrity from the file
        /// and rejects revisions above the supported ones. It returns false when two entries share
        /// a serial number.
        /// </summary>
        private bool LoadInstruments()
        {
            if (!File.Exists(_filePath))
            {
                throw new Exception("DDE: Platform file storage corrupted: instrument file does not exist.");
            }
            else
            {
                if (_isDDE)
                {
                    var hash_file = Path.ChangeExtension(_filePath, ".hsx");
                    if (!File.Exists(hash_file))
                    {
                        throw new Exception("DDE: Platform file storage corrupted: instrument file hash does not exist.");
                    }
                }
            }

            PersistenceContainer<Instrument> persistInstruments = _filePersistor.LoadFromFile();
            Integrity = persistInstruments.Integrity;
            CheckDataVersion(persistInstruments.DataContentRevision, persistInstruments.DataSchemaRevision);
            return SetInstruments(persistInstruments.ItemList);
        }

        /// <summary>
        /// The dictionary is cleared first, so on a duplicate serial number it is left holding only
        /// the entries before it. A null serial number makes TryAdd throw ArgumentNullException.
        /// </summary>
        private bool SetInstruments(IEnumerable<Instrument> instruments)
        {
            _instrumentDict.Clear();
            foreach (var instrument in instruments)
            {
                if (!_instrumentDict.TryAdd(instrument.SerialNumber, instrument))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Equal or lower revisions pass. The content revision is checked first, so a file that is
        /// too new in both reports the content message. With supported revisions 1 and 1, a file at
        /// 2/1 throws, while 1/1 and 0/1 pass.
        /// </summary>
        private void CheckDataVersion(int dataContentRevision, int dataSchemaRevision)
        {
            if (dataContentRevision > DataContentRevision)
            {
                throw new Exception("Datacontextversion is higher than supported.");
            }
            else if (dataSchemaRevision > DataSchemaRevision)
            {
                throw new Exception("Dataschemaversion is higher than supported.");
            }
        }
    }
}
