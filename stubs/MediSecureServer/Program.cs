// Stand-in for the MediSecure exchange: `mono MediSecureServer.exe PORT` listens on 127.0.0.1 and
// keeps prescriptions in memory by barcode. Every answer is worked out from the request and what
// the server holds; a refusal is an <ERROR> answer with <CODE>ERROR</CODE> and a description.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using MediSecureSDK;

namespace MediSecureServer
{
    public static class Program
    {
        static readonly Dictionary<string, Prescription> prescriptions = new Dictionary<string, Prescription>();
        static readonly HashSet<string> cancelled = new HashSet<string>();

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]));
            Console.WriteLine("MediSecure stand-in listening on 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Binds to 127.0.0.1:port and answers each connection on a background thread.</summary>
        public static void Start(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        string answer;
                        try
                        {
                            string request = new StreamReader(client.GetStream(), Encoding.UTF8).ReadToEnd();
                            answer = Answer((RequestMessage)new XmlSerializer(typeof(RequestMessage)).Deserialize(new StringReader(request)));
                        }
                        catch (Exception ex)
                        {
                            answer = Refuse("Unreadable request: " + ex.Message);
                        }
                        byte[] bytes = Encoding.UTF8.GetBytes(answer);
                        client.GetStream().Write(bytes, 0, bytes.Length);
                    }
                }
            }) { IsBackground = true }.Start();
        }

        static string Refuse(string description)
        {
            return new XElement("ERROR", new XElement("CODE", "ERROR"), new XElement("DESCRIPTION", description)).ToString(SaveOptions.DisableFormatting);
        }

        static string Answer(RequestMessage request)
        {
            if (string.IsNullOrEmpty(request.Header.SiteID) || string.IsNullOrEmpty(request.Header.HPIO))
            {
                return Refuse("The request has no SiteID or HPIO");
            }
            ResponseMessage response = new ResponseMessage();
            response.Header.MessageType = request.Header.MessageType;
            string barcode, description;
            lock (prescriptions)
            {
                switch (request.Header.MessageType)
                {
                    case 1000:
                        response.Payload = new Message101ResponsePayload();
                        description = "Connection test from site " + request.Header.SiteID;
                        break;
                    case 101:
                        Prescription prescription = ((Message101RequestPayload)request.Payload).Prescription;
                        barcode = prescription?.Barcode;
                        if (string.IsNullOrEmpty(barcode) || prescription.Items.Count == 0)
                        {
                            return Refuse("The prescription has no barcode or no items");
                        }
                        if (prescriptions.ContainsKey(barcode))
                        {
                            return Refuse("Prescription " + barcode + " already exists");
                        }
                        prescriptions.Add(barcode, prescription);
                        response.Payload = new Message101ResponsePayload();
                        description = "Prescription " + barcode + " stored with " + prescription.Items.Count + " items";
                        break;
                    case 102:
                        barcode = ((Message102RequestPayload)request.Payload).CancelPrescription.Barcode;
                        if (!prescriptions.ContainsKey(barcode) || !cancelled.Add(barcode))
                        {
                            return Refuse("Prescription " + barcode + " is unknown or already cancelled");
                        }
                        response.Payload = new Message102ResponsePayload();
                        description = "Prescription " + barcode + " cancelled";
                        break;
                    case 103:
                        barcode = ((Message103RequestPayload)request.Payload).GetPrescription.Barcode;
                        if (!prescriptions.ContainsKey(barcode) || cancelled.Contains(barcode))
                        {
                            return Refuse("Prescription " + barcode + " is unknown or cancelled");
                        }
                        response.Payload = new Message103ResponsePayload { Prescription = prescriptions[barcode] };
                        description = "Prescription " + barcode + " retrieved";
                        break;
                    default:
                        return Refuse("Unknown message type " + request.Header.MessageType);
                }
            }
            response.Header.Result.ResultMessages.ResponseMessages.Add(new ResponseResultMessage { Number = request.Header.MessageType, Description = description });
            StringWriter writer = new StringWriter();
            new XmlSerializer(typeof(ResponseMessage)).Serialize(writer, response);
            return writer.ToString();
        }
    }
}
