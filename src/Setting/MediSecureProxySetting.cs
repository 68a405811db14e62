/*
 * Holds the proxy settings as one lazily loaded shared object, stored as a single XML string in a
 * registry value under LocalMachine, and builds a signed XML bundle. Instance loads that value on
 * first access, and any failure falls back to the constructor's defaults. Save serializes the
 * object's public properties back to the same value. Signature creates a Bundle element with body,
 * user and timestamp children. It finds the certificate named by SignedCertSerial in the current
 * user's personal store and appends an XML-DSig signature covering those children by Id.
 */
using System;
using System.Collections.Generic;
using ClinNet.DAL;
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using Nehta.VendorLibrary.Common;
using Microsoft.Win32;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;

using System.Security.Cryptography;

namespace MediSecureProxy.Setting
{
    public class MediSecureProxySetting
    {
        /// <summary>
        /// Cached shared object; as a static field it is neither written nor read by XmlSerializer.
        /// </summary>
        private static MediSecureProxySetting _instance;
         /// <summary>
         /// Stored in the registry with the other properties; the constructor gives their defaults.
         /// </summary>
         public string ProductCode { get; set; }
        public string ProductVersion { get; set; }
        /// <summary>
        /// PHI server name(required)
        /// </summary>
        public string ServerName { get; set; }

        /// <summary>
        /// PHI server port number(required)
        /// </summary>
        public int ServerPort { get; set; }

        /// <summary>
        /// Path for backup file(required)(Configuration File)#1
        /// </summary>
        public string BackupPath { get; set; }

        /// <summary>
        /// To take a backup file option(optional)(Configuration File)#1
        /// </summary>
        public bool Isbackup { get; set; }

        /// <summary>
        /// Signed cert serial no.
        /// </summary>
        public string SignedCertSerial { get; set; }

        /// <summary>
        /// Activeted site number
        /// </summary>
        public string ActivatedSiteNumber { get; set; }

        /// <summary>
        /// XmlSerializer calls this constructor before applying stored values, so these defaults
        /// also fill any property absent from the saved XML. For example, a missing BackupPath
        /// becomes the application base directory.
        /// </summary>
        public MediSecureProxySetting()
        {
            this.ProductCode = "MediNet";
            this.ProductVersion = "3.0.0";
            this.ServerName = string.Empty;
            this.ServerPort = 0;
            this.BackupPath = AppDomain.CurrentDomain.BaseDirectory;
            this.Isbackup = true;
        }

