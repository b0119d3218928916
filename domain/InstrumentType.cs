using System;
using System.Runtime.Serialization;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// One type of the instrument catalogue, see <see cref="InstrumentIdentification"/>.
    /// </summary>
    [DataContract]
    public class InstrumentType
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public int ProductId { get; set; }

        [DataMember]
        public string Identifier { get; set; }

        [DataMember]
        public string Name { get; set; }
    }
}
