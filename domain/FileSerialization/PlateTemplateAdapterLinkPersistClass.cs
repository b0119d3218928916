using System;
using System.Runtime.Serialization;

namespace Brimerel.MIP.Platform.Domain.FileSerialization
{
    /// <summary>
    /// A link between a plate adapter and a plate template.
    /// </summary>
    [DataContract]
    public class PlateTemplateAdapterLinkPersistClass : IEntity
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public Guid AdapterId { get; set; }

        [DataMember]
        public Guid PlateTemplateId { get; set; }
    }
}
