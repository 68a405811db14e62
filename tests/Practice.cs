using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using MediSecureProxy;
using MediSecureProxy.Setting;
using Microsoft.Win32;
using Talmevik.Core.Dal;
using Talmevik.Core.Setting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MediSecureProxy.Tests
{
    /// <summary>
    /// Sets up the practice as the practice program does: the database details in P2K, the
    /// stand-in MediSecure server's address in the proxy settings, and who is logged in.
    /// </summary>
    public abstract class Practice
    {
        /// <summary>
        /// Chosen once per process and shared by every test class, since the server is started only
        /// once.
        /// </summary>
        public static readonly int Port = FreePort();
        /// <summary>
        /// One patient per run, under which MessageTests inserts measure rows.
        /// </summary>
        public static readonly Guid PatientId = Guid.NewGuid();

        protected Practice()
        {
            WriteP2K("medione");
            DatabaseSetting.Instance.MNDemographicCatalog = "";
            Assert.True(Helper.InitDatabaseConnection());
            // The lock and flag ensure Start runs once, because binding the same port a second
            // time would throw.
            lock (typeof(Practice))
            {
                if (!started)
                {
                    MediSecureServer.Program.Start(Port);
                    started = true;
                }
            }
            // Clears every saved setting, so a value a test saved (port "1", a blank port) does
            // not reach the next test before conversion copies fresh values.
            SqlConnectionObject.Query(SqlConnectionObject.ConnectionString, "DELETE FROM setting");
            MediSecureProxySetting.Instance.ServerName = "127.0.0.1";
            MediSecureProxySetting.Instance.ServerPort = Port;
            MediSecureProxySetting.Instance.ActivatedSiteNumber = "SITE-1";
            Helper.ConvertMedisecureDataConfig();
            RecallGlobalSetting recall = RecallGlobalSetting.Instance;
            recall.HIService_HPIO = "8003620000000001";
            recall.Save();
            new ClinNetSetting.ClinNetGlobalSetting { MedClaimsCustomerID = "C123", Hl7ClinicName = "Harbour Clinic", ClinicRoleCode = "GP" }.Save();

            // "XX" is not a state. MessageTests expects the state to come from the postcode table
            // instead.
            Address business = new Address { Address1 = "1 George St", Suburb = "Sydney", State = "XX", Postcode = "2000" };
            GlobalInfo.CurrentDoctor = new Doctor { SurName = "Jones", FirstName = "Ann", PrescriberNum = "123", HI = new HealthIdentifier { IHINumber = "8003610000000001" }, MailingAddress = business };
            GlobalInfo.CurrentProvider = new Provider { BusinessAddress = business };
            GlobalInfo.UserInfo.Name = "ajones";
            GlobalInfo.CurrentPatient = new Patient { ContactGUID = PatientId, SurName = "Smith", FirstName = "Bob", Gender = "M" };
            GlobalInfo.CurrentPatient.ResidentAddress = new Address { Address1 = "5 Pitt St", Suburb = "SYDNEY", State = "XX", Postcode = "2000" };
        }

        static bool started;

        static int FreePort()
        {
            // Binding port 0 makes the OS pick a free port, which is read back and released for
            // the server.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The password is a parameter so DatabaseTests can write a wrong one.
        /// </summary>
        protected static void WriteP2K(string password)
        {
            RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Talmevik\\P2K");
            key.SetValue("DataSource", "localhost");
            key.SetValue("UserName", "medione");
            key.SetValue("Password", password);
            key.SetValue("MediOneCore", "medionecore");
            key.SetValue("MediOneClinical", "medioneclinical");
            key.SetValue("MediOneContent", "medionecontent");
        }

        /// <summary>Runs action, closes the warning box it shows and returns the box's text (null when none).</summary>
        protected static string Warning(Action action)
        {
            string text = null;
            // A Windows Forms timer ticks on the UI message loop, which a modal box keeps running,
            // so the tick fires while action is still blocked inside the box.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form.Text == "Warning")
                    {
                        // Reads the box's text from its private msgbox_text field, since it is not
                        // exposed otherwise. text stays null if no "Warning" form appears.
                        text = (string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                        form.Close();
                        return;
                    }
                }
            };
            timer.Start();
            action();
            timer.Stop();
            return text;
        }
    }
}
