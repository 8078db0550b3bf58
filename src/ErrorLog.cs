/*
 * Writes a formatted error report to the debugger output, but only when the GardelorAd passed in
 * has Debug set; with Debug off nothing is built or written.
 */
using System;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;

namespace MISANIX
{
    class ErrorLog
    {
        public static bool Initialize()
        {
            return true;
        }
        /// <summary>
        /// The empty catch swallows any exception while the report is built, including one from a
        /// null gardelorAd, so logging can never fail the caller.
        /// </summary>
        public static void PutError(string Error, string Reason, string Response, string sXML, GardelorAd gardelorAd)
        {
            try
            {
                if (gardelorAd.Debug)
                {
                    StringBuilder errorBuilder = new StringBuilder();

                    //  Get Timestamp w/ Microsec
                    DateTime currTime = DateTime.Now;
                    //Code to Get Current Date & Time Up to Microseconds 
                    string adtime = currTime.ToString("yyyy-MM-dd HH:mm:ss.ffffff");

                    errorBuilder.Append(" ");
                    errorBuilder.Append("GARDELOR Error " + adtime + " - " + Globals.MyFullName + "\r\n\r\n");
                    errorBuilder.Append("Pub:" + gardelorAd.Pub + "\r\n");
                    errorBuilder.Append("Adspace:" + gardelorAd.Adspace + "\r\n\r\n");
                    errorBuilder.Append("Error: " + Error + "\r\n\r\n");
                    errorBuilder.Append("Reason: " + Reason + "\r\n\r\n");
                    errorBuilder.Append("Response: " + Response + "\r\n\r\n");
                    // sXML is appended raw with no label; null skips it, and the empty string
                    // passed by the interstitial handler adds nothing.
                    if (sXML != null) errorBuilder.Append(sXML);
                    errorBuilder.Append(" ");
                    System.Diagnostics.Debug.WriteLine(errorBuilder.ToString());

                }
            }
            catch
            {
            }
        }

        static private void Close()
        {
        }
    }
}
