using System;
using System.Collections.Generic;
using MediSecureProxy.Messages;
using MediSecureSDK;
using Talmevik.Core.Dal;
using Talmevik.Core.Setting;
using Xunit;

namespace MediSecureProxy.Tests
{
    public class MessageTests : Practice
    {
        static string Script()
        {
            // Next's upper bound is exclusive, so this yields 10000000 to 99999998, always eight
            // digits. The server keeps prescriptions in memory for the whole run and refuses a
            // barcode it already holds, so each send needs a new number.
            return new Random().Next(10000000, 99999999).ToString();
        }

        static List<ClinNet.DAL.Prescription> Items(string script)
        {
            return new List<ClinNet.DAL.Prescription>
            {
                new ClinNet.DAL.Prescription { SCRIPT_NO = script, DRUG_NAME = "Amoxicillin 500mg", QUANTITY = "20 Capsules", REPEATS = 0, DIRECTIONS = "One three times a day" },
                new ClinNet.DAL.Prescription { SCRIPT_NO = script, DRUG_NAME = "Paracetamol 500mg", QUANTITY = "30 Tablets", REPEATS = 2, DIRECTIONS = "Two when needed" },
            };
        }

        static string SendTest(string hpio)
        {
            MessageTest test = new MessageTest();
            test.SendMessage(hpio, "8003610000000001", "ajones", "C123");
            // Joins the result code and first message into one string, e.g. "Success: Connection
            // test from site SITE-1", so one assert covers both.
            return test.ResultCode + ": " + test.MessageInfos[0].Message;
        }

        [Fact]
        public void MessageTestReachesTheExchange()
        {
            Assert.Equal("Success: Connection test from site SITE-1", SendTest("8003620000000001"));
            // An empty HPIO is expected to be rejected as request data.
            Assert.StartsWith("RejectedMessage: Request data exception", SendTest(""));

            string connection = SqlConnectionObject.ConnectionString;
            // A database that does not exist makes the settings unreadable. The real string is
            // restored before the assert, so a failing assert cannot leave it broken for the rest
            // of the run.
            SqlConnectionObject.ConnectionString = "Host=localhost;Database=none";
            string unreadableSettings = SendTest("8003620000000001");
            SqlConnectionObject.ConnectionString = connection;
            Assert.StartsWith("RejectedMessage: Connection exception", unreadableSettings);

            RecallGlobalSetting recall = RecallGlobalSetting.Instance;
            recall.MediPortName = "1";
            recall.Save();
            Assert.StartsWith("RejectedMessage: Connection exception", SendTest("8003620000000001"));
        }

