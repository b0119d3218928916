/*
 * The per-user record, stored by id, holding the UI settings XML, a default instrument and plate
 * template, the recent sessions and the cloud search strings; all of its members are data members.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Brimerel.MIP.Platform.Domain.FileSerialization
{
    /// <summary>
    /// The stored settings of one user; Id is the user's id.
    /// </summary>
    [DataContract]
    public class UserSettingPersistClass : IEntity
    {
        private List<RecentSessionPersistClass> _recentSessions;

        private List<string> _cloudSearchStrings;

        [DataMember]
        public Guid Id { get; set; }

        /// <summary>
        /// The user's <see cref="UserSettings"/> as XML.
        /// </summary>
        [DataMember]
        public string UISettings { get; set; }

        [DataMember]
        public string DefaultInstrumentSerialNumber { get; set; }

        [DataMember]
        public Guid DefaultPlateTemplateId { get; set; }

        [DataMember]
        public List<RecentSessionPersistClass> RecentSessions
        {
            // The list is created on first read because the data contract serializer runs no field
            // initializer or constructor, so the field is null after reading a file that lacks
            // this element; CloudSearchStrings works the same way.
            get { return _recentSessions ?? (_recentSessions = new List<RecentSessionPersistClass>()); }
            set { _recentSessions = value; }
        }

        [DataMember]
        public List<string> CloudSearchStrings
        {
            get { return _cloudSearchStrings ?? (_cloudSearchStrings = new List<string>()); }
            set { _cloudSearchStrings = value; }
        }

        [DataMember]
        public bool IsPredifedCloudSearchStringsSet { get; set; }
    }
}
