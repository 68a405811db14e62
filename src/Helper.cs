/*
 * Builds electronic prescriptions for a remote prescription server and does the local setup the
 * proxy needs. GetPrescription first validates addresses through ValidationAddress and
 * ValidateOrganisation, which warn the user in a message box. It then assembles one SDK
 * prescription from the open patient, the current doctor and the practice settings via
 * GetPrescriber, GetPrescriberOrganisation, GetSubjectOfCare, GetMeasure and GetBarCode. The
 * static SendMessage sends a payload to the server and port in RecallGlobalSetting, which
 * IsConfiged checks. The remaining methods install the barcode font from embedded resources, copy
 * older proxy settings into the global settings and point the data layers at the databases.
 */
namespace MediSecureProxy
{
    using Talmevik.Common.Utility;
    using Talmevik.Core.Dal;
    using Talmevik.Core.Setting;
    using Talmevik.Security.Data.DAL;
    using ClinNet.Content.DAL;
    using ClinNet.DAL;
    using ClinNetSetting;
    using MediSecureProxy.Setting;
    using MediSecureSDK;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Objects;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;

    /// <summary>
    /// Holds static helpers, plus instance helpers that read the current patient, doctor and
    /// provider from GlobalInfo rather than from fields of the object.
    /// </summary>
    public class Helper
    {
        /// <summary>
        /// Win32 call that adds a font file to the system font table for the current session;
        /// InstallFont calls it after the file has been copied into the fonts folder.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern int AddFontResource(string lpszFilename);

        /// <summary>
        /// Windows message that tells top-level windows the set of installed fonts has changed.
        /// </summary>
        private const int WM_FONTCHANGE = 0x001D;

        /// <summary>
        /// Private Win32 import; it is an overload distinct from the public static SendMessage
        /// below, which takes a message type id and payload instead of a window handle.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        /// <summary>
        /// The broadcast window handle, so one SendMessage call reaches every top-level window.
        /// </summary>
        private static IntPtr HWND_BROADCAST = new IntPtr(0xffff);

        public Helper()
        {
        }

        public string GetDoctorGroupById(int id)
        {
            // Takes the first group whose Id matches; duplicate ids resolve to whichever comes
            // first in DoctorGroupList.
            var group = (from g in DoctorGroup.DoctorGroupList where g.Id == id select g).FirstOrDefault();
            if (group != null)
            {
                return group.Name;
            }
            else
            {
                // An unknown id yields an empty string, not null.
                return string.Empty;
            }
        }

        /// <summary>
        /// Splits a quantity text into its leading number and the word after it, e.g. "30 tablets"
        /// gives Numeric "30 " and Alpha "tablets", and long.TryParse accepts the trailing space,
        /// so longNumber is 30.
        /// </summary>
        private void SplitNumChars(string strSource, out string alphabet, out long longNumber)
        {
            // Both groups may match empty: for "tablets" Numeric is empty, TryParse fails and
            // longNumber is 0; matching stops at the first character outside a group, so "2 x 10"
            // gives Alpha "x " and drops "10".
            Regex NumChar = new Regex("(?<Numeric>[0-9 ]*)(?<Alpha>[a-zA-Z,. ]*)");
            Match Mc = NumChar.Match(strSource);
            alphabet = Mc.Groups["Alpha"].Value;
            long.TryParse(Mc.Groups["Numeric"].Value, out longNumber);
        }

