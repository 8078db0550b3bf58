using System;
using System.Net;
using System.Threading.Tasks;
using System.Net.Http;
using System.IO;
#if WINDOWS_PHONE
#endif

namespace MISANIX
{
    class DataAccess
    {
        public delegate void OnFileAvailable();
        public event OnFileAvailable NewFileAvailable;

        public async Task GetFileAsync(string fileUrl, GardelorAd gardelorAd)
        {
          
            gardelorAd.errorMessage1 = "";
            gardelorAd.errorMessage2 = "";
            gardelorAd.errorMessage3 = "";
            var httpClient = new HttpClient();
            HttpResponseMessage httpResponse = null;
            if (fileUrl == null || fileUrl == "")
            {
                gardelorAd.errorMessage1 = "No fileUrl specified";
                return;
            }
            try
            {
                httpClient.DefaultRequestHeaders.Add("user-agent", Globals.userAgent);
                // Make the request
                httpResponse = await httpClient.GetAsync(fileUrl);

                // Check that the response was successful
                if (httpResponse == null)
                {
                    gardelorAd.errorMessage2 = "httpResponse Failed";
                    gardelorAd.errorMessage1 = "httpResponse null";
                }
                if (!httpResponse.IsSuccessStatusCode)
                { gardelorAd.errorMessage2 = "httpResponse Failed";
                gardelorAd.errorMessage1 = httpResponse.StatusCode.ToString();
                }
                // Parse the response body.
                gardelorAd.returnStream = new MemoryStream(await httpResponse.Content.ReadAsByteArrayAsync());
                if (httpResponse.Content.Headers.ContentType != null)
                {
                    gardelorAd.returnContentType = httpResponse.Content.Headers.ContentType.ToString();
                }
                else
                {
                    gardelorAd.returnContentType = "application/octet-stream";
                }
                
            }
            catch (WebException exception)
            {
                gardelorAd.errorMessage2 = "Get File Failed";
                if(exception.Status.ToString() == "Timeout" || exception.Response == null)
                {
                    gardelorAd.errorMessage1 = exception.Message;
                    gardelorAd.errorMessage3 = exception.Status.ToString();
                }
                else
                {
                    HttpWebResponse resp = (HttpWebResponse)exception.Response;
                    gardelorAd.errorMessage3 = resp.StatusDescription.ToString();
                    gardelorAd.errorMessage1 = resp.StatusCode.ToString();
                }
            }
            catch (IOException exception)
            {
                gardelorAd.errorMessage1 = "IO Exception during communications";
                gardelorAd.errorMessage3 = exception.Message;
            }
            catch (SystemException exception)
            {
                gardelorAd.errorMessage1 = "System Exception during communications";
                gardelorAd.errorMessage3 = exception.Message;
            }
            catch (Exception exception)
            {
                gardelorAd.errorMessage1 = "Exception during communications";
                gardelorAd.errorMessage3 = exception.Message;
            }

            finally
            {
                if (NewFileAvailable != null)
                {
                    NewFileAvailable();
                }
                if (httpResponse != null)
                {
                    httpResponse.Dispose();
                }
            }
        }

        public async Task GetBeaconAsync(string beaconUrl, GardelorAd gardelorAd)
        {

            gardelorAd.errorMessage1 = "";
            gardelorAd.errorMessage2 = "";
            gardelorAd.errorMessage3 = "";
            var httpClient = new HttpClient();
            HttpResponseMessage httpResponse = null;
            if (beaconUrl == null || beaconUrl == "")
            {
                gardelorAd.errorMessage1 = "No fileUrl specified";
                return;
            }
            try
            {
                httpClient.DefaultRequestHeaders.Add("user-agent", Globals.userAgent);
                // Make the request
                httpResponse = await httpClient.GetAsync(beaconUrl);


                // Parse the response body.
                await httpResponse.Content.ReadAsStringAsync();
            }
            catch (WebException exception)
            {
                gardelorAd.errorMessage2 = "Get File Failed";
                if (exception.Status.ToString() == "Timeout" || exception.Response == null)
                {
                    gardelorAd.errorMessage1 = exception.Message;
                    gardelorAd.errorMessage3 = exception.Status.ToString();
                }
                else
                {
                    HttpWebResponse resp = (HttpWebResponse)exception.Response;
                    gardelorAd.errorMessage3 = resp.StatusDescription.ToString();
                    gardelorAd.errorMessage1 = resp.StatusCode.ToString();
                }
            }
            catch (Exception exception)
            {
                gardelorAd.errorMessage1 = exception.Message;
            }

            finally
            {

                if (httpResponse != null)
                {
                    httpResponse.Dispose();
                }
            }
        }

    }

}
