using System;
using System.Linq;
using System.Runtime.Serialization;

namespace Brimerel.MIP.Platform.Domain.FileSerialization
{
    public static class AssemblyTypes
    {
        /// <summary>
        /// The data contract types of the domain, given to every serializer as known types.
        /// </summary>
        public static Type[] GetTypeArrayForXMLSerialization()
        {
            return typeof(AssemblyTypes).Assembly.GetTypes()
                .Where(t => !t.IsGenericTypeDefinition && t.IsDefined(typeof(DataContractAttribute), false))
                .ToArray();
        }
    }
}
