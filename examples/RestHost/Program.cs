// Hosts VZTESTREST.VZLoop as the REST service that its attributes describe.
using System;
using System.ServiceModel.Web;
using System.Threading;
using VZTESTREST;

namespace RestHost
{
    class Program
    {
        static void Main()
        {
            WebServiceHost host = new WebServiceHost(typeof(VZLoop), new Uri("http://localhost:8733/"));
            host.Open();
            Console.WriteLine("VZLoop listening on http://localhost:8733/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
