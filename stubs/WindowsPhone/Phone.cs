// Stand-in for Microsoft.Phone.dll: the app's frame and page, the WebBrowser control, the web
// browser task and the device's properties. PressBackKey stands for the phone's back key.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationFrame : UIElement
    {
        public object Content { get; set; }
    }

    public class PhoneApplicationPage : UIElement
    {
        public event EventHandler<CancelEventArgs> BackKeyPress;

        /// <summary>Stand-in only: the user presses the back key. True when a handler cancelled it.</summary>
        public bool PressBackKey()
        {
            CancelEventArgs args = new CancelEventArgs();
            if (BackKeyPress != null)
                BackKeyPress(this, args);
            return args.Cancel;
        }
    }

    /// <summary>Shows a page; here it only remembers which one.</summary>
    public class WebBrowser : UIElement
    {
        public Uri Source { get; set; }

        public void Navigate(Uri uri)
        {
            Source = uri;
        }
    }
}

namespace Microsoft.Phone.Tasks
{
    /// <summary>Opens an address in the phone's browser; here it prints and records it.</summary>
    public class WebBrowserTask
    {
        public static readonly List<Uri> Opened = new List<Uri>();

        public Uri Uri { get; set; }

        public void Show()
        {
            lock (Opened)
                Opened.Add(Uri);
            Console.WriteLine("WebBrowserTask opens " + Uri);
        }
    }
}

namespace Microsoft.Phone.Info
{
    /// <summary>Describes the machine this runs on in place of the handset.</summary>
    public static class DeviceExtendedProperties
    {
        public static object GetValue(string propertyName)
        {
            switch (propertyName)
            {
                case "DeviceManufacturer": return "Stand-in";
                case "DeviceName": return Environment.MachineName;
                case "DeviceFirmwareVersion": return Environment.OSVersion.Version.ToString();
                case "DeviceHardwareVersion": return System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString();
                default: throw new ArgumentOutOfRangeException(nameof(propertyName));
            }
        }
    }
}
