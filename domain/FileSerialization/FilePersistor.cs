using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Brimerel.MIP.Platform.Domain.FileSerialization
{
    /// <summary>
    /// Writes and reads one XML file. In DDE mode every write also puts the SHA-256 hash of the file
    /// beside it (".hsx"), and a read refuses a file whose hash is missing or does not match.
    /// </summary>
    public class FilePersistor<T>
    {
        private string _filePath;

        private bool _isDde;

        private IEnumerable<Type> _knownTypes;

        private string HashFilePath
        {
            get { return Path.ChangeExtension(_filePath, ".hsx"); }
        }

        public void Initialize(string filePath, bool isDde, IEnumerable<Type> knownTypes)
        {
            _filePath = filePath;
            _isDde = isDde;
            _knownTypes = knownTypes;
        }

        public void Save(T content)
        {
            byte[] bytes;
            using (MemoryStream stream = new MemoryStream())
            {
                SerializationMethods.GetDataContractSerializer<T>(_knownTypes, null).WriteObject(stream, content);
                bytes = stream.ToArray();
            }

            File.WriteAllBytes(_filePath, bytes);
            if (_isDde)
            {
                File.WriteAllText(HashFilePath, ComputeHash(bytes));
            }
        }

        public T LoadFromFile()
        {
            byte[] bytes = File.ReadAllBytes(_filePath);
            if (_isDde)
            {
                if (!File.Exists(HashFilePath))
                {
                    throw new Exception("DDE: the hash of " + _filePath + " is missing.");
                }

                if (File.ReadAllText(HashFilePath) != ComputeHash(bytes))
                {
                    throw new Exception("DDE: " + _filePath + " was changed outside the program.");
                }
            }

            using (MemoryStream stream = new MemoryStream(bytes))
            {
                return (T)SerializationMethods.GetDataContractSerializer<T>(_knownTypes, null).ReadObject(stream);
            }
        }

        /// <summary>
        /// Nothing is held open between the calls.
        /// </summary>
        public void Dispose()
        {
        }

        private static string ComputeHash(byte[] bytes)
        {
            return Convert.ToHexString(SHA256.HashData(bytes));
        }
    }
}
