using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Brimerel.MIP.Platform.FileStorage;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brimerel.MIP.Platform.FileStorage.Tests
{
    /// <summary>
    /// The storage the tests work on. The "version" section is read from a configuration file of
    /// the tests, so each test can choose the mode. Repository.Instance keeps a folder of its own
    /// ("Instance"); every other test opens a new Repository through the constructor that Instance
    /// uses, by default on a fresh folder ("Test" in standard mode, "DDE" in DDE mode).
    /// </summary>
    internal static class Storage
    {
        public const string InstanceType = "Instance";

        public const string StandardType = "Test";

        public const string DdeType = "DDE";

        public const string AdminSid = "S-1-5-32-544";

        public static readonly Guid FallbackPlateTemplateId = new Guid("3ACBA95D-98CF-4BBD-BD07-911533130D00");

        private static readonly string ConfigFile = Path.Combine(AppContext.BaseDirectory, "storage.config");

        [ModuleInitializer]
        internal static void Initialize()
        {
            AppContext.SetData("APP_CONFIG_FILE", ConfigFile);
            WriteConfiguration(InstanceType);
            // Repository.Instance is made on first use, in this run, on an empty folder.
            DeleteFolder(InstanceType);
        }

        public static string Folder(string type)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                @"Brimerel\MIP\Platform\Storage\" + type);
        }

        public static string File(string type, string name)
        {
            return Path.Combine(Folder(type), name);
        }

        public static Repository Open(string type = StandardType, bool fresh = true)
        {
            if (fresh)
            {
                DeleteFolder(type);
            }

            WriteConfiguration(type);
            try
            {
                return (Repository)Activator.CreateInstance(typeof(Repository), true);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            finally
            {
                WriteConfiguration(InstanceType);
            }
        }

        /// <summary>
        /// The same folder opened again, as a new process would.
        /// </summary>
        public static Repository Reopen(Repository repository, string type = StandardType)
        {
            repository.Dispose();
            return Open(type, false);
        }

        /// <summary>
        /// The XML with an enveloped signature whose KeyInfo carries the RSA key.
        /// </summary>
        public static string Sign(string xml)
        {
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(xml);
            using (RSA key = RSA.Create(2048))
            {
                SignedXml signedXml = new SignedXml(document) { SigningKey = key };
                Reference reference = new Reference("");
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                signedXml.AddReference(reference);
                signedXml.KeyInfo = new KeyInfo();
                signedXml.KeyInfo.AddClause(new RSAKeyValue(key));
                signedXml.ComputeSignature();
                document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
            }

            return document.OuterXml;
        }

        private static void DeleteFolder(string type)
        {
            if (Directory.Exists(Folder(type)))
            {
                Directory.Delete(Folder(type), true);
            }
        }

        private static void WriteConfiguration(string type)
        {
            System.IO.File.WriteAllText(ConfigFile,
                "<configuration><configSections><section name=\"version\" type=\"System.Configuration.NameValueSectionHandler\" /></configSections>" +
                "<version><add key=\"id\" value=\"7D3E9A51-2C48-4B6F-A0D2-5E8C1F3B9A47\" /><add key=\"type\" value=\"" + type + "\" /></version></configuration>");
            ConfigurationManager.RefreshSection("version");
        }
    }
}
