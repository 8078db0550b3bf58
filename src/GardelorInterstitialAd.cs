/*
 * Wraps one GardelorAd to fetch a full-screen ad and show it in a popup. Targeting values are kept in
 * fields and also passed to the GardelorAd as they are set. LoadInterstitial copies all of them,
 * subscribes to the GardelorAd's new-ad event and starts a request, with isRequestInProgress allowing
 * only one request at a time. When the GardelorAd reports back, the handler unsubscribes and raises
 * AdError, or calls PreloadInterstitial and then raises NewAdAvailable. Tapping the ad raises
 * AdClick and opens its link; the close button and the back key close the popup and raise
 * AdClosed.
 */
using System;
using System.Device.Location;
using System.IO.IsolatedStorage;
using System.Net.Http;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Controls;
using System.IO;

namespace MISANIX
{
  public partial class GardelorInterstitialAd
  {
    /// <summary>
    /// Pieces of an HTML page that shows one image at full width, joined in order. showHtml3 ends
    /// at BGCOLOR= and showHtml4 opens img src, so a color goes between those two and an image
    /// address goes between showHtml4 and showHtml5.
    /// </summary>
    private const string showHtml1 = "<html><head><meta name=\"viewport\" content=\" width=100%";
    private const string showHtml2 = ", height=100%";
    private const string showHtml3 = "\" user-scalable=\"no\"/><title>Ralvato Ad Image</title></head><body style=\"margin:0;\" BGCOLOR=";
    private const string showHtml4 = "><img src=\"";
    private const string showHtml5 = "\" style=\"vertical-align:middle\" width=100% /></body></html>";

    private string _background = "Theme";
    private bool _debug;
    private bool _locationUseOK = true;
    private GardelorAd.FormatRequested _format = GardelorAd.FormatRequested.img;
    public delegate void OnAdAvailable(object sender, EventArgs e);
    /// <summary>
    /// Each event below is null until it has a subscriber, so every place that
    /// raises one checks for null first.
    /// </summary>
    public event OnAdAvailable NewAdAvailable;
    public delegate void OnAdError(object sender, string ErrorCode, string ErrorDescription);
    public event OnAdError AdError;
    public delegate void OnAdClick(object sender, EventArgs e);
    public event OnAdClick AdClick;
    public delegate void OnAdClosed(object sender, EventArgs e);
    public event OnAdClosed AdClosed;
    Popup popup;
    AdViewer adViewer;
    GardelorAd gardelorAd;
    int _adSpaceHeight;
    int _adSpaceWidth;
    int _adInterval;
    int _adspace;
    int _pub;

    int _age;
    string _gender;
    string _kws;
    string _qs;
    string _city;
    string _country;
    string _countrycode;
    string _state;
    string _zip;
    string _gps;
    bool _showErrors;
    bool _modifyRM;
    bool _coppa;
    /// <summary>
    /// Set to true when LoadInterstitial starts a request and back to false in
    /// gardelorAd_NewAdAvailable.
    /// </summary>
    bool _isRequestInProgress;

    public int adCounter = 0;

    /// <summary>
    /// Adspace id. This is your adspace id. You can obtain an adspace id from Ralvato when you sign up as a GARDELOR publisher.
    /// There are separate adspaces for web ad impressions and in app ad impressions. 
    /// Make sure you have obtain an adspace id for in app ad impressions, otherwise you may see empty ads. 
    /// Your account manager can assist you with this.
    /// </summary>
    public int Adspace
    {
      get { return _adspace; }
      // The constructor always creates gardelorAd, so setters like this one pass the value on at once.
      // LoadInterstitial copies the fields again anyway, so values set before loading are not
      // lost.
      set { _adspace = value;
        if (gardelorAd != null)
          gardelorAd.Adspace=_adspace;
      }
    }

    /// <summary>
    /// Publisher id. This is your publisher id. You can obtain a publisher id from Ralvato when you sign up as a GARDELOR publisher.
    /// </summary>
    public int Pub
    {
      get { return _pub; }
      set { _pub = value;
        if (gardelorAd != null)
          gardelorAd.Pub=_pub;
      }
    }

    /// <summary>
    /// Height of the add space in pixels.
    /// </summary>
    public int AdSpaceHeight
    {
      get { return _adSpaceHeight; }
      set { _adSpaceHeight = value;
        if (gardelorAd != null)
          gardelorAd.AdSpaceHeight=_adSpaceHeight;
      }
    }

