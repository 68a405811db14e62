// Stand-in for Nehta.VendorLibrary.Common, which can't be had: the signed-XML class and the
// certificate look-up that MediSecureProxySetting uses.
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Nehta.VendorLibrary.Common
{
    /// <summary>A SignedXml whose references find their element by its Id attribute.</summary>
    public class NehtaSignedXml : SignedXml
    {
        public NehtaSignedXml(XmlDocument document) : base(document)
        {
        }

        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            return document.SelectSingleNode("//*[@Id='" + idValue + "']") as XmlElement;
        }
    }

    public static class X509CertificateUtil
    {
        /// <summary>
        /// Finds a certificate in the given store; with valid, only one inside its validity dates.
        /// Returns null when there is none.
        /// </summary>
        public static X509Certificate2 GetCertificate(string findValue, X509FindType findType, StoreName storeName, StoreLocation storeLocation, bool valid)
        {
            X509Store store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                return store.Certificates.Find(findType, findValue, false).Cast<X509Certificate2>()
                            .FirstOrDefault(c => !valid || (c.NotBefore <= DateTime.Now && DateTime.Now <= c.NotAfter));
            }
            finally
            {
                store.Close();
            }
        }
    }
}
