using System;
using System.Globalization;
using System.Threading;
using System.Windows.Threading;
using TelmeLin.UI;
using VD.Core.Settings;
using WPFLocalization;

[assembly: System.Reflection.AssemblyVersion("1.0.0.0")]

namespace TelmeLin
{
    /// <summary>
    /// The program start.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // The core's singletons post their events to the context of the thread that creates
            // them, so the UI thread's context is set before any of them is made.
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
            var settings = ApplicationSettings.Instance;
            if (!string.IsNullOrEmpty(settings.Language))
            {
                LocalizationManager.UICulture = new CultureInfo(settings.Language);
            }
            new App().Run(new MainWindow());
        }
    }
}
