/*
 * Starts the installer window, hiding it completely when the command line contains the silent
 * switch, and shows a message box for any exception raised on the UI thread and not caught
 * elsewhere.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace ExtensionInstaller
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
            var mainWindow = new frmMain();
            var startupArgs = Environment.GetCommandLineArgs();
            // Contains compares whole arguments exactly, including case, so "/SILENT" or "-silent"
            // leaves the window visible; frmMain_Load reads the same switch again to decide
            // whether to close on its own.
            if (startupArgs.Contains(frmMain.STARTUPKEY_SILENT))
            {
                mainWindow.Width = 0;
                mainWindow.Height = 0;
                mainWindow.ControlBox = false;
                mainWindow.ShowInTaskbar = false;
                mainWindow.WindowState = FormWindowState.Minimized;
                mainWindow.Visible = false;
            }

            Application.Run(mainWindow);
        }
        static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            MessageBox.Show("We are sorry. Operation failed.\nPlease make sure that you have required permissions to instal browser extensions\n" + e.Exception.Message);
        }  

    }
}
