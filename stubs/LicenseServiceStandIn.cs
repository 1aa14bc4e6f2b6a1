// Stand-in for the licence management web service (DCRMPluginLicenseIService), for running here.
// An HttpListener on the loopback address that it is given answers every SOAP 1.1 call with a
// SOAP fault that refuses it, naming the operation from the request's SOAPAction.
// It never issues or accepts a licence key.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Crm.Sdk.Samples
{
    public class LicenseServiceStandIn : IDisposable
    {
        const string Fault = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><s:Fault>"
            + "<faultcode>s:Client</faultcode><faultstring>{0} refused: the licence service stand-in issues and accepts no licence key.</faultstring>"
            + "</s:Fault></s:Body></s:Envelope>";

        readonly HttpListener listener = new HttpListener();

        public LicenseServiceStandIn(string address)
        {
            listener.Prefixes.Add(address);
            listener.Start();
            Task.Run(Serve);
        }

        //an address on a free loopback port
        public static string FreeLoopbackAddress()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return "http://" + IPAddress.Loopback + ":" + port + "/";
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                context.Request.InputStream.CopyTo(Stream.Null);
                string action = (context.Request.Headers["SOAPAction"] ?? "").Trim('"');
                byte[] body = Encoding.UTF8.GetBytes(string.Format(Fault, SecurityElement.Escape(action.Substring(action.LastIndexOf('/') + 1))));
                context.Response.StatusCode = 500;
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
