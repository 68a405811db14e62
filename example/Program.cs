// Does the practice program's part: points the library at the practice databases and the
// MediSecure server, logs a doctor in, then sends, retrieves and cancels one prescription.
// Usage: mono Example.exe SERVER_HOST SERVER_PORT DB_HOST DB_USER DB_PASSWORD
using System;
using System.Collections.Generic;
using MediSecureProxy;
using MediSecureProxy.Messages;
using MediSecureProxy.Setting;
using Talmevik.Core.Dal;
using Talmevik.Core.Setting;

public static class Program
{
    /// <summary>
    /// Prints the job name and the message's result code on one line, then one indented line per
    /// MessageInfo with its number and text; a message with no infos prints only the first line.
    /// </summary>
    static void Print(string job, Message message)
    {
        Console.WriteLine(job + ": " + message.ResultCode);
        foreach (MessageInfo info in message.MessageInfos)
        {
            Console.WriteLine("  " + info.Number + " " + info.Message);
        }
    }

    /// <summary>
    /// args[0] and args[1] are the MediSecure host and port, and args[2] to args[4] are the
    /// database host, user and password. Fewer than five arguments raises an
    /// IndexOutOfRangeException, and a port that is not a whole number makes int.Parse throw.
    /// </summary>
    public static void Main(string[] args)
    {
        // DatabaseSetting.Instance is cached after its first read, so later code that reads
        // Instance sees these values; Main never calls DatabaseSetting.Save, though.
        DatabaseSetting database = DatabaseSetting.Instance;
        database.MNDataSource = args[2];
        database.MNSqlUsername = args[3];
        database.MNSqlPassword = args[4];
        database.MNDemographicCatalog = "medionecore";
        database.MNMedicalCatalog = "medioneclinical";
        database.MNMedicalContentCatalog = "medionecontent";
        Console.WriteLine("InitDatabaseConnection: " + Helper.InitDatabaseConnection());

        MediSecureProxySetting proxy = MediSecureProxySetting.Instance;
        proxy.ServerName = args[0];
        proxy.ServerPort = int.Parse(args[1]);
        proxy.ActivatedSiteNumber = "SITE-1";
        proxy.Save();
        Helper.ConvertMedisecureDataConfig();
        // Each read of a CoreSetting Instance loads a new object from the setting table, so other
        // readers see this HPIO only after Save.
        RecallGlobalSetting recall = RecallGlobalSetting.Instance;
        recall.HIService_HPIO = "8003620000000001";
        recall.Save();
        // Save stores the whole object, so this new instance replaces any saved row, and
        // ClinicRoleCode and ClinicRoleDescription, left null, drop out of it.
        new ClinNetSetting.ClinNetGlobalSetting { MedClaimsCustomerID = "C123", Hl7ClinicName = "Harbour Clinic" }.Save();

        Address practice = new Address { Address1 = "1 George St", Suburb = "Sydney", State = "NSW", Postcode = "2000" };
        GlobalInfo.CurrentDoctor = new Doctor { SurName = "Jones", FirstName = "Ann", PrescriberNum = "123", HI = new HealthIdentifier { IHINumber = "8003610000000001" }, MailingAddress = practice };
        GlobalInfo.CurrentProvider = new Provider { BusinessAddress = practice };
        GlobalInfo.UserInfo.Name = "ajones";
        // A new Patient already has an empty HealthIdentifier, four empty Cards and an empty
        // ResidentAddress; ContactGUID differs on every run.
        GlobalInfo.CurrentPatient = new Patient { ContactGUID = Guid.NewGuid(), SurName = "Smith", FirstName = "Bob" };
        GlobalInfo.CurrentPatient.ResidentAddress = new Address { Address1 = "5 Pitt St", Suburb = "Sydney", State = "NSW", Postcode = "2000" };

        MessageTest test = new MessageTest();
        test.SendMessage(recall.HIService_HPIO, "8003610000000001", "ajones", "C123");
        Print("MessageTest", test);

        // Hours, minutes, seconds and hundredths: 14:05:09.37 gives "14050937". The number differs
        // between runs within a day but can recur on another day. Both items share it, and the
        // retrieve and cancel below find the script by it.
        string script = DateTime.Now.ToString("HHmmssff");
        Message101 send = new Message101();
        send.SendMessage(new List<ClinNet.DAL.Prescription>
        {
            new ClinNet.DAL.Prescription { SCRIPT_NO = script, DRUG_NAME = "Amoxicillin 500mg", QUANTITY = "20 Capsules", DIRECTIONS = "One three times a day" },
            new ClinNet.DAL.Prescription { SCRIPT_NO = script, DRUG_NAME = "Paracetamol 500mg", QUANTITY = "30 Tablets", REPEATS = 2, DIRECTIONS = "Two when needed" },
        });
        Print("Message101", send);
        // The order is retrieve, cancel, then retrieve again with a new Message103, so the second
        // result reflects the script after the cancel.
        Message103 retrieve = new Message103 { SCRIPT_NO = script };
        retrieve.SendMessage();
        Print("Message103", retrieve);
        Message102 cancel = new Message102 { SCRIPT_NO = script, PatientInfo = GlobalInfo.CurrentPatient };
        cancel.SendMessage();
        Print("Message102", cancel);
        retrieve = new Message103 { SCRIPT_NO = script };
        retrieve.SendMessage();
        Print("Message103", retrieve);

        Console.WriteLine("InstallFont: " + Helper.InstallFont());
        Console.WriteLine("Signature: \"" + MediSecureProxySetting.Instance.Signature() + "\"");
    }
}
