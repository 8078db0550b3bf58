// One test a job, run as a phone app runs them: through GardelorInterstitialAd, against the
// stand-in ad server on 127.0.0.1, with the app's frame and page made as the example host makes them.
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using MISANIX.Stubs;
using Xunit;

namespace MISANIX.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a fresh ad and event queue. The
    /// server, page and Application are static and shared, and tests reset what they change:
    /// HttpUrl in the constructor and popups in Dispose.
    /// </summary>
    public class GardelorInterstitialAdTests : IDisposable
    {
        /// <summary>
        /// A port is picked once, and the shared AdServer listens on it for the whole run.
        /// </summary>
        static readonly int port = FreePort();
        static readonly AdServer server = new AdServer(port);
        static readonly PhoneApplicationPage page = new PhoneApplicationPage();
        /// <summary>
        /// Handlers add to this queue from whichever thread raises them, and NextEvent takes the
        /// entries in order.
        /// </summary>
        readonly BlockingCollection<string> events = new BlockingCollection<string>();
        readonly GardelorInterstitialAd ad;

        static GardelorInterstitialAdTests()
        {
            // Runs once for the class, so Application.Current holds this page in its frame, as in
            // the example host.
            new Application { RootVisual = new PhoneApplicationFrame { Content = page } };
        }

        public GardelorInterstitialAdTests()
        {
            // Reset for each test, because some tests point it at other addresses.
            Globals.HttpUrl = "http://127.0.0.1:" + port + "/oapi/reqAd.jsp";
            ad = new GardelorInterstitialAd { Pub = 1, Adspace = 2 };
            ad.NewAdAvailable += (sender, e) => events.Add("new");
            ad.AdError += (sender, code, description) => events.Add("error " + code + ": " + description);
            ad.AdClick += (sender, e) => events.Add("click");
            ad.AdClosed += (sender, e) => events.Add("closed");
        }

        public void Dispose()
        {
            // Popup's open list is static, so closing whatever a test left open keeps the
            // empty-popup asserts of later tests true.
            ad.Dispose();
            foreach (Popup popup in VisualTreeHelper.GetOpenPopups())
                popup.IsOpen = false;
        }

        static int FreePort()
        {
            // Port 0 lets the system choose a free port; the listener is stopped at once, so the
            // port is returned with nothing listening on it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int free = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return free;
        }

        string NextEvent()
        {
            string next;
            // Waits up to 10 seconds for an event; the assert fails the test if none arrives.
            Assert.True(events.TryTake(out next, 10000), "no event");
            return next;
        }

        static Uri[] AdRequests()
        {
            lock (server.Requests)
                return server.Requests.Where(url => url.AbsolutePath == "/oapi/reqAd.jsp").ToArray();
        }

        static NameValueCollection LastQuery()
        {
            return HttpUtility.ParseQueryString(AdRequests().Last().Query);
        }

        AdViewer LoadAndShow()
        {
            ad.LoadInterstitial();
            Assert.Equal("new", NextEvent());
            ad.ShowInterstitial();
            // Single throws unless exactly one popup is open.
            return (AdViewer)VisualTreeHelper.GetOpenPopups().Single().Child;
        }

        [Fact]
        public void LoadSendsSettingsAndTargetingSetBeforeAndAfterLoading()
        {
            // These are set before the first load; the second half changes some of them after a
            // load, to show that the next request picks up the changes.
            ad.AdSpaceWidth = 480;
            ad.AdSpaceHeight = 800;
            ad.Age = 30;
            ad.Gender = "m";
            ad.Kws = "cars & bikes";
            ad.Qs = "q";
            ad.City = "Paris";
            ad.Country = "France";
            ad.Countrycode = "FR";
            ad.State = "IDF";
            ad.Zip = "75001";
            ad.Gps = "48.85,2.35";
            ad.ModifyRM = true;
            ad.Coppa = true;
            ad.LoadInterstitial();
            Assert.Equal("new", NextEvent());
            NameValueCollection query = LastQuery();
            Assert.Equal("1", query["coppa"]);
            // client and format are sent although the test never sets them. ParseQueryString
            // decodes kws back to "cars & bikes".
            Assert.Equal(new[] { "1", "2", "480", "800", "img", "sdkwp8-320", "30", "m", "cars & bikes", "q", "Paris", "France", "FR", "IDF", "75001", "48.85,2.35" },
                new[] { "pub", "adspace", "width", "height", "format", "client", "age", "gender", "kws", "qs", "city", "country", "countrycode", "state", "zip", "gps" }.Select(name => query[name]));
            Assert.NotNull(query["phonehash"]);

            ad.Kws = "boats";
            // The expected "m" for a set "M" means the gender is sent in lower case.
            ad.Gender = "M";
            // The first query expected gps with LocationUseOK left as it was; setting it to false
            // here drops gps.
            ad.LocationUseOK = false;
            ad.ModifyRM = false;
            ad.Coppa = false;
            ad.LoadInterstitial();
            Assert.Equal("new", NextEvent());
            query = LastQuery();
            Assert.Equal("boats", query["kws"]);
            Assert.Equal("m", query["gender"]);
            Assert.Null(query["gps"]);
            Assert.Null(query["phonehash"]);
            Assert.Null(query["coppa"]);
        }

        [Fact]
        public void LoadWhileARequestIsPendingSendsNoSecondRequestAndRaisesOnce()
        {
            int before = AdRequests().Length;
            // The second load comes while the first is pending; the test requires only one more ad
            // request and no second event within a second.
            ad.LoadInterstitial();
            ad.LoadInterstitial();
            Assert.Equal("new", NextEvent());
            Assert.False(events.TryTake(out _, 1000));
            Assert.Equal(before + 1, AdRequests().Length);
        }

        [Fact]
        public void ServerErrorRaisesAdErrorAndPreloadsNothing()
        {
            // AddParameter leaves out the 0, so the AdServer gets no pub and answers its 400
            // error, which must reach AdError.
            ad.Pub = 0;
            ad.LoadInterstitial();
            Assert.Equal("error 400: pub and adspace must be set", NextEvent());
            Assert.Empty(VisualTreeHelper.GetOpenPopups());
        }

        [Theory]
        [InlineData("http://127.0.0.1:{0}/oapi/reqAd.jsp")]
        [InlineData("no-address")]
        public void NoConnectionRaisesAdErrorEveryLoad(string address)
        {
            // The first address is a port where nothing listens; the second has no scheme and no
            // host. Both must give an AdError on every load, not only the first.
            Globals.HttpUrl = string.Format(address, FreePort());
            for (int load = 0; load < 2; load++)
            {
                ad.LoadInterstitial();
                Assert.Contains("Exception during communications: ", NextEvent());
            }
            Assert.Empty(VisualTreeHelper.GetOpenPopups());
        }

        [Fact]
        public void OrientationGoesWithTheNextRequest()
        {
            ad.setPortrait();
            ad.LoadInterstitial();
            Assert.Equal("new", NextEvent());
            Assert.Equal("1", LastQuery()["portrait"]);
            ad.setLandscape();
            ad.LoadInterstitial();
            Assert.Equal("new", NextEvent());
            Assert.Equal("0", LastQuery()["portrait"]);
        }

        [Fact]
        public void ShowMakesThePreloadedAdVisible()
        {
            ad.LoadInterstitial();
            Assert.Equal("new", NextEvent());
            // After loading, the ad already sits in an open popup, kept collapsed until
            // ShowInterstitial.
            AdViewer viewer = (AdViewer)VisualTreeHelper.GetOpenPopups().Single().Child;
            Assert.Equal(Visibility.Collapsed, viewer.Visibility);
            ad.ShowInterstitial();
            Assert.Equal(Visibility.Visible, viewer.Visibility);

            IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication();
            // The browser shows a page saved in isolated storage; the image it names is in the
            // same folder and must hold the server's exact bytes.
            string pagePath = viewer.webBrowserInterstitialAd.Source.OriginalString;
            string html = new StreamReader(storage.OpenFile(pagePath, FileMode.Open)).ReadToEnd();
            string imageName = html.Split("<img src=\"")[1].Split('"')[0];
            Assert.EndsWith(".png", imageName);
            Assert.Contains("BGCOLOR=Theme>", html);
            MemoryStream image = new MemoryStream();
            storage.OpenFile(Path.GetDirectoryName(pagePath) + "/" + imageName, FileMode.Open).CopyTo(image);
            Assert.Equal(AdServer.Image, image.ToArray());
        }

        [Fact]
        public void TapOpensTheClickAddressAndClosesTheAd()
        {
            ad.Kws = "cars";
            AdViewer viewer = LoadAndShow();
            // A tap must raise click, open the click address through WebBrowserTask and close the
            // popup. The AdServer copies the ad request's query into that address, so kws=cars
            // comes back in it.
            viewer.webBrowserInterstitialAd.SimulateTap();
            Assert.Equal("click", NextEvent());
            Uri opened = WebBrowserTask.Opened.Last();
            Assert.Equal("/click", opened.AbsolutePath);
            Assert.Equal("cars", HttpUtility.ParseQueryString(opened.Query)["kws"]);
            Assert.Empty(VisualTreeHelper.GetOpenPopups());
        }

        [Fact]
        public void TapOnAnAdWithNoClickAddressOpensNothing()
        {
            // A one-shot listener answers the single ad request with an ad that has no click or
            // beacon; its image still comes from the shared server.
            int adPort = FreePort();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + adPort + "/");
            listener.Start();
            ThreadPool.QueueUserWorkItem(state =>
            {
                HttpListenerContext context = listener.GetContext();
                byte[] reply = Encoding.UTF8.GetBytes("<ad status=\"ok\"><image>http://127.0.0.1:" + port + "/ad.png</image></ad>");
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            });
            Globals.HttpUrl = "http://127.0.0.1:" + adPort + "/";
            int opened = WebBrowserTask.Opened.Count;
            AdViewer viewer = LoadAndShow();
            listener.Close();
            viewer.webBrowserInterstitialAd.SimulateTap();
            Assert.Equal("click", NextEvent());
            // The tap still raises click, but with Uri "" nothing is opened and the popup stays
            // open.
            Assert.Equal(opened, WebBrowserTask.Opened.Count);
            Assert.Single(VisualTreeHelper.GetOpenPopups());
        }

        [Fact]
        public void CloseButtonAndBackKeyCloseTheAd()
        {
            LoadAndShow().buttonCloseAd.SimulateTap();
            Assert.Equal("closed", NextEvent());
            Assert.Empty(VisualTreeHelper.GetOpenPopups());

            LoadAndShow();
            // While the ad is shown it cancels the back key; once it is closed the key passes to
            // the page, and no further event is raised.
            Assert.True(page.PressBackKey());
            Assert.Equal("closed", NextEvent());
            Assert.Empty(VisualTreeHelper.GetOpenPopups());
            Assert.False(page.PressBackKey());
            Assert.Empty(events);
        }

        [Fact]
        public void DisposedAdRaisesNoLateEvent()
        {
            // Beacon requests mark the last step of a request, after which NewAdAvailable would be
            // raised; the 300 ms that follow give a late event time to arrive.
            Func<int> beacons = () => { lock (server.Requests) return server.Requests.Count(url => url.AbsolutePath == "/beacon"); };
            int before = beacons();
            ad.LoadInterstitial();
            // Disposed right after the load, while the request is still in flight.
            ad.Dispose();
            SpinWait.SpinUntil(() => beacons() > before, 10000);
            Thread.Sleep(300);
            Assert.Empty(events);
            Assert.Empty(VisualTreeHelper.GetOpenPopups());
        }

        [Fact]
        public void PerInstallIdsAreKeptAndSent()
        {
            ad.ModifyRM = true;
            ad.LoadInterstitial();
            Assert.Equal("new", NextEvent());
            NameValueCollection first = LastQuery();
            // ownid is kept in the app settings under "ownID" and must be a GUID.
            Assert.Equal(IsolatedStorageSettings.ApplicationSettings["ownID"], first["ownid"]);
            Assert.True(Guid.TryParse(first["ownid"], out _));

            // A second ad in the same run must reuse the stored ownid and phonehash.
            GardelorInterstitialAd later = new GardelorInterstitialAd { Pub = 1, Adspace = 2, ModifyRM = true };
            later.NewAdAvailable += (sender, e) => events.Add("new");
            later.LoadInterstitial();
            Assert.Equal("new", NextEvent());
            Assert.Equal(first["ownid"], LastQuery()["ownid"]);
            Assert.Equal(first["phonehash"], LastQuery()["phonehash"]);

            // A new install starts with no stored settings and gets its own ids.
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                store.DeleteFile("__ApplicationSettings");
            // Clearing the private static cache makes the next ApplicationSettings read start from
            // storage again, which now has no file, as on a fresh install.
            typeof(IsolatedStorageSettings).GetField("applicationSettings", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            GardelorInterstitialAd installed = new GardelorInterstitialAd { Pub = 1, Adspace = 2, ModifyRM = true };
            installed.NewAdAvailable += (sender, e) => events.Add("new");
            installed.LoadInterstitial();
            Assert.Equal("new", NextEvent());
            Assert.NotEqual(first["ownid"], LastQuery()["ownid"]);
            Assert.NotEqual(first["phonehash"], LastQuery()["phonehash"]);
        }

        [Fact]
        public void DebugWritesTheErrorEntryOnlyWhenOn()
        {
            StringWriter log = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            try
            {
                ad.Pub = 0;
                // With Debug off, a failed load must write no error entry to trace output.
                ad.LoadInterstitial();
                NextEvent();
                Assert.DoesNotContain("GARDELOR Error", log.ToString());
                ad.Debug = true;
                ad.LoadInterstitial();
                NextEvent();
                // Flushed before reading so that everything written so far is in the StringWriter.
                listener.Flush();
                Assert.Contains("GARDELOR Error", log.ToString());
                // The entry lists the ad's settings, such as Adspace:2, as well as the server's
                // description.
                Assert.Contains("Adspace:2", log.ToString());
                Assert.Contains("pub and adspace must be set", log.ToString());
            }
            finally
            {
                // Removed in finally because Trace.Listeners is shared by the whole process.
                Trace.Listeners.Remove(listener);
            }
        }
    }
}
