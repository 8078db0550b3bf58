/*
 * Wraps a GardelorAd to request full-screen ads and turns its completion callback into either
 * NewAdAvailable or AdError for the host. Targeting setters forward to the inner ad once it
 * exists, while Debug, Format, ModifyRM, Coppa and LocationUseOK reach it only inside
 * LoadInterstitial. LoadInterstitial subscribes its handler, copies the settings and calls
 * GetInterstitialAd, and the handler unsubscribes itself on the first callback. The tap and
 * back-key handlers open the ad's link or hide the popup, and Dispose detaches from and disposes
 * the inner ad.
 */
using System;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.ComponentModel;

using Microsoft.Phone.Controls;
using System.Diagnostics;
using Microsoft.Phone.Tasks;



namespace MISANIX
{
    /// <summary>
    /// Full-screen ad wrapper. Targeting values set on it are cached in fields so they can be given
    /// before LoadInterstitial creates the GardelorAd, and they are copied across at that point.
    /// </summary>
    public class GardelorInterstitialAd
    {
        /// <summary>
        /// Each of these events is raised with a fresh object as sender rather than this instance,
        /// so a handler cannot tell from sender which interstitial raised it.
        /// </summary>
        public delegate void OnAdAvailable(object sender, EventArgs e);
        public event OnAdAvailable NewAdAvailable;
        /// <summary>
        /// ErrorCode and ErrorDescription are copied as they are from the GardelorAd after it
        /// reports status "error".
        /// </summary>
        public delegate void OnAdError(object sender, string ErrorCode, string ErrorDescription);
        public event OnAdError  AdError;
        public delegate void OnAdClick(object sender, EventArgs e);
        public event OnAdClick AdClick;

        private int _adSpaceHeight;
        private int _adSpaceWidth;
        private int _adInterval;
        private int _adspace;
        private int _pub;
        
        private int _age;
        private string _gender;
        private string _kws;
        private string _qs;
        private string _city;
        private string _country;
        private string _countrycode;
        private string _state;
        private string _zip;
        private string _gps;
        private bool _showErrors;
        private string _background = "Theme";
        private bool _debug;
        private bool _locationUseOK = true;
        private bool _modifyRM;
        private bool _coppa;
        /// <summary>
        /// Defaults to the img format until Format is set, and is applied only when
        /// LoadInterstitial runs.
        /// </summary>
        private GardelorAd.FormatRequested _format = GardelorAd.FormatRequested.img;
        private object showAdLock = new object();
        public int adCounter;

        private Popup popup;
        private AdViewer adViewer;
        /// <summary>
        /// Stays null until the first LoadInterstitial call; every forwarding setter checks for
        /// null, so values set before then are only cached.
        /// </summary>
        private GardelorAd gardelorAd;

        public int Adspace
        {
            get
            {
                return _adspace;
            }
            set
            {
                // Once gardelorAd exists, each setter forwards the new value straight away, so changes
                // made after loading take effect on the next request.
                _adspace = value;
                if (gardelorAd != null)
                {
                    gardelorAd.Adspace = _adspace;
                }
            }
        }
        public int Pub
        {
            get
            {
                return _pub;
            }
            set
            {
                _pub = value;
                if (gardelorAd != null)
                {
                    gardelorAd.Pub = _pub;
                }
            }
        }
        public int AdSpaceHeight
        {
            get { return _adSpaceHeight; }
            set 
            {
                // Forwarded only once gardelorAd exists; LoadInterstitial copies it every time,
                // even when it is 0.
                _adSpaceHeight = value;
                if (gardelorAd != null)
                {
                    gardelorAd.AdSpaceHeight = _adSpaceHeight;
                }
            }
        }

        public int AdSpaceWidth
        {
            get { return _adSpaceWidth; }
            set 
            {
                _adSpaceWidth = value;
                if (gardelorAd != null)
                {
                    gardelorAd.AdSpaceWidth = _adSpaceWidth;
                }
            }
        }

        /// <summary>
        /// Unlike the targeting setters, this setter and those of Debug, Format, ModifyRM and Coppa
        /// do not forward to gardelorAd, so a change reaches the inner ad only on the next
        /// LoadInterstitial.
        /// </summary>
        public bool LocationUseOK
        {
            get
            {
                return _locationUseOK;
            }
            set
            {
                _locationUseOK = value;
            }
        }

