/*
 * A stored entity with an id and a read-only flag, both data members.
 */
using System;
using System.Runtime.Serialization;

namespace Brimerel.MIP.Platform.Domain
{
    [DataContract]
    public class KFactor : IEntity
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public bool ReadOnly { get; set; }
    }
}
