// Stand-in for the MediSecure exchange's client SDK, which can't be had: the messages and parts
// that the proxy fills in, and a RequestProcessor that sends a request as XML over TCP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace MediSecureSDK
{
    public interface IPayload { }

    public class RequestHeader
    {
        public Guid RequestID { get; set; }
        public int MessageType { get; set; }
        public string MessageVersion { get; set; }
        public string ProductCode { get; set; }
        public string ProductVersion { get; set; }
        public string SiteID { get; set; }
        public string HPIO { get; set; }
        public string UserHPII { get; set; }
        public string UserID { get; set; }
    }

    public class RequestMessage
    {
        public RequestHeader Header { get; set; } = new RequestHeader();

        [XmlIgnore]
        public IPayload Payload { get; set; }

        [XmlElement("Message101", typeof(Message101RequestPayload))]
        [XmlElement("Message102", typeof(Message102RequestPayload))]
        [XmlElement("Message103", typeof(Message103RequestPayload))]
        public object PayloadXml { get => Payload; set => Payload = (IPayload)value; }
    }

    public class ResponseResultMessage
    {
        public int Number { get; set; }
        public string Description { get; set; }
    }

    public class ListResponseMessage
    {
        public List<ResponseResultMessage> ResponseMessages { get; set; } = new List<ResponseResultMessage>();
    }

    public class ResultResponse
    {
        public enum ResultCodeEnum { Success, RejectedMessage }

        public ResultCodeEnum Code { get; set; }
        public ListResponseMessage ResultMessages { get; set; } = new ListResponseMessage();
    }

    public class ResponseHeader
    {
        public int MessageType { get; set; }
        public ResultResponse Result { get; set; } = new ResultResponse();
    }

    public class ResponseMessage
    {
        public ResponseHeader Header { get; set; } = new ResponseHeader();

        [XmlIgnore]
        public IPayload Payload { get; set; }

        [XmlElement("Message101", typeof(Message101ResponsePayload))]
        [XmlElement("Message102", typeof(Message102ResponsePayload))]
        [XmlElement("Message103", typeof(Message103ResponsePayload))]
        public object PayloadXml { get => Payload; set => Payload = (IPayload)value; }
    }

    public class Message101RequestPayload : IPayload
    {
        public Prescription Prescription { get; set; }
    }

    public class CancelPrescription
    {
        public string Barcode { get; set; }
        public Prescriber Prescriber { get; set; }
        public PrescriberOrganisation PrescriberOrganisation { get; set; }
        public SubjectOfCare SubjectOfCare { get; set; }
    }

    public class Message102RequestPayload : IPayload
    {
        public CancelPrescription CancelPrescription { get; set; } = new CancelPrescription();
    }

    public class GetPrescription
    {
        public string Barcode { get; set; }
    }

    public class Message103RequestPayload : IPayload
    {
        public GetPrescription GetPrescription { get; set; } = new GetPrescription();
    }

    public class Message101ResponsePayload : IPayload { }

    public class Message102ResponsePayload : IPayload { }

    public class Message103ResponsePayload : IPayload
    {
        public Prescription Prescription { get; set; }
    }

    public class CodedText
    {
        public string Code { get; set; }
        public string Text { get; set; }
    }

    public class PersonTitle
    {
        public List<string> Titles { get; set; } = new List<string>();
    }

    public class GivenNames
    {
        public List<string> Name { get; set; } = new List<string>();
    }

    public class PersonName
    {
        public string FamilyName { get; set; }
        public GivenNames GivenNames { get; set; } = new GivenNames();
        public PersonTitle PersonTitle { get; set; } = new PersonTitle();
        public string Qualifications { get; set; }
    }

    public class ContactDetails
    {
        public string WorkPhone { get; set; }
        public string WorkEmail { get; set; }
        public string WorkMobile { get; set; }
        public string HomePhone { get; set; }
        public string HomeMobile { get; set; }
        public string HomeEmail { get; set; }
    }

    public class AddressDetails
    {
        public string Line1 { get; set; }
        public string Suburb { get; set; }
        public string State { get; set; }
        public string PostCode { get; set; }
    }

    public class Prescriber
    {
        public string HPII { get; set; }
        public string PrescriberNumber { get; set; }
        public CodedText Occupation { get; set; } = new CodedText();
        public PersonName Name { get; set; } = new PersonName();
        public ContactDetails ContactDetails { get; set; } = new ContactDetails();
    }

    public class PrescriberOrganisation
    {
        public string HICLocationID { get; set; }
        public string HPIO { get; set; }
        public string Name { get; set; }
        public CodedText Role { get; set; } = new CodedText();
        public AddressDetails BusinessAddress { get; set; } = new AddressDetails();
        public AddressDetails PostalAddress { get; set; } = new AddressDetails();
    }

    public class Entitlements
    {
        public string MedicareNumber { get; set; }
        public string MedicareNumberExpiry { get; set; }
        public string PensionerConcession { get; set; }
        public string PensionerConcessionExpiry { get; set; }
        public string HealthcareConcession { get; set; }
        public string HealthcareConcessionExpiry { get; set; }
        public string CommonwealthSeniors { get; set; }
        public string CommonwealthSeniorsExpiry { get; set; }
        public string DVAGold { get; set; }
        public string DVAOrange { get; set; }
        public string DVAWhite { get; set; }
        public string SafetyNetEntitlement { get; set; }
        public string SafetyNetConcession { get; set; }
    }

    public class SubjectOfCare
    {
        public string IHI { get; set; }
        public string LocalSystemID { get; set; }
        public Entitlements Entitlements { get; set; } = new Entitlements();
        public PersonName Name { get; set; } = new PersonName();
        public CodedText Gender { get; set; } = new CodedText();
        public DateTime DateOfBirth { get; set; }
        public ContactDetails ContactDetails { get; set; } = new ContactDetails();
        public AddressDetails ResidentialAddress { get; set; } = new AddressDetails();
        public double Height { get; set; }
        public double Weight { get; set; }
    }

    public class PrescriptionItem
    {
        public string Drug { get; set; }
        public long Quantity { get; set; }
        public string QuantityUnit { get; set; }
        public int Repeats { get; set; }
        public string Directions { get; set; }
    }

    public class Prescription
    {
        public string Barcode { get; set; }
        public bool Substitution { get; set; }
        public Prescriber Prescriber { get; set; }
        public PrescriberOrganisation PrescriberOrganisation { get; set; }
        public SubjectOfCare SubjectOfCare { get; set; }
        public List<PrescriptionItem> Items { get; set; } = new List<PrescriptionItem>();
    }

    public class RequestProcessor
    {
        public RequestMessage MessageRequest { get; set; }
        public string ResponseXML { get; set; }

        /// <summary>
        /// Writes the request as XML to server:port, reads the whole answer and returns it. An
        /// answer holding an error code throws with the answer's description.
        /// </summary>
        public ResponseMessage Send(string server, int port)
        {
            using (TcpClient client = new TcpClient(server, port))
            {
                StringWriter request = new StringWriter();
                new XmlSerializer(typeof(RequestMessage)).Serialize(request, MessageRequest);
                byte[] bytes = Encoding.UTF8.GetBytes(request.ToString());
                client.GetStream().Write(bytes, 0, bytes.Length);
                client.Client.Shutdown(SocketShutdown.Send);
                ResponseXML = new StreamReader(client.GetStream(), Encoding.UTF8).ReadToEnd();
            }
            if (ResponseXML.Contains("<CODE>ERROR</CODE>"))
            {
                throw new InvalidOperationException(XElement.Parse(ResponseXML).Element("DESCRIPTION").Value);
            }
            return (ResponseMessage)new XmlSerializer(typeof(ResponseMessage)).Deserialize(new StringReader(ResponseXML));
        }
    }
}
