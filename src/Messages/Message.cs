/*
 * Wraps the SDK request payloads in per-message classes that send them and record the reply in a
 * shared Message base. Each subclass creates its request payload in its constructor and fills it
 * in SendMessage. It then calls Helper.SendMessage with a message number, the payload, the
 * organisation HPIO, the prescriber HPII, the user name and the location ID. On a non-null
 * response it copies the header result code and messages into the base and casts the payload to
 * the expected response type. A null response, or in Message101 a missing prescription or empty
 * user name, returns null and leaves ResultCode unchanged.
 */
using System.Collections.Generic;
using MediSecureSDK;

namespace MediSecureProxy.Messages
{
    public class MessageInfo
    {
        public int Number { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Result state filled by each subclass's SendMessage: ResultCode holds the header result code
    /// as text and MessageInfos the numbered descriptions. Substitution is read only by Message101
    /// when it builds its prescription.
    /// </summary>
    public class Message
    {
        public string ResultCode { get; set; }
        public IList<MessageInfo> MessageInfos { get; set; }
        public bool Substitution { get; set; }
        public Message()
        {
            MessageInfos = new List<MessageInfo>();
        }

        /// <summary>
        /// Appends one MessageInfo per response message, copying Number and Description. The list
        /// is not cleared here, so two sends on one instance leave the messages of both responses
        /// in MessageInfos.
        /// </summary>
        public void SetMessage(ListResponseMessage listResponseMessage)
        {
            foreach (ResponseResultMessage item in listResponseMessage.ResponseMessages)
            {
                MessageInfo MessageInfo = new MessageInfo();
                MessageInfo.Number = item.Number;
                MessageInfo.Message = item.Description;
                this.MessageInfos.Add(MessageInfo);
            }
        }
    }

    public class MessageTest : Message
    {
        private Message101RequestPayload _payload;

        public MessageTest()
        {
            _payload = new Message101RequestPayload();
        }

        /// <summary>
        /// Sends with no prescription, using identifiers supplied by the caller rather than ones
        /// looked up through Helper, and passes 1000 where Message101 passes 101.
        /// </summary>
        public Message101ResponsePayload SendMessage(string HPIO, string HPII, string userID, string HICLocationID)
        {
            _payload.Prescription = null;
            ResponseMessage responseMessage = Helper.SendMessage(1000, _payload, HPIO, HPII, userID, HICLocationID);
            if (responseMessage == null)
                return null;

            this.ResultCode = responseMessage.Header.Result.Code.ToString();
            SetMessage(responseMessage.Header.Result.ResultMessages);

            // The as cast yields null when the payload is of another type, so a null return can
            // also follow a response whose ResultCode and messages were already recorded.
            return responseMessage.Payload as Message101ResponsePayload;
        }
    }

    public class Message101 : Message
    {
        Message101RequestPayload _payload;

        public Message101()
        {
            _payload = new Message101RequestPayload();
        }

        public Message101ResponsePayload SendMessage(IList<ClinNet.DAL.Prescription> prescriptions)
        {
            Helper helper = new Helper();
            // Helper builds one SDK prescription from the stored prescriptions and the
            // Substitution flag; a null result stops the method before anything is sent.
            MediSecureSDK.Prescription prescription = helper.GetPrescription(prescriptions, Substitution);
            string userName = Talmevik.Core.Dal.GlobalInfo.UserInfo.Name;

            if (prescription == null || userName == string.Empty)
                return null;
            _payload.Prescription = prescription;

            // HPIO, HPII and location ID all come from the prescription just built, so they name
            // the same prescriber and organisation as the payload.
            ResponseMessage responseMessage = Helper.SendMessage(101, _payload, _payload.Prescription.PrescriberOrganisation.HPIO,
                                                                             _payload.Prescription.Prescriber.HPII, userName,
                                                                             prescription.PrescriberOrganisation.HICLocationID);
            if (responseMessage == null)
                return null;

            this.ResultCode = responseMessage.Header.Result.Code.ToString();
            SetMessage(responseMessage.Header.Result.ResultMessages);

            return responseMessage.Payload as Message101ResponsePayload;
        }
    }

    public class Message102 : Message
    {
        Message102RequestPayload _payload;

        public string SCRIPT_NO { get; set; }
        public Talmevik.Core.Dal.Patient PatientInfo { get; set; }

        public Message102()
        {
            _payload = new Message102RequestPayload();
        }

        public Message102ResponsePayload SendMessage()
        {
            Helper helper = new Helper();
            string userName = Talmevik.Core.Dal.GlobalInfo.UserInfo.Name;


            // The payload is created once and its CancelPrescription fields are overwritten on
            // each call. SCRIPT_NO and PatientInfo must be set before calling, since they supply
            // the barcode and the subject of care.
            _payload.CancelPrescription.Barcode = Helper.GetBarCode(SCRIPT_NO);
            _payload.CancelPrescription.Prescriber = helper.GetPrescriber();
            _payload.CancelPrescription.PrescriberOrganisation = helper.GetPrescriberOrganisation();
            _payload.CancelPrescription.SubjectOfCare = helper.GetSubjectOfCare(this.PatientInfo);
            
            ResponseMessage responseMessage = Helper.SendMessage(102, _payload, _payload.CancelPrescription.PrescriberOrganisation.HPIO,
                                                                             _payload.CancelPrescription.Prescriber.HPII, userName, _payload.CancelPrescription.PrescriberOrganisation.HICLocationID);
            if (responseMessage == null)
                return null;

            this.ResultCode = responseMessage.Header.Result.Code.ToString();
            SetMessage(responseMessage.Header.Result.ResultMessages);

            return responseMessage.Payload as Message102ResponsePayload;
        }
    }

    public class Message103 : Message
    {
        Message103RequestPayload _payload;

        public string SCRIPT_NO { get; set; }

        public Message103()
        {
            _payload = new Message103RequestPayload();
        }

        public Message103ResponsePayload SendMessage()
        {
            Helper helper = new Helper();

            // Prescriber and organisation are fetched only to supply the send's identifiers; the
            // request payload itself carries just the barcode built from SCRIPT_NO.
            PrescriberOrganisation PrescriberOrganisation = helper.GetPrescriberOrganisation();
            Prescriber prescriber = helper.GetPrescriber();
            string userName = Talmevik.Core.Dal.GlobalInfo.UserInfo.Name;

            this._payload.GetPrescription.Barcode = Helper.GetBarCode(SCRIPT_NO);
            ResponseMessage responseMessage = Helper.SendMessage(103, _payload, PrescriberOrganisation.HPIO,
                                                                             prescriber.HPII, userName, PrescriberOrganisation.HICLocationID);
            if (responseMessage == null)
                return null;

            this.ResultCode = responseMessage.Header.Result.Code.ToString();
            SetMessage(responseMessage.Header.Result.ResultMessages);

            return responseMessage.Payload as Message103ResponsePayload;
        }
    }
}
