using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Web;
using System.Text;
using System.Xml;
using Middleware;
using Xunit;

// Every test uses port 10500, where the middleware listens.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VZTESTREST.Tests
{
    public class VZLoopTests
    {
        // Markup characters and accented letters must reach the middleware as they were given.
        [Theory]
        [InlineData("CG01001")]
        [InlineData("Hélène & <Fils>")]
        public void SSV_Command_PostsTheCommandAndReturnsTheMiddlewareReply(string command)
        {
            StringWriter log = new StringWriter();
            string reply = WithMiddleware(log, () => new VZLoop().SSV_Command(1, command));
            Assert.Contains("SSV_Command cmdShow=1 szCommand=" + command, log.ToString());
            Assert.Equal(command, ReturnOf(reply, "SSV_CommandResponse"));
        }

        [Theory]
        [InlineData("FLUX01")]
        [InlineData("Hélène & <Fils>")]
        public void SSV_Read_PostsTheFluxAndReturnsTheMiddlewareReply(string flux)
        {
            StringWriter log = new StringWriter();
            string reply = WithMiddleware(log, () => new VZLoop().SSV_Read(flux));
            Assert.Contains("SSV_Read szFlux=" + flux, log.ToString());
            Assert.Equal(flux, ReturnOf(reply, "SSV_ReadResponse"));
        }

        [Fact]
        public void SSV_Command_AnswersEveryCallOfSuccessiveClicks()
        {
            // Each click sends two commands; a reply left open would hold one of the two
            // connections allowed to the middleware, and the third call would wait for it.
            VZLoop vz = new VZLoop();
            string third = WithMiddleware(new StringWriter(), () =>
            {
                vz.SSV_Command(1, "CG01001");
                vz.SSV_Command(1, "P1");
                return vz.SSV_Command(1, "CG01001");
            });
            Assert.Equal("CG01001", ReturnOf(third, "SSV_CommandResponse"));
        }

        [Fact]
        public void SSV_Command_ReturnsEmptyWhenNoMiddlewareListens()
        {
            // This test runs without WithMiddleware, so nothing listens on 10500, and the failed
            // connection must come back as an empty string rather than an exception.
            Assert.Equal("", new VZLoop().SSV_Command(1, "P9999"));
        }

        [Fact]
        public void RestSSV_Command_AnswersTheMiddlewareReplyAsJson()
        {
            StringWriter log = new StringWriter();
            string json = WithMiddleware(log, () =>
            {
                // Port 8734 keeps this host clear of the example host on 8733.
                WebServiceHost host = new WebServiceHost(typeof(VZLoop), new Uri("http://localhost:8734/"));
                host.Open();
                try
                {
                    return new WebClient().DownloadString("http://localhost:8734/SSV_Command?cmdShow=1&szCommand=P1234");
                }
                finally
                {
                    host.Close();
                }
            });
            // The REST answer is the envelope serialized as a JSON string, and decoding it yields
            // the envelope text for ReturnOf.
            string reply = (string)new DataContractJsonSerializer(typeof(string)).ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(json)));
            Assert.Contains("SSV_Command cmdShow=1 szCommand=P1234", log.ToString());
            Assert.Equal("P1234", ReturnOf(reply, "SSV_CommandResponse"));
        }

        private static string WithMiddleware(TextWriter log, Func<string> call)
        {
            MiddlewareServer middleware = new MiddlewareServer(log);
            middleware.Start();
            try
            {
                return call();
            }
            finally
            {
                // Closing the listener makes the serving thread's GetContext throw and the thread
                // end, which frees port 10500 for the next test even when the call threw.
                middleware.Stop();
            }
        }

        // The return value inside the named response element of a SOAP reply.
        private static string ReturnOf(string envelope, string response)
        {
            XmlDocument reply = new XmlDocument();
            reply.LoadXml(envelope);
            return reply.GetElementsByTagName(response, "*")[0].InnerText;
        }
    }
}
