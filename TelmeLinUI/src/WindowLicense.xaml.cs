/*
 * A license registration window. Purchase opens the upgrade page for the current UI language.
 * Register cleans the typed key, validates it through FunctionalityManagementCore and, on success,
 * logs it, enables the extra conversion profiles and closes. An InvalidLicenseException offers the
 * update-license or revert-update page. A TelmeLinException offers the bug report dialog. In both
 * error cases the window closes afterwards.
 */
using System;
using System.Diagnostics;
using System.Windows;
using VD.Core;
using VD.Core.ErrorManagement;
using VD.Core.VideoConversion;
using WPFLocalization;

namespace TelmeLin.UI
{
    public partial class WindowLicense : Window
    {
        /// <summary>
        /// {0} is the two-letter UI language code, e.g. "de" gives .../de/update-license.
        /// </summary>
        public const string UPGRADE_LICENSE_TEMPLATE = "http://clipsaver.example/{0}/update-license";
        public const string CANCEL_UPGRADE_LICENSE_TEMPLATE = "http://clipsaver.example/{0}/revert-update";

        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public WindowLicense()
        {
            logger.Trace("WindowLicense");
            InitializeComponent();
            InitControls();
        }

        /// <summary>
        /// Currently does nothing but trace.
        /// </summary>
        private void InitControls()
        {
            logger.Trace("InitControls");
        }

        private void btnPurchase_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnPurchase_Click");
            Process.Start(string.Format("http://clipsaver.example/{0}/upgrade", LocalizationManager.UICulture.TwoLetterISOLanguageName));
        }

        private void btnRegister_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnRegister_Click");
            FunctionalityManagementCore core = FunctionalityManagementCore.Instance;
            // Equivalent to !CurrentUserOnly || confirmed. A current-user-only setup first asks
            // the LimitedPermissions question, and answering No leaves the window open with
            // nothing done.
            if (!core.CurrentUserOnly || (core.CurrentUserOnly && MessageBox.Show(WPFLocalization.LocExtension.GetString("LimitedPermissions"), WPFLocalization.LocExtension.GetString("ApplicationName"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes))
            {
                try
                {
                    string License = txtLicense.Text;

                    // Strips spaces, CR and LF so that a key pasted across lines validates, e.g.
                    // "AB CD\r\nEF" becomes "ABCDEF". A null text becomes an empty string.
                    License = License != null ? License.Replace(" ", string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty) : string.Empty;

                    bool Success = core.ValidateLicense(License);

                    // If validation returns false without throwing, the window stays open and no
                    // message is shown.
                    if (Success)
                    {
                        MessageBox.Show(WPFLocalization.LocExtension.GetString("RegistrationComplete"), WPFLocalization.LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Information);
                        LogManager.Instance.Add(new LogItem() { Type = LogItemType.Info, Description = WPFLocalization.LocExtension.GetString("RegistrationComplete"), Occured = DateTime.Now });

                        // Extra profiles are activated only after a successful validation.
                        ConversionProfileManager.Instance.ActivateExtraProfiles();

                        Close();
                    }
                }
                catch (InvalidLicenseException ex)
                {
                    logger.TraceException("btnRegister_Click", ex);
                    LogManager.Instance.Add(new LogItem() { Type = LogItemType.Error, Description = ex.Message, Occured = DateTime.Now, Exception = ex });
                    // OK opens the update-license page and Cancel opens the revert-update page.
                    // The window closes in both cases.
                    if (MessageBox.Show(ex.Message, WPFLocalization.LocExtension.GetString("ApplicationName"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                    {
                        Process.Start(string.Format(UPGRADE_LICENSE_TEMPLATE, LocalizationManager.UICulture.TwoLetterISOLanguageName));
                    }
                    else
                    {
                        Process.Start(string.Format(CANCEL_UPGRADE_LICENSE_TEMPLATE, LocalizationManager.UICulture.TwoLetterISOLanguageName));
                    }
                    Close();
                }
                catch (TelmeLinException ex)
                {
                    logger.TraceException("btnRegister_Click", ex);

                    LogManager.Instance.Add(new LogItem() { Type = LogItemType.Error, Description = ex.Message, Occured = DateTime.Now, Exception = ex });
                    if (MessageBox.Show(ex.Message, WPFLocalization.LocExtension.GetString("ApplicationName"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                    {
                        // The report dialog is modal and owned by this window, and it is prefilled
                        // with the error message and the licensing problem texts. Exception types
                        // other than these two propagate out of the click handler.
                        ReportABug form = new ReportABug(WPFLocalization.LocExtension.GetString("LicenseActivationProblem"), ex.Message, WPFLocalization.LocExtension.GetString("LicensingProblem")) { Owner = this };
                        form.ShowDialog();
                    }
                    Close();
                }
            }
        }
    }
}
