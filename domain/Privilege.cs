/*
 * Seven kinds of activity, and a privilege that names one of them through Type along with its id,
 * name and description.
 */
using System;
using System.Runtime.Serialization;

namespace Brimerel.MIP.Platform.Domain
{
    public enum Activity
    {
        CreateAndModifySession,
        ViewSession,
        ExecuteSession,
        ExportImportCvsAndSessions,
        ModifySettings,
        UserAccounts,
        ElectronicSignatures
    }

    [DataContract]
    public class Privilege
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// Written by member name, as data contract serialization does for enums.
        /// </summary>
        [DataMember]
        public Activity Type { get; set; }
    }
}
