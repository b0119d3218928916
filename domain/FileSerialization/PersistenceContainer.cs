using System;
using System.Collections.Concurrent;
using System.Runtime.Serialization;

namespace Brimerel.MIP.Platform.Domain.FileSerialization
{
    /// <summary>
    /// The root of every storage file: the items, the revisions they were written with and the
    /// integrity id of the installation.
    /// </summary>
    [DataContract(Name = "PersistenceContainerOf{0}")]
    public class PersistenceContainer<T>
    {
        private ConcurrentBag<T> _itemList;

        [DataMember]
        public ConcurrentBag<T> ItemList
        {
            get { return _itemList ?? (_itemList = new ConcurrentBag<T>()); }
            set { _itemList = value; }
        }

        [DataMember]
        public int DataContentRevision { get; set; }

        [DataMember]
        public int DataSchemaRevision { get; set; }

        [DataMember]
        public Guid Integrity { get; set; }
    }
}
