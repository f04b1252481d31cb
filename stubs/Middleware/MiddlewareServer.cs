// A stand-in for the billing middleware that VZTESTREST.VZLoop calls over SOAP at localhost:10500.
// It drives no card reader: each call is printed on one line and answered with a SOAP 1.1 response
// envelope whose return value is the command or flux that it received.
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace Middleware
{
    public class MiddlewareServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly TextWriter log;

        public MiddlewareServer(TextWriter log)
        {
            this.log = log;
            // VZLoop posts to a path under this prefix.
            listener.Prefixes.Add("http://localhost:10500/");
        }

        public static void Main()
        {
            new MiddlewareServer(Console.Out).Start();
            Console.WriteLine("Middleware stand-in listening on http://localhost:10500/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                try
                {
                    Answer(context);
                }
                catch (XmlException)
                {
                    context.Response.StatusCode = 500; // the request is not well-formed XML
                }
                context.Response.Close();
            }
        }

        private void Answer(HttpListenerContext context)
        {
            XmlDocument request = new XmlDocument();
            request.Load(context.Request.InputStream);
            XmlElement body = (XmlElement)request.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0];
            XmlElement call = (XmlElement)body.FirstChild;
            string line = call.LocalName;
            foreach (XmlElement argument in call.ChildNodes)
            {
                line += " " + argument.LocalName + "=" + argument.InnerText;
            }
            log.WriteLine(line);
            // szCommand is the last argument of SSV_Command, szFlux the only one of SSV_Read.
            string received = call.LastChild.InnerText;
            string envelope = "<?xml version=\"1.0\"?>"
                + "<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">"
                + "<SOAP-ENV:Body>"
                + "<NS1:" + call.LocalName + "Response xmlns:NS1=\"" + call.NamespaceURI + "\">"
                + "<return xsi:type=\"xsd:string\">" + SecurityElement.Escape(received) + "</return>"
                + "</NS1:" + call.LocalName + "Response>"
                + "</SOAP-ENV:Body>"
                + "</SOAP-ENV:Envelope>";
            byte[] data = Encoding.UTF8.GetBytes(envelope);
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
