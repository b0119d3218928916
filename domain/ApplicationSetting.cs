using System;
using System.Runtime.Serialization;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// One named application setting; every value is held as a string.
    /// </summary>
    [DataContract]
    public class ApplicationSetting : IEntity
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Value { get; set; }
    }
}
