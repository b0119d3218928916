/*
 * A stored entity whose only data member is its id.
 */
using System;
using System.Runtime.Serialization;

namespace Brimerel.MIP.Platform.Domain
{
    [DataContract]
    public class Curve : IEntity
    {
        [DataMember]
        public Guid Id { get; set; }
    }
}
