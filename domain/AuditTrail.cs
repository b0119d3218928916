using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Brimerel.MIP.Platform.Domain
{
    public enum AuditTrailRecordType
    {
        Login,
        Settings
    }

    /// <summary>
    /// What every audit trail record has.
    /// </summary>
    public interface IAuditTrailRecord
    {
        Guid Id { get; }

        DateTime Date { get; }

        Guid UserId { get; }
    }

    /// <summary>
    /// The records that a query of the audit trail found; Success is false when a part of the query
    /// failed.
    /// </summary>
    public class AuditTrailRecordModel
    {
        public bool Success { get; set; }

        public IEnumerable<IAuditTrailRecord> Records { get; set; }
    }

    [DataContract]
    public class AuditTrailLogin : IAuditTrailRecord
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public DateTime Date { get; set; }

        [DataMember]
        public Guid UserId { get; set; }

        [DataMember]
        public string UserSid { get; set; }

        [DataMember]
        public string UserDomainName { get; set; }

        [DataMember]
        public bool Success { get; set; }

        [DataMember]
        public string Comment { get; set; }
    }

    /// <summary>
    /// A change recorded as the signed XML of the change (DataDump).
    /// </summary>
    [DataContract]
    public abstract class AuditTrailDataRecord : IAuditTrailRecord
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public DateTime Date { get; set; }

        [DataMember]
        public Guid UserId { get; set; }

        [DataMember]
        public string DataDump { get; set; }

        /// <summary>
        /// The result of the signature check made on reading; not stored.
        /// </summary>
        public bool Verified { get; set; }
    }

    /// <summary>
    /// A change of settings.
    /// </summary>
    [DataContract]
    public class AuditTrailSettings : AuditTrailDataRecord
    {
    }

    /// <summary>
    /// A change of an application setting.
    /// </summary>
    [DataContract]
    public class AuditTrailApplicationSetting : AuditTrailDataRecord
    {
    }
}
