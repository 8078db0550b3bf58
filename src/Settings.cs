/*
 * Loads two strings from the app's isolated storage settings, or creates and saves them on first
 * run. ownId is a new GUID that is reused on later launches. phoneNumberHash is a SHA-256 digest
 * written as hex. All the work runs in the constructor under a static lock, and any exception is
 * logged with the given GardelorAd rather than thrown, which can leave the fields null.
 */
using System;
using System.Linq;
using System.IO.IsolatedStorage;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Phone.Info; 


namespace MISANIX
{
    class Settings
    {
        byte[] DeviceUniqueId = new byte[20];
        public string ownId;
        public string phoneNumberHash;

        IsolatedStorageSettings mySettings;
        /// <summary>
        /// Static, so constructors running at the same time cannot both find a key missing and both
        /// try to add it.
        /// </summary>
        private static Object SettingsLock = new Object();

        const string ownIDName = "ownID";
        const string phoneNumberHashName = "phoneNumberHash";

        public Settings(GardelorAd gardelorAd)
        {
            lock (SettingsLock)
            {
                try
                {
                    mySettings = IsolatedStorageSettings.ApplicationSettings;

                    // TryGetValue fills ownId when the key exists, so the same identifier survives
                    // restarts.
                    if (mySettings.TryGetValue(ownIDName, out ownId))
                    {
                        ownId = (string)mySettings[ownIDName];
                    }
                    else
                    {
                        Guid g = Guid.NewGuid();
                        ownId = g.ToString();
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
                        SHA256Managed sha256Generator = new SHA256Managed();
                        // 16 random bytes, new on each install, are hashed to 32 bytes.
                        Byte[] hashedbyte = sha256Generator.ComputeHash(randomBytes);
                        StringBuilder sb = new StringBuilder();
                        foreach (byte b in hashedbyte)
                        {
                            // No width is given, so bytes below 16 produce one digit. For example,
                            // 0x0A gives "A" while 0xFF gives "FF", so the string is 32 to 64
                            // characters long.
                            sb.Append(String.Format("{0:X}", b));
                        }
                        phoneNumberHash = sb.ToString();
                        mySettings.Add(phoneNumberHashName, phoneNumberHash);
                    }
                
                    // Runs on both paths and writes any newly added keys to storage.
                    mySettings.Save();
                }
                catch (IsolatedStorageException ise)
                {
                    // Both catch blocks log the message, the Data text and the stack trace in the
                    // same way.
                    String data = "";
                    if (ise.Data != null)
                        data = ise.Data.ToString();
                    ErrorLog.PutError("Error processing settings.", ise.Message, data, ise.StackTrace, gardelorAd);
                }
                catch (Exception e)
                {
                    String data = "";
                    if (e.Data != null)
                        data = e.Data.ToString();
                    ErrorLog.PutError("Error processing settings.", e.Message, data, e.StackTrace, gardelorAd);
                }
            }
         }

        public void Close()
        {

        }



    }
}
