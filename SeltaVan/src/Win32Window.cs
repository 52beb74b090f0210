using System;
using System.Windows.Forms;

namespace SeltaVan
{
    /// <summary>
    /// Utility class to wrap a native windows HWND so that we can use the 
    /// standard file dialog in a more WPF friendly way - simply make a new
    /// instance of the class and send the WindowInteropHelper window handle
    /// to the constructor, and then pass that instance to the ShowDialog on the
    /// common dialog.
    /// 
    /// Source: http://stackoverflow.com/questions/1064750/how-to-put-a-net-dialog-on-top-of-a-wpf-window
    /// </summary>
    public class Win32Window : IWin32Window
    {
        /// <summary>
        /// The handle is only carried and never owned or released here, so the real window must
        /// outlive any dialog that is parented to this wrapper.
        /// </summary>
        private readonly IntPtr _hwnd;

        public Win32Window(IntPtr handle)
        {
            _hwnd = handle;
        }

        public IntPtr Handle
        {
            get { return _hwnd; }
        }
    }
}
