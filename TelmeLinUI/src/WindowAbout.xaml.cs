/*
 * An About window that shows the program version, edition and license text. The static version
 * properties combine the assembly version with an edition label picked from
 * FunctionalityManagementCore.Instance.Version. The constructor fills the version line and reads
 * License.txt from the application folder, and if that read fails it downloads the license through
 * GetLicenseFromServer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using VD.Core;
using WPFLocalization;

namespace TelmeLin.UI
{
    public partial class WindowAbout : Window
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private const string VERSION_FORMATSTRING = "TelmeLin {1} version {0}"; // Do not localize this strings!
        private const string SHORT_VERSION_FORMATSTRING = "{1}-{0}"; // Do not localize this strings!
        private const string LICENSE_URL = "http://clipsaver.example/files/EULA.txt";
        public static string CurrentVersion
        {
            get
            {
                logger.Trace("CurrentVersion get");
                return VD.Core.TextUtil.JustAfter(Application.ResourceAssembly.FullName, "Version=", ",");
            }
        }

        public static string DetailedVersion
        {
            get
            {
                logger.Trace("CurrentVersion get");
                try
                {
                    // Free maps to "(Free)" and Beta to "(Beta)", both in parentheses. Any other
                    // edition gets the localized Plus text without parentheses.
                    return string.Format(VERSION_FORMATSTRING, 
                        CurrentVersion, 
                        FunctionalityManagementCore.Instance.Version == FunctionalityManagementCore.ApplicationVersion.Free 
                        ? string.Format("({0})", WPFLocalization.LocExtension.GetString("Free")) 
                        : FunctionalityManagementCore.Instance.Version == FunctionalityManagementCore.ApplicationVersion.Beta 
                        ? string.Format("({0})", WPFLocalization.LocExtension.GetString("Beta"))
                        : WPFLocalization.LocExtension.GetString("Plus"));
                }
                catch
                {
                    // Any exception from the edition lookup or localization falls back to the bare
                    // version number.
                    return CurrentVersion;
                }
            }
        }

        public static string ShortVersion
        {
            get
            {
                logger.Trace("ShortVersion get");
                string result;
                try
                {
                    result = string.Format(SHORT_VERSION_FORMATSTRING, 
                        CurrentVersion, 
                        FunctionalityManagementCore.Instance.Version == FunctionalityManagementCore.ApplicationVersion.Free 
                        ? string.Format("({0})", WPFLocalization.LocExtension.GetString("Free")) 
                        : FunctionalityManagementCore.Instance.Version == FunctionalityManagementCore.ApplicationVersion.Beta 
                        ? string.Format("({0})", WPFLocalization.LocExtension.GetString("Beta")) 
                        : WPFLocalization.LocExtension.GetString("Plus"));
                }
                catch
                {
                    result = CurrentVersion;
                }
                // The lowercasing also applies to the localized edition label and to the fallback.
                return result.ToLower();
            }
        }

        public WindowAbout()
        {
            logger.Trace("Init WindowAbout");
            InitializeComponent();

            // The localized TelmeLinVersionString must take the same two placeholders: version
            // first, edition second.
            version.Text = string.Format(WPFLocalization.LocExtension.GetString("TelmeLinVersionString"),
                        CurrentVersion,
                        FunctionalityManagementCore.Instance.Version == FunctionalityManagementCore.ApplicationVersion.Free 
                        ? string.Format("({0})", WPFLocalization.LocExtension.GetString("Free")) 
                        : FunctionalityManagementCore.Instance.Version == FunctionalityManagementCore.ApplicationVersion.Beta 
                        ? string.Format("({0})", WPFLocalization.LocExtension.GetString("Beta")) 
                        : WPFLocalization.LocExtension.GetString("Plus"));
            
            try
            {
                // Any read failure, such as a missing or locked file, falls through to the
                // download below.
                txtLicenseText.Text = File.ReadAllText(Path.Combine(System.Windows.Forms.Application.StartupPath, "License.txt"));
            }
            catch
            {
                txtLicenseText.Text = GetLicenseFromServer();
            }
        }

        /// <summary>
        /// Opens TelmeLin's official web site.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TelmeLinURL_MouseUp(object sender, MouseButtonEventArgs e)
        {
            logger.Trace("TelmeLinURL_MouseUp");
            Process.Start("http://clipsaver.example/");
        }

        /// <summary>
        /// Runs synchronously from the constructor, so the window waits for the download. The
        /// provider is chosen by ProtocolProviderFactory from the URL itself.
        /// </summary>
        private string GetLicenseFromServer()
        {
            logger.Trace("GetLicenseFromServer");
            string eula;
            try
            {
                IProtocolProvider downloader = ProtocolProviderFactory.GetProvider(LICENSE_URL);
                eula = downloader.GetData(new ResourceLocation(LICENSE_URL));
                // An empty download counts the same as a failure.
                if (string.IsNullOrEmpty(eula))
                {
                    eula = WPFLocalization.LocExtension.GetString("EULAFileMissing");
                }
            }
            catch (Exception)
            {
                // Any download error is replaced by the localized EULAFileMissing message, so the
                // constructor still finishes.
                eula = WPFLocalization.LocExtension.GetString("EULAFileMissing");
            }
            return eula;
        }
    }
}
