/*
 * Holds static, process-wide values set up by InitializeGlobals: the persisted identifiers in
 * Settings, the assembly name and the version taken from it, device strings, and the user agent
 * and client tag built from them. InitializeGlobals has to run before DataAccess sends a request,
 * since DataAccess reads the user-agent header from userAgent.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Resources;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Markup;
using Microsoft.Phone.Shell;
using Microsoft.Devices.Sensors;
using Microsoft.Phone.Info;
using System.Reflection;
using Microsoft.Phone.Tasks;
using System.Net.Http;
using Microsoft.Devices;
using System.Diagnostics.CodeAnalysis;



namespace MISANIX
{
    public class Globals
    {
        public static string MyFullName;

        internal static Settings mySettings;
        public static string DeviceManufacturer;
        public static string DeviceName;
        public static string DeviceFirmwareVersion;
        public static string DeviceHardwareVersion;
        public static string AnonymousUserId;
        public static string OperatingSystem;
        public static string userAgent;
        public static string client;
        public static string version;


        public static string HttpUrl = "http://ads.example/oapi/reqAd.jsp";
        
        public static string appPath = "GARDELOR";
        public static int adImageCount = 0;
        public static int htmlFileCount = 0;

        /// <summary>
        /// version is derived before client, which appends it, and the device strings are read
        /// before userAgent, which embeds them.
        /// </summary>
        public static void InitializeGlobals(GardelorAd gardelorAd)
        {
            mySettings = new Settings(gardelorAd);
 
            MyFullName = System.Reflection.Assembly.GetExecutingAssembly().FullName;
            // Offset 8 skips the eight characters of "Version=", so versionLoc + 8 is the major
            // digit and versionLoc + 10 the minor digit; this assumes single-digit major and minor
            // numbers.
            int versionLoc = MyFullName.IndexOf("Version");
            version = MyFullName.Substring(versionLoc + 8, 14);
            version = MyFullName.Substring(versionLoc + 8, 1) + MyFullName.Substring(versionLoc + 10, 1) + "0";
            // The using statement covers only the if statement that follows, so the store is
            // disposed right after the directory check.
            using (IsolatedStorageFile appStorage = IsolatedStorageFile.GetUserStoreForApplication())
            if ( !appStorage.DirectoryExists(appPath)) appStorage.CreateDirectory(appPath);
           
            
            DeviceManufacturer = DeviceExtendedProperties.GetValue("DeviceManufacturer").ToString();
            DeviceName = DeviceExtendedProperties.GetValue("DeviceName").ToString();
            DeviceFirmwareVersion = DeviceExtendedProperties.GetValue("DeviceFirmwareVersion").ToString();
            DeviceHardwareVersion = DeviceExtendedProperties.GetValue("DeviceHardwareVersion").ToString();
            
            OperatingSystem = "WindowsPhone";
            userAgent = "Mozilla/5.0 (compatible; MSIE 10.0; Windows Phone OS 8.0; Trident/6.0; IEMobile/10.0; ARM; Touch; " + DeviceManufacturer + "; " + DeviceName + ")";
            // For Version=3.2.0.0, client becomes "sdkwp8-320".
            client = "sdkwp8-" + Globals.version;


            ErrorLog.Initialize();

        }

        public static void Dispose()
        {
            mySettings.Close();
        }



    }
}
