using System.Windows.Threading;

namespace VD.Core
{
    /// <summary>
    /// Dispatcher helpers for the UI (WPF helper; logic classes never call it).
    /// </summary>
    public static class DispatcherHelper
    {
        /// <summary>
        /// Processes the UI messages waiting on this thread's dispatcher, so that a long loop on
        /// the UI thread still repaints.
        /// </summary>
        public static void DoEvents()
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                new DispatcherOperationCallback(f =>
                {
                    ((DispatcherFrame)f).Continue = false;
                    return null;
                }), frame);
            Dispatcher.PushFrame(frame);
        }
    }
}
