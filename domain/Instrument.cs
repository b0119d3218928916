using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// An instrument, real or simulated, known by its serial number.
    /// </summary>
    [DataContract]
    public class Instrument
    {
        private List<InstrumentModule> _modules;

        [DataMember]
        public string SerialNumber { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public InstrumentType InstrumentType { get; set; }

        [DataMember]
        public bool IsSimulator { get; set; }

        [DataMember]
        public bool AutoPrimeSetting { get; set; }

        /// <summary>
        /// int.MinValue means "not set".
        /// </summary>
        [DataMember]
        public int IncubatorSetTemperature { get; set; }

        [DataMember]
        public List<InstrumentModule> Modules
        {
            get { return _modules ?? (_modules = new List<InstrumentModule>()); }
            set { _modules = value; }
        }

        /// <summary>
        /// The plate modules, the cuvette modules, or both.
        /// </summary>
        public IEnumerable<InstrumentModule> GetInstrumentModules(bool plateModules, bool cuvetteModules)
        {
            return Modules.Where(m => (plateModules && m.ModuleType == InstrumentModuleType.Plate) ||
                                      (cuvetteModules && m.ModuleType == InstrumentModuleType.Cuvette)).ToList();
        }

        public bool IsCuvetteInstalled()
        {
            return Modules.Any(m => m.ModuleType == InstrumentModuleType.Cuvette);
        }
    }

    public enum InstrumentModuleType
    {
        Plate,
        Cuvette
    }

    /// <summary>
    /// A module of an instrument: a plate module carries the plate adapter in use.
    /// </summary>
    [DataContract]
    public class InstrumentModule
    {
        [DataMember]
        public InstrumentModuleType ModuleType { get; set; }

        [DataMember]
        public PlateAdapter PlateAdapter { get; set; }
    }
}