        /// <summary>
        /// Reads the patient's latest height and weight; returns true only when both are present,
        /// and callers get 0 for any value not found.
        /// </summary>
        private bool GetMeasure(Guid patientID, out double height, out double weight, out DateTime dateObservation)
        {
            height = 0;
            weight = 0;
            // dateObservation is always the current time; it is not taken from the measure rows.
            dateObservation = DateTime.Now;

            // Excludes soft-deleted rows (DeletedGUID set) and sorts newest first, so
            // FirstOrDefault below picks the most recent reading of each type; TYPE is trimmed
            // because stored values may carry padding.
            ObjectQuery<Measure> queryMeasure = new ClinicalModel().MeasureSet
                                                    .Where(m => m.PatientGUID == patientID
                                                                && m.DeletedGUID == null
                                                                && (m.TYPE.Trim() == "HEIGHT"
                                                                    || m.TYPE.Trim() == "WEIGHT"
                                                                    || m.TYPE.Trim() == "WAIST"
                                                                    || m.TYPE.Trim() == "HEAD CIRC"))
                                                    .OrderByDescending(m => m.MEASUREMENT_DATETIME) as ObjectQuery<Measure>;
            // NoTracking keeps the context from tracking the rows, since they are only read here.
            queryMeasure.MergeOption = MergeOption.NoTracking;
            List<Measure> lstMeasure = queryMeasure.ToList();

            if (lstMeasure == null || lstMeasure.Count <= 0)
            {
                return false;
            }

            // Reuses the already loaded list, so the database is queried once for both types.
            Measure mHeight = lstMeasure.Where(M => M.TYPE.Trim() == "HEIGHT").FirstOrDefault();
            Measure mWeight = lstMeasure.Where(M => M.TYPE.Trim() == "WEIGHT").FirstOrDefault();

            if (mWeight == null || string.IsNullOrEmpty(mWeight.MEASUREMENT))
            {
                return false;
            }

            // Weight is assigned before the height check, so a missing height returns false with
            // weight already filled.
            weight = mWeight.ConvertToDouble();

            if (mHeight == null || string.IsNullOrEmpty(mHeight.MEASUREMENT))
            {
                return false;
            }

            height = mHeight.ConvertToDouble();

            return true;
        }

