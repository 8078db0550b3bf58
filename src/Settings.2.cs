/*
 * Loads or creates two persistent identifiers in the application's isolated storage settings,
 * generating each the first time only and saving them so later runs read the same values.
 * Construction is serialized through a static lock. A failure is reported through ErrorLog and can
 * leave a field unset.
 */
using System;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Resources;
using System.Windows.Threading;
using System.Windows.Markup;
using Microsoft.Phone.Shell;
using System.Device.Location;
using Microsoft.Phone.Info;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Phone.Tasks;
using System.Security.Cryptography;

namespace MISANIX
{
    class Settings
    {

        private const string ownIDName = "ownID";

        private const string phoneNumberHashName = "phoneNumberHash";

    

        /// <summary>
        /// A random GUID string, created once and then read back on later runs.
        /// </summary>
        public string ownId;

        /// <summary>
        /// Holds the hex form of a SHA-256 hash of 16 random bytes; no phone data is read here.
        /// </summary>
        public string phoneNumberHash;


        private IsolatedStorageSettings mySettings;
        private byte[] DeviceUniqueId = new byte[20];
        /// <summary>
        /// Static, so constructors on different threads cannot both find a key missing and both
        /// call Add, which throws when the key already exists.
        /// </summary>
        private static System.Object SettingsLock = new System.Object();

        public Settings(GardelorAd gardelorAd)
        {
            lock (SettingsLock)
            {
                try
                { 
                    mySettings = IsolatedStorageSettings.ApplicationSettings;

                    if (mySettings.TryGetValue(ownIDName, out ownId))
                    {
                        ownId = (string)mySettings[ownIDName];
                    }
                    else
                    {
                        Guid myId = Guid.NewGuid();
                        ownId = myId.ToString();
                        mySettings.Add(ownIDName, ownId);
                    }

                    if (mySettings.TryGetValue(phoneNumberHashName, out phoneNumberHash))
                    {
                        phoneNumberHash = (string)mySettings[phoneNumberHashName];
                    }
                    else
                    {
                        byte[] randomBytes = new byte[16];
                        using (RandomNumberGenerator rng = new RNGCryptoServiceProvider())
                        {
                            rng.GetBytes(randomBytes);
                        }
                        SHA256Managed hashstring = new SHA256Managed();

                        byte[] hash = hashstring.ComputeHash(randomBytes);
                        StringBuilder hashval = new StringBuilder();
                        foreach (byte x in hash)
                        {
                            // {0:X} does not pad, so byte 0x0A becomes "A" and 0xFF becomes "FF";
                            // the 32-byte hash therefore gives between 32 and 64 characters.
                            hashval.Append(String.Format("{0:X}", x));
                        }
                        phoneNumberHash = hashval.ToString();
                        mySettings.Add(phoneNumberHashName, phoneNumberHash);
                    }

                    // Persists any values just added; when both keys already existed, it writes
                    // back unchanged data.
                    mySettings.Save();
				}
                catch (IsolatedStorageException exc)
                { 
                    String dataString = "";
                    if ( exc.Data != null) dataString = exc.Data.ToString();

                    // PutError writes only when gardelorAd.Debug is set, so in normal runs storage
                    // errors stay silent.
                    ErrorLog.PutError("Error processing settings.", exc.Message, dataString, exc.StackTrace, gardelorAd); ;
                }
                catch (Exception exc)
                {
                    String dataString = "";
                    if (exc.Data != null) dataString = exc.Data.ToString();

                    ErrorLog.PutError("Error processing settings.", exc.Message, dataString, exc.StackTrace, gardelorAd); ;
                }
            }

        }

        public void Close()
        {
            
        }
    }

}