        [Fact]
        public void PrescriptionIsSentRetrievedAndCancelled()
        {
            // The expected height 172.5 and weight 80.0 follow from these rows. The newer height
            // wins over 170. The 95 row, whose second column is set, is not used. The "WEIGHT "
            // row with a trailing space counts. The row keyed by the other Guid, 60, is ignored.
            SqlConnectionObject.Query(ClinNet.DAL.EFClincalConnectionHelper.Instance.ProviderConnectionString, "INSERT INTO measure VALUES (@p0, NULL, 'HEIGHT', '170', '2020-01-01'), (@p0, NULL, 'HEIGHT', '172.5', '2024-01-01'), "
                                      + "(@p0, @p1, 'WEIGHT', '95', '2024-06-01'), (@p0, NULL, 'WEIGHT ', '80', '2024-01-01'), (@p1, NULL, 'WEIGHT', '60', '2024-06-01')", PatientId, Guid.NewGuid());
            // Practice gives both addresses state "XX" with postcode 2000, yet "NSW" is expected
            // for both, so the state comes from this postcode row.
            SqlConnectionObject.Query(ClinNet.Content.DAL.EFContentConnectionHelper.Instance.ProviderConnectionString, "INSERT INTO postcode VALUES ('2000', 'SYDNEY', 'NSW')");
            string script = Script();
            Message101 send = new Message101 { Substitution = true };
            Assert.NotNull(send.SendMessage(Items(script)));
            Assert.Equal("Success", send.ResultCode);

            Message103 retrieve = new Message103 { SCRIPT_NO = script };
            Prescription prescription = retrieve.SendMessage().Prescription;
            // "C123" is the MedClaimsCustomerID that Practice saves. An eight-digit script keeps
            // all its digits.
            Assert.Equal("C123" + script, prescription.Barcode);
            Assert.True(prescription.Substitution);
            Assert.Equal(new object[] { "Paracetamol 500mg", 30L, "Tablets", 2, "Two when needed" },
                         new object[] { prescription.Items[1].Drug, prescription.Items[1].Quantity, prescription.Items[1].QuantityUnit, prescription.Items[1].Repeats, prescription.Items[1].Directions });
            Assert.Equal(2, prescription.Items.Count);
            // Prescriber number "123" is expected padded to "0000123".
            Assert.Equal(new object[] { "Jones", "0000123", "8003620000000001", "Harbour Clinic", "NSW", "Smith", "NSW", 172.5, 80.0 },
                         new object[] { prescription.Prescriber.Name.FamilyName, prescription.Prescriber.PrescriberNumber, prescription.PrescriberOrganisation.HPIO,
                                        prescription.PrescriberOrganisation.Name, prescription.PrescriberOrganisation.BusinessAddress.State, prescription.SubjectOfCare.Name.FamilyName,
                                        prescription.SubjectOfCare.ResidentialAddress.State, prescription.SubjectOfCare.Height, prescription.SubjectOfCare.Weight });

            Message102 cancel = new Message102 { SCRIPT_NO = script, PatientInfo = GlobalInfo.CurrentPatient };
            cancel.SendMessage();
            Assert.Equal("Success", cancel.ResultCode);
            // A second cancel is rejected because the server refuses a barcode it has already
            // cancelled. A retrieve after that is rejected too and returns null.
            cancel = new Message102 { SCRIPT_NO = script, PatientInfo = GlobalInfo.CurrentPatient };
            cancel.SendMessage();
            Assert.Equal("RejectedMessage", cancel.ResultCode);
            retrieve = new Message103 { SCRIPT_NO = script };
            Assert.Null(retrieve.SendMessage());
            Assert.StartsWith("Request data exception", retrieve.MessageInfos[0].Message);
        }

        [Fact]
        public void PatientWithoutStreetGetsNoPrescriptionAndAWarning()
        {
            // A blank street line counts as no address. ResultCode stays null because nothing is
            // sent.
            GlobalInfo.CurrentPatient.ResidentAddress.Address1 = " ";
            Message101 send = new Message101();
            string warning = Warning(() => Assert.Null(send.SendMessage(Items(Script()))));
            Assert.StartsWith("Can not send script to Medisecure. Please enter patient's address.", warning);
            Assert.Null(send.ResultCode);
        }

        [Fact]
        public void ValidateOrganisationNamesTheMissingFields()
        {
            // The business address has a street and state but no suburb or postcode, and the
            // warning is expected to name just those two.
            Location location = new Location { BusinessAddress = new Address { Address1 = "1 George St", State = "NSW" } };
            bool valid = true;
            string warning = Warning(() => valid = Helper.ValidateOrganisation(location));
            Assert.False(valid);
            Assert.Contains("Business Address for doctor(Suburb, Postcode).", warning);
        }

        [Fact]
        public void GetBarCodeKeepsEightScriptCharacters()
        {
            // Keeps the last eight characters ("1234567890" gives "34567890") and left-pads short
            // scripts with zeros ("123" gives "00000123"), after the "C123" prefix.
            Assert.Equal("C12334567890", Helper.GetBarCode("1234567890"));
            Assert.Equal("C12300000123", Helper.GetBarCode("123"));
        }
    }
}
