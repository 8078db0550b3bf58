// Stand-in for the GARDELOR ad server, on 127.0.0.1 at the port it is given. /oapi/reqAd.jsp
// answers an error when pub or adspace is missing or 0, else an ad whose image, click and beacon
// addresses point back here; the click address carries the request's own query. It serves that
// image and answers the beacon, and prints each request.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace MISANIX.Stubs
{
    public class AdServer : IDisposable
    {
        /// <summary>A 2x2 red PNG, the ad's image.</summary>
        public static readonly byte[] Image = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAEElEQVR4nGM4IScHRAwQCgAfJgQRoo8irwAAAABJRU5ErkJggg==");

        public readonly List<Uri> Requests = new List<Uri>();
        readonly HttpListener listener = new HttpListener();
        readonly string address;

        public static void Main(string[] args)
        {
            using (new AdServer(int.Parse(args[0])))
            {
                Console.WriteLine("Ad server stand-in at http://127.0.0.1:" + args[0] + "/oapi/reqAd.jsp");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public AdServer(int port)
        {
            address = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(address);
            listener.Start();
            Task.Run(Serve);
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
                Answer(context);
            }
        }

        void Answer(HttpListenerContext context)
        {
            Uri url = context.Request.Url;
            Console.WriteLine("Ad server: " + context.Request.HttpMethod + " " + url);
            lock (Requests)
                Requests.Add(url);
            byte[] body = new byte[0];
            string contentType = "text/plain";
            switch (url.AbsolutePath)
            {
                case "/oapi/reqAd.jsp":
                    body = Encoding.UTF8.GetBytes(AdReply(context.Request).ToString());
                    contentType = "text/xml";
                    break;
                case "/ad.png":
                    body = Image;
                    contentType = "image/png";
                    break;
                case "/beacon":
                    body = Encoding.UTF8.GetBytes("ok");
                    break;
                default:
                    context.Response.StatusCode = 404;
                    break;
            }
            context.Response.ContentType = contentType;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        XElement AdReply(HttpListenerRequest request)
        {
            string pub = request.QueryString["pub"];
            string adspace = request.QueryString["adspace"];
            if (pub == null || pub == "0" || adspace == null || adspace == "0")
                return new XElement("ad", new XAttribute("status", "error"),
                    new XElement("code", "400"),
                    new XElement("description", "pub and adspace must be set"));
            return new XElement("ad", new XAttribute("status", "ok"),
                new XElement("image", address + "ad.png"),
                new XElement("click", address + "click" + request.Url.Query),
                new XElement("beacon", address + "beacon"));
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
