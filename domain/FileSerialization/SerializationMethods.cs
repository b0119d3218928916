/*
 * Helpers for two serializers: data contract serialization with known types, used by the file
 * persistors and for cloning, and XmlSerializer for string round trips of plain objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Brimerel.MIP.Platform.Domain.FileSerialization
{
    public static class SerializationMethods
    {
        /// <summary>
        /// A data contract serializer for T; the resolver may be null.
        /// </summary>
        public static DataContractSerializer GetDataContractSerializer<T>(IEnumerable<Type> knownTypes, DataContractResolver dataContractResolver)
        {
            // Known types let the serializer accept subtypes of T, such as an AuditTrailSettings
            // where AuditTrailDataRecord is declared.
            return new DataContractSerializer(typeof(T), new DataContractSerializerSettings
            {
                KnownTypes = knownTypes,
                DataContractResolver = dataContractResolver
            });
        }

        /// <summary>
        /// A deep copy through the data contract serializer.
        /// </summary>
        public static T CloneEntity<T>(this T entity, IEnumerable<Type> knownTypes)
        {
            DataContractSerializer serializer = GetDataContractSerializer<T>(knownTypes, null);
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, entity);
                // WriteObject leaves the position at the end of the stream; without this rewind,
                // ReadObject would find no data.
                stream.Position = 0;
                // Only data members survive the copy, so a member such as
                // PlateTemplate.PlateAdapters comes back empty.
                return (T)serializer.ReadObject(stream);
            }
        }

        public static string XmlSerializeToString(object value)
        {
            using (StringWriter writer = new StringWriter())
            {
                // Uses the runtime type of value, so a null value throws NullReferenceException.
                new XmlSerializer(value.GetType()).Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static T XmlDeserializeFromString<T>(string xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