        public bool Debug
        {
            get { return _debug; }
            set 
            {
                _debug = value;
            }
        }

        public GardelorAd.FormatRequested Format
        {
            get { return _format; }
            set 
            {
                _format = value;
            }
        }
        public bool ModifyRM
        {
            get { return _modifyRM; }
            set
            {
                _modifyRM = value;
            }
        }
        public bool Coppa
        {
            get { return _coppa; }
            set
            {
                _coppa = value;
            }
        }




        /// <summary>
        /// LoadInterstitial treats an age of 0 as unset and does not copy it, but this setter still
        /// forwards 0 once gardelorAd exists.
        /// </summary>
        public int Age
        {
            get
            {
                return _age;
            }
            set
            {
                _age = value;
                if (gardelorAd != null)
                {
                    gardelorAd.Age = _age;
                }
            }
        }
        public string Gender
        {
            get
            {
                return _gender;
            }
            set
            {
                // Only the exact lowercase strings "m" and "f" are accepted; any other value,
                // including null or "M", is ignored and the previous value stays.
                if (value == "m" || value == "f")
                {
                    _gender = value;
                    if (gardelorAd != null)
                    {
                        gardelorAd.Gender = _gender;
                    }
                }
            }
        }
        public string Kws
        {
            get
            {
                return _kws;
            }
            // A null value is forwarded here to an existing gardelorAd, but LoadInterstitial skips
            // nulls, so a value can be cleared only after loading.
            set
            {
                _kws = value;
                if (gardelorAd != null)
                {
                    gardelorAd.Kws = _kws;
                }
            }
        }
        public string Qs
        {
            get
            {
                return _qs;
            }
            set
            {
                _qs = value;
                if (gardelorAd != null)
                {
                    gardelorAd.Qs = _qs;
                }
            }
        }
        public string City
        {
            get
            {
                return _city;
            }
            set
            {
                _city = value;
                if (gardelorAd != null)
                {
                    gardelorAd.City = _city;
                }
            }
        }
        public string Country
        {
            get
            {
                return _country;
            }
            set
            {
                _country = value;
                if (gardelorAd != null)
                {
                    gardelorAd.Country = _country;
                }
            }
        }
        public string Countrycode
        {
            get
            {
                return _countrycode;
            }
            set
            {
                _countrycode = value;
                if (gardelorAd != null)
                {
                    gardelorAd.Countrycode = _countrycode;
                }
            }
        }
        public string State
        {
            get
            {
                return _state;
            }
            set
            {
                _state = value;
                if (gardelorAd != null)
                {
                    gardelorAd.State = _state;
                }
            }
        }
        public string Zip
        {
            get
            {
                return _zip;
            }
            set
            {
                _zip = value;
                if (gardelorAd != null)
                {
                    gardelorAd.Zip = _zip;
                }
            }

        }
        public string Gps
        {
            get
            {
                return _gps;
            }
            set
            {
                _gps = value;
                if (gardelorAd != null)
                {
                    gardelorAd.Gps = _gps;
                }
            }
        }
        /// <summary>
        /// Stored only; nothing in this class reads it or passes it to gardelorAd.
        /// </summary>
        public bool ShowErrors
        {
            get
            {
                return _showErrors;
            }
            set
            {
                _showErrors = value;
            }
        }


        public GardelorInterstitialAd()
        {
            // The Popup is instantiated on construction so that CloseInterstitial() can hide it
            // even if LoadInterstitial() was never called.
            popup = new Popup();

        }