    /// <summary>
    /// Width of the ad space in pixels.
    /// </summary>
    public int AdSpaceWidth
    {
      get { return _adSpaceWidth; }
      set { _adSpaceWidth = value;
        if (gardelorAd != null)
          gardelorAd.AdSpaceWidth=_adSpaceWidth;
      }
    }

    /// <summary>
    /// Determines whether the device location information can be used.
    /// </summary>
    public bool LocationUseOK
    {
      // This setting and Debug, Format and ModifyRM are only stored here. They reach gardelorAd when
      // LoadInterstitial copies them.
      get { return _locationUseOK; }
      set { _locationUseOK = value; }
    }

    /// <summary>
    /// Determines whether debugging information is displayed.
    /// </summary>
    public bool Debug
    {
      get { return _debug; }
      set { _debug = value; }
    }

    /// <summary>
    /// Determines the ad format requested.  Default is img.
    /// </summary>
    public GardelorAd.FormatRequested Format
    {
      get { return _format; }
      set { _format = value; }
    }

    /// <summary>
    /// Determines whether to modify device information, such as phone number.  Default is false.
    /// </summary>
    public bool ModifyRM
    {
      get { return _modifyRM; }
      set { _modifyRM = value; }
    }

    /// <summary>
    /// Determines whether Child Online Privacy Protection Act rule should be followed.
    /// </summary>
    public bool Coppa
    {
      get { return _coppa; }
      set { _coppa = value; }
    }

    /// <summary>
    /// Determines the age to be sent.
    /// </summary>
    public int Age
    {
      get { return _age; }
      set { _age = value;
      if (gardelorAd != null)
        gardelorAd.Age=_age;
      }
    }

    /// <summary>
    /// Determines the gender to be sent.
    /// </summary>
    public string Gender
    {
      get { return _gender; }
      set
      {
        // Only lowercase "m" or "f" is accepted. Any other value, such as "M" or null, is ignored
        // and the previous gender is kept.
        if (value == "m" || value == "f")
        {
          _gender = value;
          if (gardelorAd != null)
            gardelorAd.Gender = _gender;
        }
      
      }
    }

    /// <summary>
    /// Determines keywords to be sent.
    /// </summary>
    public string Kws
    {
      get { return _kws; }
      set { _kws = value;
      if (gardelorAd != null)
        gardelorAd.Kws=_kws;
      }
    }

    public string Qs
    {
      get { return _qs; }
      set { _qs = value;
      if (gardelorAd != null)
        gardelorAd.Qs=_qs;
      }
    }

    /// <summary>
    /// Determines city to be sent.
    /// </summary>
    public string City
    {
      get { return _city; }
      set { _city = value;
      if (gardelorAd != null)
        gardelorAd.City=_city;
      }
    }

    /// <summary>
    /// Determines country to be sent.
    /// </summary>
    public string Country
    {
      get { return _country; }
      set { _country = value;
      if (gardelorAd != null)
        gardelorAd.Country=_country;      
      }
    }

    /// <summary>
    /// Determines country code to be sent.
    /// </summary>
    public string Countrycode
    {
      get { return _countrycode; }
      set { _countrycode = value;
      if (gardelorAd != null)
        gardelorAd.Countrycode=_countrycode;      
      }
    }

    /// <summary>
    /// Determines state to be sent.
    /// </summary>
    public string State
    {
      get { return _state; }
      set { _state = value;
      if (gardelorAd != null)
        gardelorAd.State=_state;
      }
    }

    /// <summary>
    /// Determines zip code to be sent.
    /// </summary>
    public string Zip
    {
      get { return _zip; }
      set { _zip = value;
      if (gardelorAd != null)
        gardelorAd.Zip=_zip;      
      }
    }

    /// <summary>
    /// Determines gps code to be sent.
    /// </summary>
    public string Gps
    {
      get { return _gps; }
      set { _gps = value;
      if (gardelorAd != null)
        gardelorAd.Gps=_gps;      
      }
    }

    /// <summary>
    /// Determines the color of ad when it appears.
    /// </summary>
    public string BackgroundColor
    {
      get { return _background; }
      set { _background = value; }
    }

    public bool isRequestInProgress
    {
      get { return _isRequestInProgress; }
      set { _isRequestInProgress = value; }
    }

    /// <summary>
    /// Determines whether errors will be shown in the ad space.  Default is false.
    /// </summary>
    public bool ShowErrors
    {
      get { return _showErrors; }
      set { _showErrors = value; }
    }

    private object showAdLock = new object();

    public GardelorInterstitialAd()
    {
      
      // A new instance always gets its own popup and GardelorAd, because gardelorAd is still null at this
      // point.
      popup = new Popup();
      if (gardelorAd == null)
      {
        gardelorAd = new GardelorAd();
      }
    }

