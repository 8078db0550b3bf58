// Stand-in for the phone's System.Windows core types: visibility, tappable elements, the running
// application and the gesture event. Nothing is drawn; SimulateTap stands for the user's finger.
using System;

namespace System.Windows
{
    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public class UIElement
    {
        public Visibility Visibility { get; set; }

        public event EventHandler<System.Windows.Input.GestureEventArgs> Tap;

        /// <summary>Stand-in only: the user taps this element.</summary>
        public void SimulateTap()
        {
            if (Tap != null)
                Tap(this, new System.Windows.Input.GestureEventArgs());
        }
    }

    public class Application
    {
        public static Application Current { get; private set; }

        public UIElement RootVisual { get; set; }

        public Application()
        {
            Current = this;
        }
    }
}

namespace System.Windows.Input
{
    public class GestureEventArgs : EventArgs
    {
    }
}
