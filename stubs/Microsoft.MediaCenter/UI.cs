// Stand-in for Windows Media Center's add-in API (a host program that can't be had here): a timer
// that ticks on the Windows Forms message loop, and the property-change signature.
using System;

namespace Microsoft.MediaCenter.UI
{
    public interface IPropertyObject { }

    public delegate void PropertyChangedEventHandler(IPropertyObject sender, string property);

    public class Timer : IDisposable
    {
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

        public Timer()
        {
            timer.Tick += (s, e) => Tick?.Invoke(this, e);
        }

        public event EventHandler Tick;
        public int Interval { get { return timer.Interval; } set { timer.Interval = value; } }
        public void Start() { timer.Start(); }
        public void Stop() { timer.Stop(); }
        public void Dispose() { timer.Dispose(); }
    }
}
