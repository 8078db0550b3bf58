/*
 * Fetches one ad from the GARDELOR server. GetInterstitialAd sends the settings as the query of
 * Globals.HttpUrl, reads the reply XML, fetches the ad's image into returnStream and calls its
 * beacon. Whatever the outcome, NewAdAvailable is raised once at the end: Status "error" with
 * ErrorCode and ErrorDescription, or the status the server gave with Uri and ContentType.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace MISANIX
{
    /// <summary>
    /// The result properties describe only the latest request: they are cleared at its start and
    /// filled as it goes, and DataAccess reports back through the internal fields below rather than
    /// through return values.
    /// </summary>
    public class GardelorAd
    {
        public delegate void OnNewAdAvailable(object sender, EventArgs e);
        public event OnNewAdAvailable NewAdAvailable;

        public enum FormatRequested { img }

        public int Pub { get; set; }
        public int Adspace { get; set; }
        public int AdSpaceHeight { get; set; }
        public int AdSpaceWidth { get; set; }
        public int AdInterval { get; set; }
        public int Age { get; set; }
        public bool Debug { get; set; }
        public bool LocationUseOK { get; set; }
        public bool ModifyRM { get; set; }
        public bool Portrait { get; set; }
        public bool Coppa { get; set; }
        public FormatRequested Format { get; set; }
        public string Gender { get; set; }
        public string Kws { get; set; }
        public string Qs { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string Countrycode { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Gps { get; set; }

        public string Status { get; private set; }
        public string ErrorCode { get; private set; }
        public string ErrorDescription { get; private set; }
        /// <summary>Click-through address; "" when the ad has none.</summary>
        public string Uri { get; private set; }
        public string ContentType { get; private set; }

        // Written by DataAccess for each request it makes.
        internal string errorMessage1;
        internal string errorMessage2;
        internal string errorMessage3;
        internal Stream returnStream;
        internal string returnContentType;

        public GardelorAd()
        {
            Globals.InitializeGlobals(this);
        }

        public void Dispose()
        {
            Globals.Dispose();
        }

        public async Task GetInterstitialAd()
        {
            DataAccess dataAccess = new DataAccess();
            // reply stays null until the server's XML has been read, so errors raised before that
            // log a null reply.
            string reply = null;
            Status = "";
            ErrorCode = "";
            ErrorDescription = "";
            Uri = "";
            ContentType = "";
            try
            {
                // After each DataAccess call, errorMessage1 is checked before returnStream is
                // used, because a failed request reports only through those fields.
                await dataAccess.GetFileAsync(Globals.HttpUrl + "?" + Query(), this);
                if (RequestFailed(reply))
                    return;
                reply = new StreamReader(returnStream).ReadToEnd();
                XElement ad = XElement.Parse(reply);
                // A missing status attribute gives null, which is not "error", so such a reply
                // goes on to the image.
                Status = (string)ad.Attribute("status");
                if (Status == "error")
                {
                    Fail((string)ad.Element("code"), (string)ad.Element("description"), reply);
                    return;
                }
                // The string cast of a missing element gives null, and ?? turns that into "".
                Uri = (string)ad.Element("click") ?? "";
                // The image's bytes replace the reply in returnStream, and only its content type
                // is kept, in ContentType.
                await dataAccess.GetFileAsync((string)ad.Element("image"), this);
                if (RequestFailed(reply))
                    return;
                ContentType = returnContentType;
                // The beacon is awaited before the finally block runs, so NewAdAvailable comes
                // only after the beacon call has finished.
                await dataAccess.GetBeaconAsync((string)ad.Element("beacon"), this);
            }
            catch (Exception e)
            {
                // Any exception, such as malformed XML from XElement.Parse, becomes an error whose
                // code is the exception's type name, e.g. "XmlException".
                Fail(e.GetType().Name, e.Message, reply);
            }
            finally
            {
                // The finally block also runs on the early returns, so every call ends with a
                // single NewAdAvailable, and handlers tell success from failure by Status.
                if (NewAdAvailable != null)
                    NewAdAvailable(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// An errorMessage1 of "" means the last DataAccess request succeeded; otherwise it is the
        /// code, and the description is errorMessage3 when that is not "", else errorMessage2.
        /// </summary>
        private bool RequestFailed(string reply)
        {
            if (errorMessage1 == "")
                return false;
            Fail(errorMessage1, errorMessage3 != "" ? errorMessage3 : errorMessage2, reply);
            return true;
        }

        private void Fail(string code, string description, string reply)
        {
            Status = "error";
            ErrorCode = code;
            ErrorDescription = description;
            // Each failure is also passed to ErrorLog with the request address and whatever reply
            // was read.
            ErrorLog.PutError("Ad request failed: " + code, description, Globals.HttpUrl, reply, this);
        }

        /// <summary>
        /// Parameters go out in a fixed order. For example, Pub 1, Adspace 2 and landscape, with
        /// the rest unset, give "pub=1&amp;adspace=2&amp;format=img&amp;portrait=0" followed by
        /// client and ownid when those are set.
        /// </summary>
        private string Query()
        {
            StringBuilder query = new StringBuilder();
            AddParameter(query, "pub", Pub);
            AddParameter(query, "adspace", Adspace);
            AddParameter(query, "width", AdSpaceWidth);
            AddParameter(query, "height", AdSpaceHeight);
            // The enum value img is not dropped, because a boxed enum never equals the int 0.
            AddParameter(query, "format", Format);
            // Passed as text so that landscape's "0" is still sent; an int 0 would be left out.
            AddParameter(query, "portrait", Portrait ? "1" : "0");
            AddParameter(query, "client", Globals.client);
            AddParameter(query, "ownid", Globals.mySettings.ownId);
            AddParameter(query, "age", Age);
            AddParameter(query, "gender", Gender);
            AddParameter(query, "kws", Kws);
            AddParameter(query, "qs", Qs);
            AddParameter(query, "city", City);
            AddParameter(query, "country", Country);
            AddParameter(query, "countrycode", Countrycode);
            AddParameter(query, "state", State);
            AddParameter(query, "zip", Zip);
            // gps is sent only with LocationUseOK, phonehash only with ModifyRM, and coppa only
            // with Coppa.
            if (LocationUseOK)
                AddParameter(query, "gps", Gps);
            if (ModifyRM)
                AddParameter(query, "phonehash", Globals.mySettings.phoneNumberHash);
            if (Coppa)
                AddParameter(query, "coppa", "1");
            return query.ToString();
        }

        /// <summary>Leaves out values that are unset: null, or 0.</summary>
        private static void AddParameter(StringBuilder query, string name, object value)
        {
            // Only the int 0 matches here: a string "0" or an enum is still sent, and an empty
            // string gives "name=".
            if (value == null || value.Equals(0))
                return;
            if (query.Length > 0)
                query.Append('&');
            // EscapeDataString percent-encodes the value, so "cars & bikes" goes out as
            // cars%20%26%20bikes.
            query.Append(name).Append('=').Append(System.Uri.EscapeDataString(value.ToString()));
        }
    }
}
