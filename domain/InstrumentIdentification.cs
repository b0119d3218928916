using System;
using System.Collections.Generic;
using System.Linq;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// The catalogue of the instrument types the platform supports. Every stored instrument carries
    /// one of these types.
    /// </summary>
    public static class InstrumentIdentification
    {
        public static readonly Guid FLUOROSKAN_ID = new Guid("6B0E3C52-4D1A-4F0B-9C7E-2A51D8F3E101");

        public static readonly Guid FLUOROSKAN_FL_ID = new Guid("6B0E3C52-4D1A-4F0B-9C7E-2A51D8F3E102");

        public static readonly Guid VARIOSKAN_LUX_ID = new Guid("6B0E3C52-4D1A-4F0B-9C7E-2A51D8F3E103");

        private static readonly List<InstrumentType> _instrumentTypes = new List<InstrumentType>
        {
            // Both types of product 374 are told apart by their identifiers.
            new InstrumentType { Id = FLUOROSKAN_ID, ProductId = 374, Identifier = "Fluoroskan", Name = "Fluoroskan" },
            new InstrumentType { Id = FLUOROSKAN_FL_ID, ProductId = 374, Identifier = "Fluoroskan FL", Name = "Fluoroskan FL" },
            new InstrumentType { Id = VARIOSKAN_LUX_ID, ProductId = 2000, Identifier = "VarioskanLUX", Name = "Varioskan LUX" },
            // The products that can hold a cuvette.
            new InstrumentType { Id = new Guid("6B0E3C52-4D1A-4F0B-9C7E-2A51D8F3E104"), ProductId = 1510, Identifier = "Product1510", Name = "Product 1510" },
            new InstrumentType { Id = new Guid("6B0E3C52-4D1A-4F0B-9C7E-2A51D8F3E105"), ProductId = 1530, Identifier = "Product1530", Name = "Product 1530" },
            new InstrumentType { Id = new Guid("6B0E3C52-4D1A-4F0B-9C7E-2A51D8F3E106"), ProductId = 1540, Identifier = "Product1540", Name = "Product 1540" }
        };

        public static IEnumerable<InstrumentType> InstrumentTypes
        {
            get { return _instrumentTypes; }
        }

        public static InstrumentType GetInstrumentType(Guid id)
        {
            return _instrumentTypes.FirstOrDefault(t => t.Id == id);
        }

        public static HashSet<Guid> GetSupportedInstrumentTypes()
        {
            return new HashSet<Guid>(_instrumentTypes.Select(t => t.Id));
        }

        /// <summary>
        /// The product is a type's identifier, compared without regard to case.
        /// </summary>
        public static bool IsSameInstrumentType(InstrumentType instrumentType, string product)
        {
            return string.Equals(instrumentType.Identifier, product, StringComparison.OrdinalIgnoreCase);
        }
    }
}
