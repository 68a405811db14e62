/*
 * Tests MediSecureProxySetting and Helper.InstallFont without the Practice setup. Saved values
 * must come back through the cached Instance. Signature must produce a bundle signed with the
 * certificate named by SignedCertSerial. InstallFont must copy the embedded font and register it,
 * and must not rewrite it when called again. Certificates are made with the openssl and certmgr
 * programs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using MediSecureProxy.Setting;
using Microsoft.Win32;
using Xunit;

namespace MediSecureProxy.Tests
{
    public class SettingTests
    {
        static void ClearCache()
        {
            // Resets the private cached _instance so the next Instance read builds a new object
            // rather than returning one cached by earlier tests.
            typeof(MediSecureProxySetting).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        [Fact]
        public void SavedSettingsComeBackThroughInstance()
        {
            // The false argument avoids a throw when the value is absent. With nothing stored, ""
            // and 0 are expected.
            Registry.LocalMachine.CreateSubKey("SOFTWARE\\Talmevik\\Common").DeleteValue("MediSecure", false);
            ClearCache();
            Assert.Equal("", MediSecureProxySetting.Instance.ServerName);
            Assert.Equal(0, MediSecureProxySetting.Instance.ServerPort);

            ClearCache();
            new MediSecureProxySetting { ServerName = "exchange", ServerPort = 4100, SignedCertSerial = "01" }.Save();
            // Clearing after Save forces Instance to load what was saved instead of a cached
            // object.
            ClearCache();
            Assert.Equal("exchange", MediSecureProxySetting.Instance.ServerName);
            Assert.Equal(4100, MediSecureProxySetting.Instance.ServerPort);
        }

        static void Run(string file, string arguments)
        {
            Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading output to its end before WaitForExit keeps the child from blocking on a full
            // pipe. A non-zero exit fails the test.
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        [Fact]
        public void SignatureSignsTheBundleWithTheStoredCertificate()
        {
            // With no SignedCertSerial, an empty string is expected.
            Assert.Equal(string.Empty, new MediSecureProxySetting().Signature());

            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            // A self-signed certificate whose key is unencrypted (-nodes), valid from now for two
            // days, so it lies inside its validity dates.
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=Prescriber -keyout " + dir + "/key.pem -out " + dir + "/cert.pem");
            // The pfx uses password "secret", the same one given to certmgr and to
            // X509Certificate2 below.
            Run("openssl", "pkcs12 -export -inkey " + dir + "/key.pem -in " + dir + "/cert.pem -out " + dir + "/cert.pfx -passout pass:secret -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
            // Imports the pfx into the current user's My store, so Signature can find it from
            // SignedCertSerial.
            Run("certmgr", "-add -c -p secret My " + dir + "/cert.pfx");
            X509Certificate2 certificate = new X509Certificate2(dir + "/cert.pfx", "secret");

            XmlDocument bundle = new XmlDocument();
            bundle.LoadXml(new MediSecureProxySetting { SignedCertSerial = certificate.SerialNumber }.Signature());
            // LocalName is used for the fourth child so any namespace prefix on Signature does not
            // matter.
            Assert.Equal(new[] { "body", "user", "timestamp", "Signature" }, new[] { bundle.DocumentElement.ChildNodes[0].Name, bundle.DocumentElement.ChildNodes[1].Name,
                                                                                   bundle.DocumentElement.ChildNodes[2].Name, bundle.DocumentElement.ChildNodes[3].LocalName });
            // NehtaSignedXml resolves references by Id attribute. Passing true to CheckSignature
            // checks only the signature, not the self-signed certificate's chain.
            Nehta.VendorLibrary.Common.NehtaSignedXml signed = new Nehta.VendorLibrary.Common.NehtaSignedXml(bundle);
            signed.LoadXml((XmlElement)bundle.DocumentElement.ChildNodes[3]);
            Assert.True(signed.CheckSignature(certificate, true));
        }

        [Fact]
        public void InstallFontCopiesTheResourceAndRegistersIt()
        {
            string font = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "IDAutomationHC39M.ttf");
            // Removes both the font file and its registry entry, so the first call must really
            // install.
            File.Delete(font);
            Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Fonts").DeleteValue("IDAutomationHC39M (TrueType)", false);

            Assert.True(Helper.InstallFont());
            MemoryStream resource = new MemoryStream();
            typeof(Helper).Assembly.GetManifestResourceStream("MediSecureProxy.IDAutomationHC39M.ttf").CopyTo(resource);
            Assert.Equal(resource.ToArray(), File.ReadAllBytes(font));
            Assert.Equal("IDAutomationHC39M.ttf", Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Fonts").GetValue("IDAutomationHC39M (TrueType)"));

            // An unchanged write time after the second call shows an installed font is not copied
            // again.
            DateTime written = File.GetLastWriteTimeUtc(font);
            Assert.True(Helper.InstallFont());
            Assert.Equal(written, File.GetLastWriteTimeUtc(font));
        }
    }
}
