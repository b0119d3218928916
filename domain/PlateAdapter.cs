using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Brimerel.MIP.Platform.Domain
{
    [DataContract]
    public class PlateAdapter : IEntity
    {
        private List<PlateTemplate> _plateTemplates;

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public int Number { get; set; }

        [DataMember]
        public decimal TrayZHeight { get; set; }

        /// <summary>
        /// The linked templates. The links are stored in a file of their own, so this is not a data
        /// member; it is never null, also not after deserialization or a clone.
        /// </summary>
        public List<PlateTemplate> PlateTemplates
        {
            get { return _plateTemplates ?? (_plateTemplates = new List<PlateTemplate>()); }
            set { _plateTemplates = value; }
        }
    }
}
