/*
 * Two kinds of practice settings. RecallGlobalSetting is a CoreSetting row in the core database.
 * DatabaseSetting, which says where the three databases are, is instead one XML value under a
 * local-machine registry key, loaded once into a cached instance. It builds an Npgsql connection
 * string per catalog, tests connections, can take its details from the practice system's registry
 * key, and ConfigDatabase ties testing to saving. A caller fills Instance, by hand or through
 * ReadDBInfoFromP2K, then calls ConfigDatabase or Save.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Win32;
using Npgsql;
using Talmevik.Core.Dal;

namespace Talmevik.Core.Setting
{
    /// <summary>The practice's MediSecure and HI-service settings, kept in the core database.</summary>
    public class RecallGlobalSetting : CoreSetting<RecallGlobalSetting>
    {
        public string MediServerName { get; set; }
        public string MediPortName { get; set; }
        public string MediActivatedSiteNumber { get; set; }
        public bool MediIsbackup { get; set; }
        public string MediBackupPath { get; set; }
        public int MediBarCodeSize { get; set; }
        public int MediBarCodeX { get; set; }
        public string HIService_HPIO { get; set; }
        public bool HIService_Enable { get; set; }
        public string HIService_OrgName { get; set; }
        public bool ClinicUseNPDRMediSecure { get; set; }
    }

    /// <summary>Where the practice databases are, kept in the registry as XML.</summary>
    public class DatabaseSetting
    {
        /// <summary>
        /// Each value selects a catalog property in ConnectionString. Its name, such as
        /// "MediOneCore", is also the registry value that ReadDBInfoFromP2K reads.
        /// </summary>
        public enum eInitalCatalog { MediOneCore, MediOneClinical, MediOneContent }

        private const string KeyName = "SOFTWARE\\Talmevik\\Common";
        private static DatabaseSetting _instance;

        public string MNDataSource { get; set; } = string.Empty;
        /// <summary>"Windows" for integrated security, else the user name and password below.</summary>
        public string MNAuthenticateMode { get; set; } = string.Empty;
        public string MNSqlUsername { get; set; } = string.Empty;
        public string MNSqlPassword { get; set; } = string.Empty;
        public string MNDemographicCatalog { get; set; } = string.Empty;
        public string MNMedicalCatalog { get; set; } = string.Empty;
        public string MNMedicalContentCatalog { get; set; } = string.Empty;

        public static DatabaseSetting Instance
        {
            get
            {
                // The instance loads on first use only, so later registry changes go unseen by
                // this process.
                if (_instance == null)
                {
                    try
                    {
                        // CreateSubKey creates a missing key, which needs write access to the
                        // local machine hive. A failure there, a missing value (read as "" and
                        // rejected by Deserialize) or bad XML all end in the catch and yield a
                        // default instance.
                        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyName))
                        {
                            _instance = (DatabaseSetting)new XmlSerializer(typeof(DatabaseSetting)).Deserialize(new StringReader(key.GetValue("Database", "").ToString()));
                        }
                    }
                    catch
                    {
                        _instance = new DatabaseSetting();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Unlike loading, saving catches no errors, so a failed registry write reaches the caller.
        /// </summary>
        public void Save()
        {
            StringWriter writer = new StringWriter();
            new XmlSerializer(typeof(DatabaseSetting)).Serialize(writer, this);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyName))
            {
                key.SetValue("Database", writer.ToString());
            }
        }

        private static string Build(string dataSource, string authMode, string catalog, string user, string password)
        {
            // Integrated security is used only when authMode is exactly "Windows", case included;
            // the user name and password are set either way.
            return new NpgsqlConnectionStringBuilder { Host = dataSource, Database = catalog, IntegratedSecurity = authMode == "Windows", Username = user, Password = password }.ConnectionString;
        }

        public string ConnectionString(eInitalCatalog catalog)
        {
            // MediOneCore maps to MNDemographicCatalog, MediOneClinical to MNMedicalCatalog, and
            // any other value to MNMedicalContentCatalog.
            string name = catalog == eInitalCatalog.MediOneCore ? MNDemographicCatalog : catalog == eInitalCatalog.MediOneClinical ? MNMedicalCatalog : MNMedicalContentCatalog;
            return Build(MNDataSource, MNAuthenticateMode, name, MNSqlUsername, MNSqlPassword);
        }

        /// <summary>Opens and closes a connection to the catalog; true when it could.</summary>
        public static bool CheckConnection(string dataSource, string authMode, string catalog, string user, string password)
        {
            // Any exception, whether from a malformed connection string or a refused connection,
            // gives false; the using closes a connection that did open.
            try
            {
                using (NpgsqlConnection connection = new NpgsqlConnection(Build(dataSource, authMode, catalog, user, password)))
                {
                    connection.Open();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Fills the instance from the practice system's database details; its catalogs are named as eInitalCatalog.</summary>
        public static void ReadDBInfoFromP2K()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Talmevik\\P2K"))
            {
                // OpenSubKey gives null when the key is absent, and Instance is then left as it
                // was.
                if (key == null)
                {
                    return;
                }
                // Only the cached Instance changes, and nothing is saved; a missing value becomes
                // an empty string.
                Instance.MNDataSource = key.GetValue("DataSource", "").ToString();
                Instance.MNAuthenticateMode = key.GetValue("AuthenticateMode", "").ToString();
                Instance.MNSqlUsername = key.GetValue("UserName", "").ToString();
                Instance.MNSqlPassword = key.GetValue("Password", "").ToString();
                Instance.MNDemographicCatalog = key.GetValue(eInitalCatalog.MediOneCore.ToString(), "").ToString();
                Instance.MNMedicalCatalog = key.GetValue(eInitalCatalog.MediOneClinical.ToString(), "").ToString();
                Instance.MNMedicalContentCatalog = key.GetValue(eInitalCatalog.MediOneContent.ToString(), "").ToString();
            }
        }

        /// <summary>Checks the three catalogs (when check is set) and saves the settings (when save is set) if all connect.</summary>
        public static bool ConfigDatabase(bool check, bool save)
        {
            DatabaseSetting s = Instance;
            // With check false this is true without trying any connection. Otherwise core,
            // clinical and content are tried in that order and the first failure stops the rest,
            // so ConfigDatabase(true, true) saves only when all three open, and
            // ConfigDatabase(false, true) saves without testing.
            bool connected = !check || (CheckConnection(s.MNDataSource, s.MNAuthenticateMode, s.MNDemographicCatalog, s.MNSqlUsername, s.MNSqlPassword)
                                        && CheckConnection(s.MNDataSource, s.MNAuthenticateMode, s.MNMedicalCatalog, s.MNSqlUsername, s.MNSqlPassword)
                                        && CheckConnection(s.MNDataSource, s.MNAuthenticateMode, s.MNMedicalContentCatalog, s.MNSqlUsername, s.MNSqlPassword));
            if (connected && save)
            {
                s.Save();
            }
            return connected;
        }
    }
}
