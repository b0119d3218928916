/*
 * One serialized entry of a user's recent-session list, held in
 * UserSettingPersistClass.RecentSessions; it has no Id and is not an IEntity, so it is stored only
 * inside that class.
 */
using System;
using System.Runtime.Serialization;

namespace Brimerel.MIP.Platform.Domain.FileSerialization
{
    /// <summary>
    /// One entry of a user's recent sessions.
    /// </summary>
    [DataContract]
    public class RecentSessionPersistClass
    {
        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public bool IsPinned { get; set; }

        [DataMember]
        public string InstrumentName { get; set; }

        [DataMember]
        public DateTime OpenTime { get; set; }

        [DataMember]
        public bool IsExecutingOrExecuted { get; set; }

        [DataMember]
        public bool IsSigned { get; set; }
    }
}
