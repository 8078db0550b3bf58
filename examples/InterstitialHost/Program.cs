// Example host: does a phone app's part. It makes the app's frame and page, loads an interstitial
// and shows it when it arrives. Lines on standard input stand for the user:
// tap, close, back, load, portrait, landscape, quit.
// Usage: InterstitialHost AD_REQUEST_ADDRESS PUB ADSPACE [Property=value ...]
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using MISANIX;

class Program
{
    static void Main(string[] args)
    {
        // The first three arguments are required; each later one must be a Name=value pair naming
        // a public property of the ad.
        if (args.Length < 3)
        {
            Console.WriteLine("Usage: InterstitialHost AD_REQUEST_ADDRESS PUB ADSPACE [Property=value ...]");
            return;
        }
        // The debug output, which Visual Studio shows for a phone app, goes to the console.
        Trace.Listeners.Add(new ConsoleTraceListener());
        // The Application constructor stores itself in Application.Current, and its root frame
        // holds the page that the back command presses; all this is set up before the ad is made.
        PhoneApplicationPage page = new PhoneApplicationPage();
        new Application { RootVisual = new PhoneApplicationFrame { Content = page } };

        // Set before loading, since GardelorAd builds each request address from Globals.HttpUrl, a
        // '?' and its query.
        Globals.HttpUrl = args[0];
        GardelorInterstitialAd ad = new GardelorInterstitialAd();
        ad.Pub = int.Parse(args[1]);
        ad.Adspace = int.Parse(args[2]);
        foreach (string setting in args.Skip(3))
        {
            // The split limit of 2 keeps any later '=' in the value, so Kws=a=b sets Kws to "a=b";
            // GetProperty matches the name with case, so Kws must be written as such.
            string[] pair = setting.Split('=', 2);
            PropertyInfo property = typeof(GardelorInterstitialAd).GetProperty(pair[0]);
            // Enum properties such as Format are parsed by member name, the rest go through
            // Convert.ChangeType, so Age=30 becomes the int 30 and Debug=true the bool true.
            property.SetValue(ad, property.PropertyType.IsEnum ? Enum.Parse(property.PropertyType, pair[1])
                : Convert.ChangeType(pair[1], property.PropertyType));
        }
        // The ad is shown as soon as it arrives, and the popups are printed at once to show that
        // it is open.
        ad.NewAdAvailable += (sender, e) =>
        {
            Console.WriteLine("NewAdAvailable");
            ad.ShowInterstitial();
            PrintPopups();
        };
        ad.AdError += (sender, code, description) => Console.WriteLine("AdError " + code + ": " + description);
        ad.AdClick += (sender, e) => Console.WriteLine("AdClick");
        ad.AdClosed += (sender, e) => Console.WriteLine("AdClosed");
        ad.LoadInterstitial();

        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            string command = line.Trim();
            // The viewer is the child of an open popup; tap and close need it, so with no popup
            // they fall through to the "no ad" message rather than dereferencing null.
            AdViewer viewer = VisualTreeHelper.GetOpenPopups().Select(popup => popup.Child).OfType<AdViewer>().FirstOrDefault();
            if ((command == "tap" || command == "close") && viewer == null)
                command = "no ad";
            switch (command)
            {
                case "no ad": Console.WriteLine("No ad is open."); break;
                case "tap": viewer.webBrowserInterstitialAd.SimulateTap(); break;
                case "close": viewer.buttonCloseAd.SimulateTap(); break;
                case "back":
                    // PressBackKey returns true when a BackKeyPress handler cancelled the press.
                    Console.WriteLine(page.PressBackKey() ? "Back key taken by the ad." : "Back key: the app leaves the page.");
                    break;
                case "load": ad.LoadInterstitial(); break;
                case "portrait": ad.setPortrait(); break;
                case "landscape": ad.setLandscape(); break;
                default: Console.WriteLine("Commands: tap, close, back, load, portrait, landscape, quit"); break;
            }
            PrintPopups();
        }
        // Reached at end of input or on "quit".
        ad.Dispose();
        Console.WriteLine("Disposed.");
    }

    static void PrintPopups()
    {
        foreach (Popup popup in VisualTreeHelper.GetOpenPopups())
        {
            // The cast takes every open popup to hold an AdViewer, as is the case in this host.
            AdViewer viewer = (AdViewer)popup.Child;
            Console.WriteLine("Popup open: ad " + viewer.Visibility + ", page " + viewer.webBrowserInterstitialAd.Source);
        }
    }
}
