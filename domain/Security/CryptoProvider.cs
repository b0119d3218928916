using System.Security.Cryptography.Xml;
using System.Xml;

namespace Brimerel.MIP.Platform.Domain.Security
{
    public static class CryptoProvider
    {
        /// <summary>
        /// Checks the enveloped XML signature of the data against the RSA key that its KeyInfo
        /// carries. False when there is no signature or the XML was altered after signing; data that
        /// is not XML throws.
        /// </summary>
        public static bool ValidateSignedData(string dataDump)
        {
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(dataDump);
            XmlNodeList signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (signatures.Count == 0)
            {
                return false;
            }

            SignedXml signedXml = new SignedXml(document);
            signedXml.LoadXml((XmlElement)signatures[0]);
            return signedXml.CheckSignature();
        }
    }
}
