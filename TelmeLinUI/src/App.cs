using System.Windows;

namespace TelmeLin.UI
{
    /// <summary>
    /// The application class. TelmeLin.exe creates it and runs the main window in it.
    /// </summary>
    public class App : Application
    {
    }
}