    public void LoadInterstitial()
    {
      // Subscribes before the request starts so the reply is not missed. A subscription left by a
      // call while the request is pending is removed first, so the reply is handled once.
      // gardelorAd_NewAdAvailable removes this subscription when the reply arrives, so each new ad
      // needs a new call to this method.
      gardelorAd.NewAdAvailable -= new GardelorAd.OnNewAdAvailable(gardelorAd_NewAdAvailable);
      gardelorAd.NewAdAvailable += new GardelorAd.OnNewAdAvailable(gardelorAd_NewAdAvailable);
      gardelorAd.Adspace = _adspace;
      gardelorAd.Pub = _pub;

      gardelorAd.AdSpaceHeight=_adSpaceHeight;
      gardelorAd.AdSpaceWidth=_adSpaceWidth;
      gardelorAd.AdInterval=_adInterval;
      gardelorAd.Debug=_debug;
      gardelorAd.LocationUseOK=_locationUseOK;
      gardelorAd.Format=_format;
      gardelorAd.ModifyRM=_modifyRM;
      gardelorAd.Coppa=_coppa;

      // An age of 0 and null strings count as unset and leave the value gardelorAd already holds.
      if (_age!=0)
        gardelorAd.Age=_age;
      if (_city!=null)
        gardelorAd.City=_city;
      if (_country!=null)
        gardelorAd.Country=_country;
      if(_countrycode!=null)
        gardelorAd.Countrycode=_countrycode;
      if(_gender!=null)
        gardelorAd.Gender=_gender;
      if (_gps!=null)
        gardelorAd.Gps=_gps;     
      if (_kws!=null)
        gardelorAd.Kws=_kws;
      if (_qs!=null)
        gardelorAd.Qs=_qs;
      if (_state!=null)
        gardelorAd.State=_state;
      if (_zip!=null)
        gardelorAd.Zip=_zip;
      // While a request is pending, the settings are still copied, but no second request starts
      // until the reply clears the flag.
      if (!isRequestInProgress)
      {
        isRequestInProgress = true;
        gardelorAd.GetInterstitialAd();
      }
    }
    
    public void setPortrait()
    {
      gardelorAd.Portrait = true; 
    }

    public void setLandscape()
    {
      gardelorAd.Portrait = false;
    }

    /// <summary>
    /// Saves the fetched image and a page that shows it in isolated storage, points a new, still
    /// collapsed AdViewer at that page and opens it in the popup.
    /// </summary>
    public void PreloadInterstitial()
    {
      IsolatedStorageFile appStorage = IsolatedStorageFile.GetUserStoreForApplication();
      string extension = gardelorAd.ContentType.Substring(gardelorAd.ContentType.IndexOf('/') + 1).Split(';')[0];
      string imageName = "adImage" + (++Globals.adImageCount) + "." + extension;
      gardelorAd.returnStream.Position = 0;
      using (IsolatedStorageFileStream imageFile = appStorage.CreateFile(Globals.appPath + "/" + imageName))
        gardelorAd.returnStream.CopyTo(imageFile);
      string htmlPath = Globals.appPath + "/ad" + (++Globals.htmlFileCount) + ".html";
      using (StreamWriter htmlFile = new StreamWriter(appStorage.CreateFile(htmlPath)))
        htmlFile.Write(showHtml1 + showHtml2 + showHtml3 + BackgroundColor + showHtml4 + imageName + showHtml5);

      adViewer = new AdViewer();
      adViewer.Visibility = Visibility.Collapsed;
      adViewer.webBrowserInterstitialAd.Navigate(new Uri(htmlPath, UriKind.Relative));
      setCloseButton();
      adViewer.webBrowserInterstitialAd.Tap += imageInterstitialAdIMage_Tap;
      adViewer.buttonCloseAd.Tap += buttonCloseAd_Tap;
      PhoneApplicationPage page = (PhoneApplicationPage)((PhoneApplicationFrame)Application.Current.RootVisual).Content;
      page.BackKeyPress -= page_BackKeyPress;
      page.BackKeyPress += page_BackKeyPress;
      popup.Child = adViewer;
      popup.IsOpen = true;
    }

    public void ShowInterstitial()
    {
      // Only makes adViewer visible and does not open the popup. adViewer must already be
      // assigned, or this line throws.
      adViewer.Visibility = Visibility.Visible;
    }