        /// <summary>
        /// Loaded on first access only, so later registry changes are not seen by this process.
        /// Save writes whichever object it is called on.
        /// </summary>
        public static MediSecureProxySetting Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = LoadFromRegistry();
                }
                return _instance;
            }
        }

        private static MediSecureProxySetting LoadFromRegistry()
        {
            MediSecureProxySetting ret = null;
            try
            {
                using (RegistryKey rKey = GetRegistryKey())
                {
                    XmlSerializer x = new XmlSerializer(typeof(MediSecureProxySetting));
                    // A missing value falls back to the default given here, which does not parse
                    // as XML, so the deserialize throws and the catch supplies defaults.
                    StringReader sr = new StringReader(rKey.GetValue("MediSecure", "").ToString());
                    ret = x.Deserialize(sr) as MediSecureProxySetting;
                }
            }
            catch
            {
                // Any failure, from opening the key to parsing the XML, gives a default object
                // instead of an exception; the stored value is left as it was until Save
                // overwrites it.
                ret = new MediSecureProxySetting();
            }
            return ret;
        }

        static RegistryKey GetRegistryKey()
        {
            RegistryKey root;

            // On a 64-bit OS the 64-bit view is opened explicitly, so 32-bit and 64-bit processes
            // read and write the same key.
            if (Environment.Is64BitOperatingSystem)
            {
                root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            }
            else
            {
                root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            }

            // Disposing root does not close the returned subkey, which callers dispose in their
            // using blocks. CreateSubKey opens the key for writing, creating it if absent.
            using (root)
            {
                return root.CreateSubKey("SOFTWARE\\Talmevik\\Common");
            }
        }

        /// <summary>
        /// Unlike loading, Save lets failures such as a denied registry write reach the caller.
        /// </summary>
        public void Save()
        {
            XmlSerializer x = new XmlSerializer(typeof(MediSecureProxySetting));
            StringWriter sw = new System.IO.StringWriter();
            x.Serialize(sw, this);
            using (RegistryKey rKey = GetRegistryKey())
            {
                rKey.SetValue("MediSecure", sw.ToString());
            }
        }

        internal X509Certificate2 GetSigningCert()
        {
            // No configured serial gives null, which Signature treats as unable to sign.
            if (!string.IsNullOrEmpty(this.SignedCertSerial))
            {
                return X509CertificateUtil.GetCertificate(this.SignedCertSerial, X509FindType.FindBySerialNumber,
                                                                    StoreName.My, StoreLocation.CurrentUser, true);
            }
            return null;
        }

        internal XmlElement Sign(System.Xml.XmlElement element, System.Security.Cryptography.X509Certificates.X509Certificate2 signingCertificate, List<string> references)
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            // The element is copied into its own document so that each "#Id" reference resolves
            // within the document being signed.
            doc.LoadXml(element.OuterXml);

            NehtaSignedXml signer = new NehtaSignedXml(doc);
            signer.SigningKey = signingCertificate.PrivateKey;
            signer.Signature.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            signer.Signature.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

            // Each Id becomes a reference such as "#body-…", digested with SHA-1 after exclusive
            // canonicalization.
            foreach (string reference in references)
            {
                Reference r = new Reference();
                r.Uri = "#" + reference;
                r.DigestMethod = SignedXml.XmlDsigSHA1Url;
                r.AddTransform(new XmlDsigExcC14NTransform());
                signer.AddReference(r);
            }

            signer.ComputeSignature();
            // KeyInfo is attached after the signature is computed; it is not among the references,
            // so the certificate is carried in the output but not covered by the signature.
            signer.KeyInfo = new KeyInfo();

            signer.KeyInfo.AddClause(new KeyInfoX509Data(signingCertificate));

            return signer.GetXml();
        }

        /// <summary>
        /// Returns the Bundle with its signature as XML text, or an empty string when no signing
        /// certificate is found.
        /// </summary>
        public string Signature()
        {
            //Step 1 Bundling Element
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlElement rootElement = doc.CreateElement("Bundle");
            doc.AppendChild(rootElement);

            //Step 2 Signed
            List<string> references = new List<string>();

            string bodyRef = "body-" + Guid.NewGuid();
            references.Add(bodyRef);

            string userRef = "user-" + Guid.NewGuid();
            references.Add(userRef);

            string timestampRef = "timestamp-" + Guid.NewGuid();
            references.Add(timestampRef);

            // One element of the bundle per reference, named by its prefix and carrying its Id; the
            // timestamp holds the time of signing.
            foreach (string reference in references)
            {
                // The element name is the text before the first hyphen, so "timestamp-<guid>"
                // yields a timestamp element whose Id is the full reference.
                System.Xml.XmlElement part = doc.CreateElement(reference.Substring(0, reference.IndexOf('-')));
                part.SetAttribute("Id", reference);
                rootElement.AppendChild(part);
            }
            // The timestamp element was appended last, so LastChild is it.
            rootElement.LastChild.InnerText = DateTime.UtcNow.ToString("o");

            if (references.Count > 0)
            {
                System.Security.Cryptography.X509Certificates.X509Certificate2 signingCertificate = this.GetSigningCert();
                if(signingCertificate == null)
                    return string.Empty;

                // The signature element belongs to the copy made in Sign and must be imported
                // before appending. It is added after signing, and the references point only at
                // the three children, so adding it does not change their digests.
                rootElement.AppendChild(doc.ImportNode(this.Sign(rootElement, signingCertificate, references), true));
                
            }

            return rootElement.OuterXml;
        }
    }
}
