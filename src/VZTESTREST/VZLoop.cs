using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Data;

namespace VZTESTREST
{
    /// <summary>
    /// Service contract whose two operations each build a SOAP 1.1 request by hand and post it to
    /// the billing middleware listening on the local machine at port 10500.
    /// </summary>
    [ServiceContract]
    public class VZLoop
    {
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public string SSV_Command(int cmdShow, string szCommand)
        {
            // Any failure, whether connection refused, HTTP error status or read error, is
            // swallowed and the method returns an empty string, so callers cannot tell a failure
            // from an empty reply.
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://localhost:10500/Pyxvital.exe/soap/IPyxvital");

                // Set values for the request back
                UTF8Encoding encoding = new UTF8Encoding();
                //Final SOAP message elements
                string postData = "<?xml version=\"1.0\"?>";
                postData += "<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\">";
                postData += "<SOAP-ENV:Body SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">";
                postData += "<NS1:SSV_Command xmlns:NS1=\"urn:Pyxvital-IPyxvital\">";
                postData += "<cmdShow xsi:type=\"xsd:int\">" + cmdShow + "</cmdShow>";
                postData += "<szCommand xsi:type=\"xsd:string\">";
                // szCommand is escaped, so that '<' or '&' in it stays text inside the element.
                postData += SecurityElement.Escape(szCommand);
                postData += "</szCommand>";
                postData += "</NS1:SSV_Command>";
                postData += "</SOAP-ENV:Body>";
                postData += "</SOAP-ENV:Envelope>";
                //Concert the defined message in a sequence of Bytes
                byte[] data = encoding.GetBytes(postData);

                // Set the content type of the data being posted to XML
                request.Method = "POST";
                // The body is encoded as UTF-8, as the header declares.
                request.ContentType = "text/xml; charset=utf-8";

                // Set the content length of the string being posted
                request.ContentLength = data.Length;

                // Encode and send the data
                using (Stream newStream = request.GetRequestStream())
                {
                    // ContentLength was set from the encoded byte count, so exactly that many
                    // bytes must be written before GetResponse is called.
                    newStream.Write(data, 0, data.Length);
                }
                // Make the request
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                // Get the response stream
                string s = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();
                // The raw SOAP response envelope is returned as it stands, without extracting the
                // result element.
                return s;
            }
            catch (Exception)
            {
            }
            return "";
        }

        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public string SSV_Read(string szFlux)
        {
            // Same request flow as SSV_Command, differing only in the operation element and its
            // single szFlux parameter.
            try
            {
                // Create a new HttpWebRequest object.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://localhost:10500/Pyxvital.exe/soap/IPyxvital");

                // Set values for the request back
                UTF8Encoding encoding = new UTF8Encoding();
                //Final SOAP message elements
                string postData = "<?xml version=\"1.0\"?>";
                postData += "<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\">";
                postData += "<SOAP-ENV:Body SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">";
                postData += "<NS1:SSV_Read xmlns:NS1=\"urn:Pyxvital-IPyxvital\">";
                postData += "<szFlux xsi:type=\"xsd:string\">";
                // szFlux is escaped, like szCommand.
                postData += SecurityElement.Escape(szFlux);
                postData += "</szFlux>";
                postData += "</NS1:SSV_Read>";
                postData += "</SOAP-ENV:Body>";
                postData += "</SOAP-ENV:Envelope>";
                //Concert the defined message in a sequence of Bytes
                byte[] data = encoding.GetBytes(postData);

                // Set the content type of the data being posted to XML
                request.Method = "POST";
                request.ContentType = "text/xml; charset=utf-8";

                // Set the content length of the string being posted
                request.ContentLength = data.Length;

                // Encode and send the data
                using (Stream newStream = request.GetRequestStream())
                {
                    newStream.Write(data, 0, data.Length);
                }
                // Make the request
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                // Get the response stream
                string s = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();
                return s;
            }
            catch (Exception)
            {
            }
            return "";
        }
    }
}