        /// <summary>
        /// Checks only that server name and port text are non-empty; the port is parsed later in
        /// SendMessage, where a non-numeric port ends in the exception path.
        /// </summary>
        public static bool IsConfiged()
        {
            RecallGlobalSetting setting = RecallGlobalSetting.Instance;
            if (string.IsNullOrEmpty(setting.MediServerName) || string.IsNullOrEmpty(setting.MediPortName))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Validate the address for the patient
        /// </summary>
        /// <returns></returns>
        public static bool ValidationAddress(Address address)
        {
            // The null check short-circuits first, so the field checks never run on a null
            // address; any one blank field blocks sending.
            if (address == null || address.StreetAddress.IsNullOrEmptyWhitespace() || address.Postcode.IsNullOrEmptyWhitespace() || address.State.IsNullOrEmptyWhitespace() || address.Suburb.IsNullOrEmptyWhitespace())
            {
                MessageBox.Show("Can not send script to Medisecure. Please enter patient's address.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Collects every blank field of the business address into one message instead of stopping
        /// at the first.
        /// </summary>
        public static bool ValidateOrganisation(Location location)
        {
            string sMissingInfo = string.Empty;
            if (location == null || location.BusinessAddress == null)
            {
                // A missing location or business address fails silently, without a message box.
                return false;
            }
            if (location.BusinessAddress.StreetAddress.IsNullOrEmptyWhitespace())
            {
                sMissingInfo += "Street Address, ";
            }
            if (location.BusinessAddress.Suburb.IsNullOrEmptyWhitespace())
            {
                sMissingInfo += "Suburb, ";
            }
            if (location.BusinessAddress.State.IsNullOrEmptyWhitespace())
            {
                sMissingInfo += "State, ";
            }
            if (location.BusinessAddress.Postcode.IsNullOrEmptyWhitespace())
            {
                sMissingInfo += "Postcode, ";
            }

            if (!string.IsNullOrEmpty(sMissingInfo))
            {
                // Removes the trailing separator: with Suburb and Postcode blank the text is
                // "Suburb, Postcode, EndMess", and the replace leaves "Suburb, Postcode".
                sMissingInfo += "EndMess";
                sMissingInfo = sMissingInfo.Replace(", EndMess", "");
                MessageBox.Show(string.Format("Can not send script to Medisecure. Please ensure you have configured Business Address for doctor({0}).", sMissingInfo), "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Never throws: on success it returns the server's response, and on any exception a
        /// locally built response with a rejected result code and one result message describing the
        /// failure.
        /// </summary>
        public static ResponseMessage SendMessage(int messageTypeID, IPayload payLoad, string HPIO, string userHPII, string userID, string siteID)
        {
            ResponseMessage responseMessage = null;
            RequestProcessor requestProcessor = null;
            try
            {
                RecallGlobalSetting setting = RecallGlobalSetting.Instance;
                RequestMessage requestMessage = new RequestMessage();
                requestMessage.Header.RequestID = System.Guid.NewGuid();
                requestMessage.Header.MessageType = messageTypeID;
                // Message version, product code and product version are fixed constants in the
                // header; only the type, site and identity fields vary per call.
                requestMessage.Header.MessageVersion = "3.0.3";
                requestMessage.Header.ProductCode = "MediNet";
                requestMessage.Header.ProductVersion = "3.0.0";
                // SiteID comes from settings; the siteID parameter is not read.
                requestMessage.Header.SiteID = setting.MediActivatedSiteNumber;

                requestMessage.Payload = payLoad;
                requestMessage.Header.HPIO = HPIO;
                requestMessage.Header.UserHPII = userHPII;
                requestMessage.Header.UserID = userID;

                requestProcessor = new RequestProcessor();
                requestProcessor.MessageRequest = requestMessage;
                // int.Parse throws on a blank or non-numeric port, which lands in the catch as a
                // connection exception.
                responseMessage = requestProcessor.Send(setting.MediServerName, int.Parse(setting.MediPortName));
            }
            catch (Exception ex)
            {
                responseMessage = new ResponseMessage();
                responseMessage.Header.Result.Code = ResultResponse.ResultCodeEnum.RejectedMessage;
                responseMessage.Header.MessageType = messageTypeID;
                ResponseResultMessage resultMessage = new ResponseResultMessage();
                // requestProcessor is still null if the failure happened before it was created
                // (reading settings or building the request). An error code in the raw response
                // XML marks a request the server rejected rather than a failed connection.
                if (requestProcessor != null && !string.IsNullOrEmpty(requestProcessor.ResponseXML) && requestProcessor.ResponseXML.Contains("<CODE>ERROR</CODE>"))
                {
                    // The outer and inner exception messages are joined with no separator.
                    resultMessage.Description = string.Format("Request data exception : {0}", ex.Message + (ex.InnerException != null ? ex.InnerException.Message : string.Empty));
                }
                else
                {
                    resultMessage.Description = string.Format("Connection exception : {0}", ex.Message + (ex.InnerException != null ? ex.InnerException.Message : string.Empty));
                }
                // Result number 0 marks this locally generated message.
                resultMessage.Number = 0;
                responseMessage.Header.Result.ResultMessages.ResponseMessages.Add(resultMessage);
            }
            return responseMessage;
        }


        /// <summary>
        /// Builds one MediSecure prescription of the given items for the open patient. Returns null
        /// when there are no items or no open patient, or when the patient's address or the
        /// practice's business address is incomplete.
        /// </summary>
        public MediSecureSDK.Prescription GetPrescription(IList<ClinNet.DAL.Prescription> prescriptions, bool substitution)
        {
            Patient patient = GlobalInfo.CurrentPatient;
            if (prescriptions == null || prescriptions.Count == 0 || patient == null
                || !ValidationAddress(patient.ResidentAddress) || !ValidateOrganisation(GlobalInfo.CurrentProvider))
            {
                // The validators run in order and stop at the first failure, so the user sees at
                // most one warning.
                return null;
            }

            MediSecureSDK.Prescription prescription = new MediSecureSDK.Prescription();
            // Only the first item's script number feeds the barcode, so all items share the
            // barcode.
            prescription.Barcode = GetBarCode(prescriptions[0].SCRIPT_NO);
            prescription.Substitution = substitution;
            prescription.Prescriber = GetPrescriber();
            prescription.PrescriberOrganisation = GetPrescriberOrganisation();
            prescription.SubjectOfCare = GetSubjectOfCare(patient);

            double height, weight;
            DateTime dateObservation;
            // The return value is not checked; when a measure is missing the subject gets 0 for
            // it.
            GetMeasure(patient.ContactGUID, out height, out weight, out dateObservation);
            prescription.SubjectOfCare.Height = height;
            prescription.SubjectOfCare.Weight = weight;

            foreach (ClinNet.DAL.Prescription item in prescriptions)
            {
                string unit;
                long quantity;
                // The quantity text is split into count and unit, e.g. "28 capsules" gives 28 and
                // "capsules" after Trim.
                SplitNumChars(item.QUANTITY, out unit, out quantity);
                prescription.Items.Add(new PrescriptionItem { Drug = item.DRUG_NAME, Quantity = quantity, QuantityUnit = unit.Trim(), Repeats = item.REPEATS, Directions = item.DIRECTIONS });
            }
            return prescription;
        }

        /// <summary>
        /// Maps the current doctor to the SDK prescriber; it reads GlobalInfo.CurrentDoctor without
        /// a null check.
        /// </summary>
        public Prescriber GetPrescriber()
        {
            Doctor CurrentDoctor = GlobalInfo.CurrentDoctor;
            Prescriber Prescriber = new Prescriber();
            if (CurrentDoctor.HI != null)
            {
                Prescriber.HPII = CurrentDoctor.HI.IHINumber;
            }
            if (CurrentDoctor.PrescriberNum == null)
            {
                // Writes an empty string back onto the shared doctor object, so a null prescriber
                // number is replaced for later readers too.
                CurrentDoctor.PrescriberNum = string.Empty;
            }
            // Left-pads to seven digits: "12345" becomes "0012345"; a value already seven or more
            // characters long is kept whole.
            Prescriber.PrescriberNumber = CurrentDoctor.PrescriberNum.Trim().PadLeft(7, '0');
            // Both branches set the same occupation code; only the text differs, the doctor's
            // specialist text when a group is set, otherwise "Unknown".
            if (CurrentDoctor.GroupId.HasValue)
            {
                Prescriber.Occupation.Code = "000000 Unknown";
                Prescriber.Occupation.Text = CurrentDoctor.Specialist;
            }
            else
            {
                Prescriber.Occupation.Code = "000000 Unknown";
                Prescriber.Occupation.Text = "Unknown";
            }

            Prescriber.Name.FamilyName = CurrentDoctor.SurName;
            Prescriber.Name.GivenNames.Name.Add(CurrentDoctor.FirstName);
            Prescriber.Name.PersonTitle.Titles.Add(CurrentDoctor.Title);
            Prescriber.Name.Qualifications = CurrentDoctor.Qualifications;

            Prescriber.ContactDetails.WorkPhone = CurrentDoctor.WorkPhone;
            Prescriber.ContactDetails.WorkEmail = CurrentDoctor.Email;
            Prescriber.ContactDetails.WorkMobile = CurrentDoctor.Mobile;
            Prescriber.ContactDetails.HomePhone = CurrentDoctor.HomePhone;
            // The doctor has one mobile and one email, so work and home entries carry the same
            // values.
            Prescriber.ContactDetails.HomeMobile = CurrentDoctor.Mobile;
            Prescriber.ContactDetails.HomeEmail = CurrentDoctor.Email;

            return Prescriber;
        }

        /// <summary>
        /// Builds the practice block from clinic settings and the current doctor's address.
        /// </summary>
        public PrescriberOrganisation GetPrescriberOrganisation()
        {
            Doctor tmpCurrentDoctor = GlobalInfo.CurrentDoctor;
            RecallGlobalSetting tmpRecallset = RecallGlobalSetting.Instance;
            ClinNetGlobalSetting tmpClinetset = ClinNetGlobalSetting.Instance;
            PrescriberOrganisation organisation = new PrescriberOrganisation();

            organisation.HICLocationID = tmpClinetset.MedClaimsCustomerID;
            organisation.HPIO = tmpRecallset.HIService_HPIO;
            organisation.Name = tmpClinetset.Hl7ClinicName;

            // The health-identifier organisation name replaces the clinic name only when the
            // service is enabled, the name is non-empty and the clinic flag is set; otherwise the
            // clinic name from ClinNetGlobalSetting stays.
            if (tmpRecallset.HIService_Enable && !string.IsNullOrEmpty(tmpRecallset.HIService_OrgName) && tmpRecallset.ClinicUseNPDRMediSecure)
            {
                organisation.Name = tmpRecallset.HIService_OrgName;
            }

            organisation.Role.Code = tmpClinetset.ClinicRoleCode;
            organisation.Role.Text = tmpClinetset.ClinicRoleDescription;

            // The resident address is used when the doctor marks it as the same as the practice
            // address and it exists; otherwise the mailing address, and if neither applies the
            // business address stays at its defaults.
            if (tmpCurrentDoctor.MASameAddress && tmpCurrentDoctor.ResidentAddress != null)
            {
                string State = tmpCurrentDoctor.ResidentAddress.State;
                if (!tmpCurrentDoctor.ResidentAddress.Postcode.IsNullOrEmptyWhitespace() && !tmpCurrentDoctor.ResidentAddress.Suburb.IsNullOrEmptyWhitespace())
                {
                    // When both postcode and suburb are filled, the state is looked up from them
                    // and replaces the stored State value.
                    State = CoreCommon.Instance.GetState(tmpCurrentDoctor.ResidentAddress.Postcode, tmpCurrentDoctor.ResidentAddress.Suburb);
                }
                organisation.BusinessAddress.Line1 = tmpCurrentDoctor.ResidentAddress.Address1;
                organisation.BusinessAddress.PostCode = tmpCurrentDoctor.ResidentAddress.Postcode;
                organisation.BusinessAddress.State = State;
                organisation.BusinessAddress.Suburb = tmpCurrentDoctor.ResidentAddress.Suburb;
            }
            else if (tmpCurrentDoctor.MailingAddress != null)
            {
                string State = tmpCurrentDoctor.MailingAddress.State;
                if (!tmpCurrentDoctor.MailingAddress.Postcode.IsNullOrEmptyWhitespace() && !tmpCurrentDoctor.MailingAddress.Suburb.IsNullOrEmptyWhitespace())
                {
                    State = CoreCommon.Instance.GetState(tmpCurrentDoctor.MailingAddress.Postcode, tmpCurrentDoctor.MailingAddress.Suburb);
                }
                organisation.BusinessAddress.Line1 = tmpCurrentDoctor.MailingAddress.Address1;
                organisation.BusinessAddress.PostCode = tmpCurrentDoctor.MailingAddress.Postcode;
                organisation.BusinessAddress.State = State;
                organisation.BusinessAddress.Suburb = tmpCurrentDoctor.MailingAddress.Suburb;
            }
            // The postal address is a copy of whichever business address was chosen above.
            organisation.PostalAddress.Line1 = organisation.BusinessAddress.Line1;
            organisation.PostalAddress.PostCode = organisation.BusinessAddress.PostCode;
            organisation.PostalAddress.State = organisation.BusinessAddress.State;
            organisation.PostalAddress.Suburb = organisation.BusinessAddress.Suburb;

            return organisation;
        }

        /// <summary>
        /// Maps the patient's identifiers, card entitlements, name, gender, birth date, contacts
        /// and address; patient.HI, MedicareCard, the three cards and ResidentAddress are
        /// dereferenced without null checks.
        /// </summary>
        public SubjectOfCare GetSubjectOfCare(Patient patient)
        {
            SubjectOfCare subjectOfCare = new SubjectOfCare();
            subjectOfCare.IHI = patient.HI.IHINumber;
            subjectOfCare.LocalSystemID = patient.ContactGUID.ToString();

            if (!string.IsNullOrEmpty(patient.MedicareCard.Code))
            {
                // The Medicare number is the card code followed by the patient's position on the
                // card, defaulting to 1: code "1234567890" with order 2 gives "12345678902".
                int iMedicareNumberIndex = patient.MedicareCard.Order == null ? 1 : patient.MedicareCard.Order.Value;
                subjectOfCare.Entitlements.MedicareNumber = string.Format("{0}{1}", patient.MedicareCard.Code, iMedicareNumberIndex);
                if (patient.MedicareCard.Expire != null)
                {
                    // Expiry is sent only when strictly between DateTime.MinValue and MaxValue, so
                    // those two values act as "no date" and are left out.
                    if (patient.MedicareCard.Expire.Value > DateTime.MinValue)
                    {
                        if (patient.MedicareCard.Expire.Value < DateTime.MaxValue)
                        {
                            // Medicare expiry uses yyyy-MM-dd, while the card expiries below use
                            // dd/MM/yyyy, where "/" is replaced by the current culture's date
                            // separator.
                            subjectOfCare.Entitlements.MedicareNumberExpiry = patient.MedicareCard.Expire.Value.ToString("yyyy-MM-dd");
                        }
                    }
                }
            }

            // The colour code picks which entitlement field gets the card number; DVAPC and CPC
            // both fill the pensioner concession, and an unknown colour adds nothing.
            switch (patient.PensionCard.Colour)
            {
                case "DVAPC":
                    subjectOfCare.Entitlements.PensionerConcession = patient.PensionCard.Code;
                    if (patient.PensionCard.Expire != null)
                    {
                        subjectOfCare.Entitlements.PensionerConcessionExpiry = patient.PensionCard.Expire.Value.ToString("dd/MM/yyyy");
                    }
                    break;
                case "CPC":
                    subjectOfCare.Entitlements.PensionerConcession = patient.PensionCard.Code;
                    if (patient.PensionCard.Expire != null)
                    {
                        subjectOfCare.Entitlements.PensionerConcessionExpiry = patient.PensionCard.Expire.Value.ToString("dd/MM/yyyy");
                    }
                    break;

                case "CHC":
                    subjectOfCare.Entitlements.HealthcareConcession = patient.PensionCard.Code;
                    if (patient.PensionCard.Expire != null)
                    {
                        subjectOfCare.Entitlements.HealthcareConcessionExpiry = patient.PensionCard.Expire.Value.ToString("dd/MM/yyyy");
                    }
                    break;

                case "CCSH":
                    subjectOfCare.Entitlements.CommonwealthSeniors = patient.PensionCard.Code;
                    if (patient.PensionCard.Expire != null)
                    {
                        subjectOfCare.Entitlements.CommonwealthSeniorsExpiry = patient.PensionCard.Expire.Value.ToString("dd/MM/yyyy");
                    }
                    break;
                default:
                    break;
            }

            // Each veteran card colour fills its own field; veteran expiry dates are not sent.
            switch (patient.VeteranCard.Colour)
            {
                case "GOLD":
                    subjectOfCare.Entitlements.DVAGold = patient.VeteranCard.Code;
                    break;
                case "ORANGE":
                    subjectOfCare.Entitlements.DVAOrange = patient.VeteranCard.Code;
                    break;
                case "WHITE":
                    subjectOfCare.Entitlements.DVAWhite = patient.VeteranCard.Code;
                    break;
                default:
                    break;
            }
            // MSAFENET fills the entitlement field and PSAFENET the concession field; other values
            // add nothing.
            switch (patient.SafetyNetCard.Colour)
            {
                case "MSAFENET":
                    subjectOfCare.Entitlements.SafetyNetEntitlement = patient.SafetyNetCard.Code;
                    break;
                case "PSAFENET":
                    subjectOfCare.Entitlements.SafetyNetConcession = patient.SafetyNetCard.Code;
                    break;
                default:
                    break;
            }

            subjectOfCare.Name.PersonTitle.Titles.Add(patient.Title);
            subjectOfCare.Name.FamilyName = patient.SurName;
            subjectOfCare.Name.GivenNames.Name.Add(patient.FirstName);
            // Only "F" maps to female; any other value, including null or empty, is sent with the
            // male code and text.
            if (patient.Gender == "F")
            {
                subjectOfCare.Gender.Code = "2";
                subjectOfCare.Gender.Text = "Female";
            }
            else
            {
                subjectOfCare.Gender.Code = "1";
                subjectOfCare.Gender.Text = "Male";
            }
            if (patient.Dob != null)
            {
                subjectOfCare.DateOfBirth = patient.Dob.Value;
            }

            subjectOfCare.ContactDetails.HomePhone = patient.HomePhone;
            subjectOfCare.ContactDetails.HomeEmail = patient.Email;
            subjectOfCare.ContactDetails.HomeMobile = patient.Mobile;

            // Same state lookup as for the organisation: a filled postcode and suburb override the
            // stored State.
            string State = patient.ResidentAddress.State;
            if (!patient.ResidentAddress.Postcode.IsNullOrEmptyWhitespace() && !patient.ResidentAddress.Suburb.IsNullOrEmptyWhitespace())
            {
                State = CoreCommon.Instance.GetState(patient.ResidentAddress.Postcode, patient.ResidentAddress.Suburb);
            }
            subjectOfCare.ResidentialAddress.Line1 = patient.ResidentAddress.Address1;
            subjectOfCare.ResidentialAddress.Suburb = patient.ResidentAddress.Suburb;
            subjectOfCare.ResidentialAddress.State = State;
            subjectOfCare.ResidentialAddress.PostCode = patient.ResidentAddress.Postcode;

            return subjectOfCare;
        }

        /// <summary>
        /// Builds the barcode as the customer id followed by exactly eight script-number
        /// characters: "1234567890" keeps the last eight, "34567890", and "123" is padded to
        /// "00000123". SCRIPT_NO must not be null.
        /// </summary>
        public static string GetBarCode(string SCRIPT_NO)
        {
            string tmpScriptNum = string.Empty;
            if (SCRIPT_NO.Length > 8)
            {
                tmpScriptNum = SCRIPT_NO.Substring(SCRIPT_NO.Length - 8);
            }
            else
            {
                tmpScriptNum = SCRIPT_NO.PadLeft(8, '0');
            }
            return ClinNetGlobalSetting.Instance.MedClaimsCustomerID + tmpScriptNum;
        }

        /// <summary>
        /// 拷贝资源文件到指定路径
        /// </summary>
        /// <param name="rcName">根据 *.ttf</param>
        /// <param name="fileName"></param>
        public static void CopyFileFromResource(string rcName, string fileName)
        {
            // Writes each embedded resource whose name ends with rcName to fileName through a
            // temporary file.
            Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            string[] rcNames = asm.GetManifestResourceNames();//获取所有的资源名称
            // A GUID-named temporary file is written first, copied to the destination and then deleted.
            string tempName = System.IO.Path.GetTempPath() + @"\" + Guid.NewGuid();
            foreach (string item in rcNames)
            {
                // Matches on the name ending because manifest resource names carry a namespace and
                // folder prefix before the file name; if none matches, nothing is written.
                if (item.EndsWith(rcName))
                {
                    FileInfo fi = new FileInfo(tempName);
                    using (FileStream fs = fi.OpenWrite())
                    using (Stream stream = asm.GetManifestResourceStream(item))//读取文件资源
                    {
                        byte[] b = new byte[4096];//每次读取4K的资源
                        int size = 0;
                        while ((size = stream.Read(b, 0, 4096)) > 0)
                        {
                            fs.Write(b, 0, size);
                        }
                    }
                    try
                    {
                        // Overwrite is false, so the copy throws if fileName already exists; the
                        // finally block still removes the temporary file.
                        System.IO.File.Copy(tempName, fileName, false);
                    }
                    finally
                    {
                        File.Delete(tempName);
                    }
                }
            }
        }

        /// <summary>
        /// Installs the barcode font once: an existing file in the fonts folder counts as installed
        /// and returns straight away, without checking the registry.
        /// </summary>
        public static bool InstallFont()
        {
            string fontKEY = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts";
            string fontName = "IDAutomationHC39M.ttf";
            string fontFullName = Environment.GetFolderPath(Environment.SpecialFolder.Fonts) + @"\" + fontName;

            if (File.Exists(fontFullName))
            {
                return true;
            }

            // The steps run in order, copy, load, register and broadcast; an exception in any step
            // propagates out of this method.
            CopyFileFromResource(fontName, fontFullName);
            AddFontResource(fontFullName);
            RegistryKey reg;
            // Opens the registry view that matches the OS bitness, so a 32-bit process on a 64-bit
            // system writes to the 64-bit font key rather than the redirected one.
            if (Environment.Is64BitOperatingSystem)
            {
                reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            }
            else
            {
                reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            }
            // Registers the font under HKLM with the file name only, which Windows resolves
            // against the fonts folder; CreateSubKey opens the key if it already exists.
            reg.CreateSubKey(fontKEY).SetValue("IDAutomationHC39M (TrueType)", fontName);
            // Tells running applications to reload their font lists so the new font is visible
            // without restarting them.
            SendMessage(HWND_BROADCAST, WM_FONTCHANGE, 0, 0);
            return true;
        }

        /// <summary>
        /// Copies server settings from the proxy's own setting store into the global settings and
        /// saves them; any exception is swallowed, so a failure leaves settings unchanged with no
        /// message.
        /// </summary>
        public static void ConvertMedisecureDataConfig()
        {
            try
            {
                // Settings are read and saved only after a database connection is set up, which
                // suggests the global settings live in the database.
                if (InitDatabaseConnection())
                {
                    RecallGlobalSetting rcSetting = RecallGlobalSetting.Instance;
                    MediSecureProxySetting proxySetting = MediSecureProxySetting.Instance;
                    // Copies only when the global server name is empty and the proxy has one, so
                    // existing global values are never overwritten.
                    if (string.IsNullOrEmpty(rcSetting.MediServerName) && !string.IsNullOrEmpty(proxySetting.ServerName))
                    {
                        rcSetting.MediServerName = proxySetting.ServerName;
                        rcSetting.MediPortName = proxySetting.ServerPort.ToString();
                        rcSetting.MediIsbackup = proxySetting.Isbackup;
                        rcSetting.MediBackupPath = proxySetting.BackupPath;
                        rcSetting.MediActivatedSiteNumber = proxySetting.ActivatedSiteNumber;
                    }
                    // Runs on every call: the barcode size is raised to at least 7 and the X value
                    // is set to 830 even when nothing was copied.
                    if (rcSetting.MediBarCodeSize < 7)
                    {
                        rcSetting.MediBarCodeSize = 7;
                    }
                    rcSetting.MediBarCodeX = 830;
                    rcSetting.Save();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Checks the demographic, medical and medical content catalogs in turn; the first failed
        /// connection sends the user to ConfigDatabase, whose result becomes the outcome. The
        /// parameter is not read.
        /// </summary>
        public static bool InitDatabaseConnection(bool loadDataInOtherThread = true)
        {
            DatabaseSetting DBSetting = DatabaseSetting.Instance;
            bool bState = false;
            // An empty demographic catalog means no database is set yet, so connection info is
            // read with ReadDBInfoFromP2K and then passed to the configuration step without
            // testing the catalogs.
            if (DBSetting.MNDemographicCatalog == "")
            {
                DatabaseSetting.ReadDBInfoFromP2K();
                bState = DatabaseSetting.ConfigDatabase(true, true);
            }
            else
            {
                //检测链接
                bState = DatabaseSetting.CheckConnection(DBSetting.MNDataSource, DBSetting.MNAuthenticateMode, DBSetting.MNDemographicCatalog, DBSetting.MNSqlUsername, DBSetting.MNSqlPassword);
                if (!bState)
                {
                    bState = DatabaseSetting.ConfigDatabase(true, true);
                }
                else
                {
                    bState = DatabaseSetting.CheckConnection(DBSetting.MNDataSource, DBSetting.MNAuthenticateMode, DBSetting.MNMedicalCatalog, DBSetting.MNSqlUsername, DBSetting.MNSqlPassword);
                    if (!bState)
                    {
                        bState = DatabaseSetting.ConfigDatabase(true, true);
                    }
                    else
                    {
                        bState = DatabaseSetting.CheckConnection(DBSetting.MNDataSource, DBSetting.MNAuthenticateMode, DBSetting.MNMedicalContentCatalog, DBSetting.MNSqlUsername, DBSetting.MNSqlPassword);
                        if (!bState)
                        {
                            bState = DatabaseSetting.ConfigDatabase(true, true);
                        }
                    }
                }
            }
            // Connection strings are set for the data layers only on success; on failure they are
            // left as they were and false is returned.
            if (bState)
            {
                // 加数据库链接
                EFCoreConnectionHelper.Instance.ProviderConnectionString = DBSetting.ConnectionString(DatabaseSetting.eInitalCatalog.MediOneCore);
                SqlConnectionObject.ConnectionString = EFCoreConnectionHelper.Instance.ProviderConnectionString;
                // The security helper gets the core catalog string; ContextManager reads its
                // SecurityConnectionString only after that assignment, so keep the two lines in
                // this order.
                EFSecurityConnectionHelper.Instance.ProviderConnectionString = DBSetting.ConnectionString(DatabaseSetting.eInitalCatalog.MediOneCore);
                ContextManager.ConnectionString = EFSecurityConnectionHelper.Instance.SecurityConnectionString;

                // Clinical and content data use their own catalogs, which the GetMeasure query
                // depends on.
                EFClincalConnectionHelper.Instance.ProviderConnectionString = DBSetting.ConnectionString(DatabaseSetting.eInitalCatalog.MediOneClinical);
                EFContentConnectionHelper.Instance.ProviderConnectionString = DBSetting.ConnectionString(DatabaseSetting.eInitalCatalog.MediOneContent);
            }

            return bState;
        }
    }
}
