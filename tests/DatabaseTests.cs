/*
 * Checks Helper's database start-up and setting conversion, running after the Practice constructor
 * has already connected and converted the settings. A correct P2K password is expected to fill the
 * core, clinical and content connection strings and write a Database value under Common. A wrong
 * password is expected to make InitDatabaseConnection return false and set none of them. A second
 * conversion is expected to leave the copied proxy settings alone, and GetDoctorGroupById to give
 * a group's name.
 */
using System;
using MediSecureProxy.Setting;
using Microsoft.Win32;
using Talmevik.Core.Dal;
using Talmevik.Core.Setting;
using Talmevik.Security.Data.DAL;
using ClinNet.Content.DAL;
using ClinNet.DAL;
using Xunit;

namespace MediSecureProxy.Tests
{
    public class DatabaseTests : Practice
    {
        [Fact]
        public void InitDatabaseConnectionReadsP2KOnlyWhenItsCatalogsConnect()
        {
            Registry.LocalMachine.CreateSubKey("SOFTWARE\\Talmevik\\Common").DeleteValue("Database");
            DatabaseSetting.Instance.MNDemographicCatalog = "";
            Assert.True(Helper.InitDatabaseConnection());
            Assert.Contains("medionecore", Registry.LocalMachine.OpenSubKey("SOFTWARE\\Talmevik\\Common").GetValue("Database").ToString());
            Assert.Contains("Database=medionecore", SqlConnectionObject.ConnectionString);
            Assert.Contains("Database=medionecore", ContextManager.ConnectionString);
            Assert.Contains("Database=medioneclinical", EFClincalConnectionHelper.Instance.ProviderConnectionString);
            Assert.Contains("Database=medionecontent", EFContentConnectionHelper.Instance.ProviderConnectionString);

            // Nulls all five connection strings first, so the single ?? chain at 202, which is
            // null only when every one is null, proves a failed call sets none of them. The next
            // test's Practice constructor writes "medione" again.
            WriteP2K("wrong");
            DatabaseSetting.Instance.MNDemographicCatalog = "";
            EFCoreConnectionHelper.Instance.ProviderConnectionString = SqlConnectionObject.ConnectionString = ContextManager.ConnectionString = null;
            EFClincalConnectionHelper.Instance.ProviderConnectionString = EFContentConnectionHelper.Instance.ProviderConnectionString = null;
            Assert.False(Helper.InitDatabaseConnection());
            Assert.Null(EFCoreConnectionHelper.Instance.ProviderConnectionString ?? SqlConnectionObject.ConnectionString ?? ContextManager.ConnectionString
                        ?? EFClincalConnectionHelper.Instance.ProviderConnectionString ?? EFContentConnectionHelper.Instance.ProviderConnectionString);
        }

        [Fact]
        public void ConvertMedisecureDataConfigCopiesTheProxySettingsOnce()
        {
            RecallGlobalSetting recall = RecallGlobalSetting.Instance;
            Assert.True(Helper.IsConfiged());
            // Practice sets neither barcode size 7 nor X 830, yet both are expected in
            // RecallGlobalSetting after conversion.
            Assert.Equal(new object[] { "127.0.0.1", Port.ToString(), "SITE-1", 7, 830 },
                         new object[] { recall.MediServerName, recall.MediPortName, recall.MediActivatedSiteNumber, recall.MediBarCodeSize, recall.MediBarCodeX });

            MediSecureProxySetting.Instance.ServerName = "other";
            Helper.ConvertMedisecureDataConfig();
            Assert.Equal("127.0.0.1", RecallGlobalSetting.Instance.MediServerName);

            // A blank port, once saved, is expected to count as not configured.
            recall.MediPortName = "";
            recall.Save();
            Assert.False(Helper.IsConfiged());
        }

        [Fact]
        public void GetDoctorGroupByIdNamesTheGroup()
        {
            // ON CONFLICT DO NOTHING lets the insert run again once row 7 exists. No row 8 is
            // inserted, and an unknown id is expected to give an empty string.
            SqlConnectionObject.Query(SqlConnectionObject.ConnectionString, "INSERT INTO doctorgroup VALUES (7, 'Cardiology') ON CONFLICT DO NOTHING");
            Assert.Equal("Cardiology", new Helper().GetDoctorGroupById(7));
            Assert.Equal(string.Empty, new Helper().GetDoctorGroupById(8));
        }
    }
}
