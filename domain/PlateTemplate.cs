/*
 * A plate template entity whose name, flags, physical size, well geometry and list of instrument
 * types are data members written to storage. Its linked adapters live only in memory, as
 * PlateAdapter.PlateTemplates does on the adapter side.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Brimerel.MIP.Platform.Domain
{
    [DataContract]
    public class PlateTemplate : IEntity
    {
        /// <summary>
        /// Backing field for PlateAdapters; it stays null until the list is first read or set.
        /// </summary>
        private List<PlateAdapter> _plateAdapters;

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public bool ReadOnly { get; set; }

        [DataMember]
        public bool IsFavorite { get; set; }

        [DataMember]
        public decimal PhysicalSizeX { get; set; }

        [DataMember]
        public decimal PhysicalSizeY { get; set; }

        [DataMember]
        public decimal PhysicalSizeZ { get; set; }

        [DataMember]
        public int WellCountX { get; set; }

        [DataMember]
        public int WellCountY { get; set; }

        [DataMember]
        public decimal WellA1PositionX { get; set; }

        [DataMember]
        public decimal WellA1PositionY { get; set; }

        [DataMember]
        public decimal WellSpacing { get; set; }

        [DataMember]
        public decimal WellTopDiameter { get; set; }

        [DataMember]
        public decimal WellBottomDiameter { get; set; }

        [DataMember]
        public decimal WellDepth { get; set; }

        [DataMember]
        public decimal WellVolume { get; set; }

        [DataMember]
        public string WellBottomShape { get; set; }

        /// <summary>
        /// Unlike PlateAdapters, this list has no lazy getter, so it is null when never assigned or
        /// when the stored element is missing; callers must check for null before using it.
        /// </summary>
        [DataMember]
        public List<InstrumentType> InstrumentTypes { get; set; }

        /// <summary>
        /// The linked adapters. The links are stored in a file of their own, so this is not a data
        /// member; it is never null, also not after deserialization or a clone.
        /// </summary>
        public List<PlateAdapter> PlateAdapters
        {
            // A null assigned through the setter is replaced by a new empty list on the next read.
            get { return _plateAdapters ?? (_plateAdapters = new List<PlateAdapter>()); }
            set { _plateAdapters = value; }
        }
    }
}