    public void imageInterstitialAdIMage_Tap(object sender, System.Windows.Input.GestureEventArgs e)
    {
      // AdClick is raised with a new object as sender rather than this instance.
      if (AdClick != null)
        AdClick(new object(), new EventArgs());

      // An empty Uri means the tap raises AdClick but opens nothing and leaves the popup open.
      if (gardelorAd.Uri != "")
      {
        WebBrowserTask webBrowserTask = new WebBrowserTask();
        webBrowserTask.Uri = new Uri(gardelorAd.Uri);
        webBrowserTask.Show();
        // Closing here does not raise AdClosed, unlike CloseInterstitial.
        popup.IsOpen = false;
      }
    }

    private void buttonCloseAd_Tap(object sender, System.Windows.Input.GestureEventArgs e)
    {
      CloseInterstitial();
    }

    public void CloseInterstitial()
    {
      // The popup is closed before AdClosed is raised, so handlers already see it closed.
      popup.IsOpen = false;
      if (AdClosed != null)
        AdClosed(this, new EventArgs());
    }

    public void Dispose()
    {
      if (gardelorAd != null)
      {
        // A new delegate for the same method and target counts as equal, so this removes a
        // subscription left by LoadInterstitial if the reply never came.
        gardelorAd.NewAdAvailable -= new GardelorAd.OnNewAdAvailable(gardelorAd_NewAdAvailable);
        gardelorAd.Dispose();

      }

    }

    private void page_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
    {
      // While the ad is showing, the back key closes the ad instead of leaving the page. When the
      // popup is closed, back navigation works as usual.
      if (popup.IsOpen)
      {
        e.Cancel = true;
        CloseInterstitial();
      }
    }