        /// <summary>
        /// Reuses an existing GardelorAd, but adds the handler on every call. gardelorAd_NewAdAvailable
        /// removes it again after one callback, so each load raises exactly one result.
        /// </summary>
        public void LoadInterstitial()
        {

            // The inner ad is created once and reused by later loads, so it keeps state, including
            // values copied by earlier loads.
            if (gardelorAd == null)
            {
                gardelorAd = new GardelorAd();
            }
            // Attached before GetInterstitialAd is called, so a result raised during that call
            // still reaches the handler.
            gardelorAd.NewAdAvailable += new GardelorAd.OnNewAdAvailable(gardelorAd_NewAdAvailable);
            // These non-targeting values are copied on every load without checks, so zeros and
            // defaults overwrite whatever the inner ad held.
            gardelorAd.Adspace = _adspace;
            gardelorAd.Pub = _pub;
            gardelorAd.AdSpaceHeight = _adSpaceHeight;
            gardelorAd.AdSpaceWidth = _adSpaceWidth;
            gardelorAd.AdInterval = _adInterval;
            gardelorAd.Debug = _debug;
            gardelorAd.LocationUseOK = _locationUseOK;
            gardelorAd.Format = _format;
            gardelorAd.ModifyRM = _modifyRM;
            gardelorAd.Coppa = _coppa;
            // Unset targeting values (age 0, null strings) are skipped, so nothing set earlier on
            // the GardelorAd is overwritten with blanks.
            if (_age != 0) gardelorAd.Age = _age;
            if (_city != null) gardelorAd.City = _city;
            if (_country != null) gardelorAd.Country = _country;
            if (_countrycode != null) gardelorAd.Countrycode = _countrycode;
            if (_gender != null) gardelorAd.Gender = _gender;
            if (_gps != null) gardelorAd.Gps = _gps;
            if (_kws != null) gardelorAd.Kws = _kws;
            if (_qs != null) gardelorAd.Qs = _qs;
            if (_state != null) gardelorAd.State = _state;
            if (_zip != null) gardelorAd.Zip = _zip;

            // The outcome is reported only through gardelorAd_NewAdAvailable; this call returns
            // nothing.
            gardelorAd.GetInterstitialAd();

        }


        /// <summary>
        /// AdClick fires before any browser launch, and it fires even when the ad has no link.
        /// </summary>
        private void imageInterstitialAdIMage_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            
            if (AdClick != null) AdClick(new object() , new EventArgs());

            WebBrowserTask wbt;


            // An empty Uri skips the browser; a malformed non-empty value makes new Uri throw out
            // of this handler.
            if (gardelorAd.Uri != "")
            {
                wbt = new WebBrowserTask();
                wbt.Uri = new Uri(gardelorAd.Uri);
                wbt.Show();
            }
        }

        /// <summary>
        /// Has the same effect as calling CloseInterstitial from code.
        /// </summary>
        private void buttonCloseAd_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            CloseInterstitial();
        }

        /// <summary>
        /// Only hides the popup; the inner GardelorAd is left as it is, so LoadInterstitial can be
        /// called again.
        /// </summary>
        public void CloseInterstitial()
        {
            popup.IsOpen = false;
        }

        /// <summary>
        /// The handler is removed before disposal, so a completion raised during or after disposal
        /// no longer reaches this wrapper's events.
        /// </summary>
        public void Dispose()
        {
            if (gardelorAd != null)
            {
                gardelorAd.NewAdAvailable -= gardelorAd_NewAdAvailable;
                gardelorAd.Dispose();
            }
        }

        /// <summary>
        /// While the popup is open, the back key closes it and cancels the page navigation; when it
        /// is closed, the back key behaves as usual.
        /// </summary>
        private void page_BackKeyPress(object sender, CancelEventArgs e)
        {
            if (popup.IsOpen)
            {
                e.Cancel = true;
                popup.IsOpen = false;
            }
        }

        void gardelorAd_NewAdAvailable(object sender, EventArgs e)
        {

            // Removing itself first means each subscription handles a single callback, which
            // matches the single subscription LoadInterstitial adds per load.
            gardelorAd.NewAdAvailable -= gardelorAd_NewAdAvailable;

            try
            {
                // Only the exact status "error" goes to AdError; any other status, including null,
                // is treated as a successful ad.
                if (gardelorAd.Status == "error")
                {
                    
                    if (AdError != null)
                    {
                        AdError(new object(), gardelorAd.ErrorCode, gardelorAd.ErrorDescription);
                    }
                }
                else
                {
                    if (NewAdAvailable != null)
                    {
                        NewAdAvailable(new object(), new EventArgs());
                    }
                }
            }
            catch (SystemException exc)
            {
                // Failures in subscriber handlers are caught and logged only in debug mode. They
                // are never passed back to GardelorAd.
                ErrorLog.PutError("Failure while displaying ad", exc.Message, exc.StackTrace, "", gardelorAd);
            }
        }
        
    }
}
