/*
 * Adapts a WPF window to Windows Forms' IWin32Window so that Forms dialogs can take it as their
 * owner.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;

namespace TelmeLin.UI
{
    public class Wpf32Window : System.Windows.Forms.IWin32Window
    {
        public Wpf32Window(Window wpfWindow)
        {
            // The handle is read once at construction, so the window should already have its
            // native handle by then.
            this.Handle = new WindowInteropHelper(wpfWindow).Handle;
        }
        public IntPtr Handle { get; private set; }
    }
}