    private void gardelorAd_NewAdAvailable(object sender, System.EventArgs e)
    {
      // Unsubscribes and clears the flag first, so the next LoadInterstitial can subscribe and
      // request again even if the code below throws.
      gardelorAd.NewAdAvailable -= new GardelorAd.OnNewAdAvailable(gardelorAd_NewAdAvailable);
      isRequestInProgress = false;
      try
      {  
        // A status of "error" is passed to AdError with the GardelorAd's own code and description. No
        // preload happens in that case.
        if (gardelorAd.Status == "error")
        {
          if (AdError != null)
            AdError(new object(), gardelorAd.ErrorCode, gardelorAd.ErrorDescription);
        }
        else
        {
          // With no NewAdAvailable subscriber, PreloadInterstitial is skipped as well, so the ad
          // is prepared only when someone will be told about it.
          if (NewAdAvailable != null)
          {

            this.PreloadInterstitial();
            NewAdAvailable(new object(), new EventArgs()); 
          }

        }
      }
      catch (System.SystemException se)
      {
        // A SystemException from either branch is logged through ErrorLog and not rethrown.
        // Exceptions outside SystemException still propagate to the caller.
        ErrorLog.PutError("Failure while displaying ad", se.Message, se.StackTrace, "", gardelorAd);
      }

    }
    private void setCloseButton()
    {
    
      // Turns the embedded Base64 text into bytes and loads them into a BitmapImage through a
      // memory stream. The image becomes the close button's picture, so adViewer must already
      // exist.
      byte[] imagenEnBytes = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAQAAAAEACAMAAABrrFhUAAAAY1BMVEUAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAPDw8fHx8vLy8/Pz9PT09fX19vb29/f3+Pj4+fn5+vr6+/v7/Pz8/f39/v7+////9gumvGAAAAEHRSTlMAECAwQFBgcICQoLDA0ODwVOCoyAAABrZJREFUeAHk2V0e3CAIBHBQjG78YO5/2r73oe22Jjr2fwP4wbBmZYVglspPklmQ00Urn9bwC619ikU5T7BSO/5Yr8VUTmG5DvyFUbMJu1ga/kkrUVjpdTsm8PtSoRNyw0QtByGiuWO6TjMHqeIhNRGM/sfxIP8E2VlqeFy1fVN/4BXjkg1pcbzGixKUT9ACgvIpWlAcS3iRHcyPPqo4tIalmslKemO5W2WZy7EBv2SN0LCJFmSBgn14lreFjgl4hyA7JqAdAq3YUFV5iTm2NIw7/SbI7ONPsAaxY2s9yqOSY3Oe5EEZBC55zA0KN2P8EUShdtDoSl3/BF2pzh/BOYwOMh5p6ifoQHQQ8khRP0EHtINUV+r6J+jKX//yDlRQq9zvnwlu/vfvytdxwgES9Q+ACTzyH4BFp6DiEJU/AFf8X2A4iMnXdOAgQ6kDYIJKHQALYiA4DuNBvtFwnMa9ABNk1gVYsAQNxCYswQViE17G6jiUK99HoAWfhwwHi9QJOEFjS8AFOThwtCG/UXC4wnQCF5zCAvzXI/CDvTPYbR2HoSjiF0+dJp1exa3aYeNa//+VA3D7umAhXZqJddeDYs6Bnq1YIqkLYM9LYMIOMu17AegScFsAb2iQ7LcEWi8AKRnV+SjSegl4bQKllHoDuZQiTtvBf9vzVxvI+kfEZTt4bM6vyZX8GvE4KDpT+Ms6V/JrhH9MMhD4Kw3MayEZGH4QcCLwVxlQfpKBE/UdqPx2AwZ+jXAfgyOPXw3U8WuEenHozOLXrKmSXyPEx+CBx69ZfmngqvxEAwfSLlD56w2kpfwYoe0GX7j8aqCev6GBF/smoAm/Gqjk1whnK/BE51cDlfwaoZyWX/j8aqCSXyOE98CBz6+51fJrpP174B8Hfo3U8muk+Xvgmc1v/3//KsXJwHPj3wG5mCK1FjW57ZexP2iRzwYGHPmBP/avwfw1wOC3vwgv8DXQlr/BZQG0Sl6tBgLwA4SvoXOFARv/Orf/NvoEfwPt+Bs8BM4IYGADfpwpByLXxW6AyW//MnhA26TfGzDyL1e0zcH+DKQaSF82/sQpJZqwkYFbsv/nFH5MrOqgJHYkFr/9KfgCQowGZmD+5vDbPwwC2xlYc17N/1wIsf8UZBkwRoiXp48gReLz40i9GvcZnl9fAyfQkqPz40SuD8jB+XEhC0COza8CQE0OzQ/QBSAH5lcBA8jJkfkxOBSJ5cD8ODoIQI7KrwJG8JPD8mP0qZHIUfkx+QhA5vPHFoAPPn9sAZCQ/CogooEbHk8AlmLOkh5RQFqLMesVfgKeoQn1KsjAI64AvBdj3h9TQPouxnynhxTwVcxZgJ2/BuXxBHzsfCOUw26F+4+hiPya7CNgjMTvb2D0/yQWy8Ax9kfR7CBgiMTvb2CIfjDCNhD/aOwT1PTD0X483i9ITNH52VdkjuH5iQaO/Zpc/IuSVAObX5VN5vqCG++q7Hkz/luMy9LTVpfFxa6LZGAKUjAB2bRgYtiMf3MDg6lois9vN9C4aIpSNrfcU9lcL5zspbOaCPx2A29olV4+v/MGClPjFhr5flto3F8TlRbPgdeYbXTEr41OzEZKEP9GSn6ttIT/V+w5+DdTE/5fsefi307vhojt9HpDxd5SU/O0u6aqwdvqpoXeVpffWLmCH0j8xsqerbWv8Vtr76u5+mtvr98HLPydC8nA3KLEQhwmkY/7GbIy9jE7fdDSTzmEHLX1n9uoLcJBeb6fYWt93F4fuNhHbvahq33sbh+83Edv9+Hrffy+Rx3d/+XYS5qEIAwE4AqEhwRk7n/a2c9iPrS1wfK/QWGnAj2PYkDhzV8wQjrxChyS+BvwnT1YMcpxDoDDsMx9BxzQ+PI3HOH6mweAchMkHGRc+Q1HSX/jFYj2TaA4IdNtwNfWgOEcaRz5m+Ak3ykK0OO08EMg4AOJ/wbE/vdQwYeMfwEwr4ImmHsCBPkB2Tnz818HugfmnwBDfsB3gvzzToAgP+Af1oTN42LSePqf/wSa4AZiT8lvgnsUivcP/es44UZh+XXYA27lG/H6I6hCE9wvc4//AF20CHbFl4hx//wHpL5c+yd8lVtsG1SHb8vcn3+Aqwyfn6AJesQ0UubnL4KZdPIcVMVscZ949YlYQZ5UBT1jEZL7jPgCgPwIxuPzH8F4fP463CNWFez++KZYmdtunYS+OQxg/RlYwDNIbNenb1HwIC7VK9PX5PA4EsslfdBLFDyVz/XDT589nk6T7afWvSUFC6fZ2oHCs6wCPl7zVv+diVq3rB7snGrIfwRVhwl+AdNCAbl/qHpVAAAAAElFTkSuQmCC"); 
      MemoryStream stream = new MemoryStream(imagenEnBytes, 0, imagenEnBytes.Length); 
      BitmapImage img = new BitmapImage(); 
      img.SetSource(stream);
      this.adViewer.buttonCloseAd.Source = img;

    }
  }
}
