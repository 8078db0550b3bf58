/*
 * The interstitial's view: a WebBrowser that shows the ad's page, with the close button over it.
 * Built here in code; GardelorInterstitialAd joins their taps.
 */
using System.Windows.Controls;
using Microsoft.Phone.Controls;

namespace MISANIX
{
    public partial class AdViewer : UserControl
    {
        public WebBrowser webBrowserInterstitialAd = new WebBrowser();
        public Image buttonCloseAd = new Image();

        public AdViewer()
        {
            Grid layoutRoot = new Grid();
            layoutRoot.Children.Add(webBrowserInterstitialAd);
            layoutRoot.Children.Add(buttonCloseAd);
            Content = layoutRoot;
        }
    }
}
