// Stand-in for the phone's Silverlight controls, popups and images. They hold their state so that
// the host can look at it; nothing is rendered.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Windows.Controls
{
    public class UserControl : UIElement
    {
        public UIElement Content { get; set; }
    }

    public class Grid : UIElement
    {
        public List<UIElement> Children { get; } = new List<UIElement>();
    }

    public class Image : UIElement
    {
        public System.Windows.Media.ImageSource Source { get; set; }
    }
}

namespace System.Windows.Controls.Primitives
{
    public class Popup : UIElement
    {
        internal static readonly List<Popup> open = new List<Popup>();

        public UIElement Child { get; set; }

        public bool IsOpen
        {
            get { lock (open) return open.Contains(this); }
            set
            {
                lock (open)
                {
                    open.Remove(this);
                    if (value)
                        open.Add(this);
                }
            }
        }
    }
}

namespace System.Windows.Media
{
    public class ImageSource
    {
    }

    public static class VisualTreeHelper
    {
        public static IEnumerable<System.Windows.Controls.Primitives.Popup> GetOpenPopups()
        {
            lock (System.Windows.Controls.Primitives.Popup.open)
                return System.Windows.Controls.Primitives.Popup.open.ToArray();
        }
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapImage : ImageSource
    {
        /// <summary>Nothing is decoded: no renderer stands behind this stand-in.</summary>
        public void SetSource(Stream streamSource)
        {
        }
    }
}
