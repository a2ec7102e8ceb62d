/*
 * Runs a settings dialog. It copies the ApplicationSettings singleton into WPF controls when the
 * window is built, and writes the edited values back only when btnOK_Click gets through all its
 * checks. The constructor calls FillSettingsUI, which fills the general controls and then calls
 * the proxy, schedule and integration fillers. btnOK_Click works in the other direction: it saves
 * the selected profile, writes the settings through SaveScheduleSettings and SaveFavoriteProfiles,
 * and then saves the settings and the profiles. Conversion profiles and feeds are edited one item
 * at a time in side panels, and pending edits are compared with the stored object before they are
 * lost. Tabs gated by FunctionalityManagementCore are turned back and disabled when their check
 * fails.
 */
#region Using Directives

using System;
using System.Web.Services.Protocols;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using VD.Core;
using VD.Core.Common;
using VD.Core.Tasks;
using VD.Core.Settings;
using VD.Core.Protocols;
using WPFLocalization;
using VD.Core.Integration;
using System.Xml.Serialization;
using VD.Core.Feeds;
using VD.Core.VideoConversion;
using VD.Core.VideoCaching;
using VD.Core.ErrorManagement;

#endregion Using Directives

namespace TelmeLin.UI
{
    /// <summary>
    /// Interaction logic for WindowSettings.xaml
    /// </summary>
    public partial class WindowSettings : Window
    {
        /// <summary>
        /// Accepted range for concurrent conversions, checked inclusively in btnOK_Click. The
        /// default of 1 is shown when the stored value is not positive and is used when the box is
        /// left empty.
        /// </summary>
        const int MIN_CONCURENT_CONVERSIONS = 1;
        const int MAX_CONCURENT_CONVERSIONS = 5;
        const int DEFAULT_CONCURENT_CONVERSIONS = 1;
        /// <summary>
        /// Used by SaveFeed through Regex.IsMatch. The pattern has no anchors, so a match anywhere
        /// in the text passes. It needs one of the listed scheme names, a colon, then forward or
        /// back slashes.
        /// </summary>
        const string URL_EXP = @"((https?|ftp|file):((//)|(\\\\))+[\w\d:#@%/;$()~_?\+-=\\\.&]*)";
        
        /// <summary>
        /// One NLog logger for the class. It gets trace lines from the main steps and debug or
        /// trace entries for handled exceptions.
        /// </summary>
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Editable view of the advanced profiles that are not default profiles, filled by
        /// InitProfiles. Its list is copied back into ConversionProfileManager.AdvancedProfiles
        /// only in btnOK_Click, so adds and deletes here are not stored unless OK succeeds.
        /// </summary>
        private BindingListView<VideoConversionProfile> profiles;
        /// <summary>
        /// View over FeedsManager.Instance.FeedDescriptions, bound to lbFeeds. Feed objects are
        /// edited in place by SaveFeed, which then calls FeedsManager.Instance.Save.
        /// </summary>
        private BindingListView<FeedDescription> feeds;
        /// <summary>
        /// Set by InitYouTubeIntegrationOption and InitMegavideoIntegrationOption and hosted in the
        /// integration tabs. The login methods read these fields when the Integration tab is
        /// selected.
        /// </summary>
        private YouTubeIntegrationOption itegrationOptionYouTube;
        private MegaVideoIntegrationOption itegrationOptionMegaVideo;

        /// <summary>
        /// Raised only from btnOK_Click, and only when the stored EnableHistoryCatcher value ends
        /// up different from its value before the save. It fires before settings.Save runs.
        /// </summary>
        public event EventHandler HistoryCatcherSettingsChanged;

        #region Constructors

        /// <summary>
        /// Opens on whatever tab the XAML selects by default, because the null tab name skips the
        /// tab search.
        /// </summary>
        public WindowSettings()
            : this(null)
        {
        }

        /// <summary>
        /// tabName is matched against each TabItem's Name, not its Tag. An unknown name leaves the
        /// default tab selected.
        /// </summary>
        public WindowSettings(string tabName)
        {
            logger.Trace("Init WindowSettings");

            // Five localized sound names exposed for binding. The PlaySound properties hold
            // integer indexes that the play buttons pass to SoundManager.Instance.SystemSounds.
            SoundItems = new List<string> { WPFLocalization.LocExtension.GetString("SoundAsterisk"), 
                                            WPFLocalization.LocExtension.GetString("SoundBeep"), 
                                            WPFLocalization.LocExtension.GetString("SoundExclamation"), 
                                            WPFLocalization.LocExtension.GetString("SoundHand"), 
                                            WPFLocalization.LocExtension.GetString("SoundQuestion") };

            // Must run before any control is touched. Every step below reads or fills named
            // controls created here.
            InitializeComponent();
            
            // Each item shows the language name and carries the culture name in Tag. The items are
            // added before FillSettingsUI so the stored language can be selected.
            // cbLanguage_SelectionChanged reads that Tag to switch the UI culture.
            foreach (SupportedLanguage language in SupportedLanguages.Languages)
            {
                cbLanguage.Items.Add(new ComboBoxItem() { Content = language.Name, Tag = language.Code.Name });
            }
            FillSettingsUI();
            // Set after FillSettingsUI because SoundItems and the PlaySound properties are plain
            // auto-properties with no change notification. Bindings read them once, when the
            // DataContext is assigned, so values set earlier are picked up.
            DataContext = this;

            if (!String.IsNullOrEmpty(tabName))
            {
                foreach (TabItem item in settingsTabs.Items)
                {
                    if (item.Name == tabName)
                    {
                        settingsTabs.SelectedItem = item;
                        break;
                    }
                }
            }
        }

        #endregion Constructors

        #region Operations

        /// <summary>
        /// Any exception stops the fill partway, so the controls after the failing step keep their
        /// XAML defaults. The error is logged at debug level and a message is shown, with no
        /// rethrow, and the window still opens.
        /// </summary>
        private void FillSettingsUI()
        {
            logger.Trace("FillSettingsUI");
            try
            {
                ApplicationSettings settings = ApplicationSettings.Instance;
                chkMonitorClipboard.IsChecked = settings.MonitorClipboard;
                fbDefaultDir.Value = settings.DefaultDirectory;
                fbAutoDir.Value = settings.AutomaticDirectory;

                cbLanguage.SelectedValue = settings.Language;
                
                // A stored value of zero or less shows as an empty box. btnOK_Click turns an empty
                // box back into 0, so 0 survives a round trip unchanged.
                txtConcurentDownloads.Text = settings.MaxConcurentDownloads > 0 ? settings.MaxConcurentDownloads.ToString() : null;
                // A stored value of zero or less shows the default, 1. Saving without edits
                // therefore stores 1 in place of the old value.
                txtConcurentConversions.Text = settings.MaxConcurentConversions > 0 ? settings.MaxConcurentConversions.ToString() : DEFAULT_CONCURENT_CONVERSIONS.ToString();
                // Bytes are shown as whole megabytes by integer division. For example, 157286400
                // bytes shows as 150, and 1572864 bytes (1.5 MB) shows as 1. btnOK_Click
                // multiplies back, so the fraction is lost on save.
                txtCacheFolderSize.Text = (settings.MaxCacheFolderSizeBytes / (1024 * 1024)).ToString();
                txtMaxDownloadSpeedLimit.Text = settings.MaxDownloadSpeedLimit.ToString();
                chkDownloadURLImmediately.IsChecked = settings.DownloadURLImmediately;
                chkShowSaveConfirmation.IsChecked = settings.ShowSaveConfirmation;
                // The close-action enum value is used directly as the combo index, and btnOK_Click
                // casts the index back. The item order in the combo box must follow the enum
                // order.
                cbCloseButtonSettings.SelectedIndex = (int)settings.DefaultCloseAction;
                chkMonitorActivity.IsChecked = settings.ProvideUsageInformation;

                chkHistoryCatcher.IsChecked = settings.EnableHistoryCatcher;
                // The checkbox is disabled when the function is unavailable. btnOK_Click also
                // writes EnableHistoryCatcher only under the same availability check.
                chkHistoryCatcher.IsEnabled = FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.FlvCatcherIntegration, false, null);

                chkRunOnLoad.IsChecked = settings.RunOnLoad;
                chkRestorePosition.IsChecked = settings.RestoreDefaultPosition;
                chkClearFinishedOnRestart.IsChecked = settings.ClearFinishedDownloadsOnRestart;
                chkDeleteConfirmation.IsChecked = settings.DeletionConfirmation;

                // One stored flag drives both radio buttons. btnOK_Click reads only the favorites
                // button back.
                rbIntegrateMenuAll.IsChecked = !settings.IntegrateMenuFavoritesOnly;
                rbIntegrateMenuFavorites.IsChecked = settings.IntegrateMenuFavoritesOnly;

                // Each call adds a target-device combo item and a hidden options panel registered
                // by name. This must happen before the profile list is selected below, because
                // lbProfiles_SelectionChanged looks the panel up with GetConverter.
                AddNewConverter(new VD.Core.VideoConversion.ConverterOptions());
                AddNewConverter(new VD.Core.VideoConversion.ConverterOptionsPC());
                AddNewConverter(new VD.Core.VideoConversion.ConverterOptionsTV());
                AddNewConverter(new VD.Core.VideoConversion.ConverterOptions3GP());
                AddNewConverter(new VD.Core.VideoConversion.ConverterOptionsNokia());
                AddNewConverter(new VD.Core.VideoConversion.ConverterOptionsIPod());
                AddNewConverter(new VD.Core.VideoConversion.ConverterOptionsIPad());
                AddNewConverter(new VD.Core.VideoConversion.ConverterOptionsPSP());
                AddNewConverter(new VD.Core.VideoConversion.ConverterOptionsWii());
                AddNewConverter(new VD.Core.VideoConversion.ConverterOptionsZune());
                AddNewConverter(new VD.Core.VideoConversion.ConverterOptionsXBox360());

                // Selecting index 0 raises lbProfiles_SelectionChanged, which loads the first
                // profile into the editor and its converter panel.
                InitProfiles();
                lbProfiles.ItemsSource = profiles;
                if (lbProfiles.Items.Count > 0)
                {
                    lbProfiles.SelectedIndex = 0;
                }

                // The explicit ChangeConversionProfiles call fills the output-format list even if
                // index 0 was already selected, in which case setting SelectedIndex raises no
                // SelectionChanged. The item's Tag picks the list by name in
                // ChangeConversionProfiles.
                feeds = new BindingListView<FeedDescription>(FeedsManager.Instance.FeedDescriptions);
                cbFeedOutputType.SelectedIndex = 0; // simple
                ChangeConversionProfiles((string)((ComboBoxItem)cbFeedOutputType.SelectedItem).Tag);
                lbFeeds.ItemsSource = feeds;
                
                // A stored value of 0 leaves the combo at its XAML default. btnOK_Click parses
                // whatever value the combo then holds.
                if (settings.FeedsUpdateRegularity != 0)
                {
                    cboFeedsUpdateRegularity.SelectedValue = settings.FeedsUpdateRegularity.ToString();
                }

                chkPlaySoundDownloadCompletion.IsChecked = settings.UsePlaySoundDownloadCompletion;
                // These sound indexes go into properties that bindings read once DataContext is
                // set in the constructor.
                PlaySoundDownloadCompletion = settings.PlaySoundDownloadCompletion;
                PlaySoundError = settings.PlaySoundError;
                chkShowNotificationDownloadCompletion.IsChecked = settings.ShowNotificationDownloadCompletion;
                chkPlaySoundError.IsChecked = settings.UsePlaySoundError;
                chkShowNotificationError.IsChecked = settings.ShowNotificationError;
                chkShowNotificationNewRSSDownloads.IsChecked = settings.ShowNotificationNewRSSDownloads;

                // The proxy, scheduler and integration sections fill last. An exception in any of
                // them is still caught by the handler below.
                FillProxySettings();
                FillScheduleSettings();
                FillIntegrationOptions();
            }
            catch (Exception e)
            {
                logger.DebugException("Problems with restoring settings", e);
                MessageBox.Show(LocExtension.GetString("UnableToRestoreSettings"), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Keeps only the advanced profiles that DefaultProfiles does not contain, using the
        /// profile type's equality, and sorts them by Name. btnOK_Click puts the default profiles
        /// back after the edited ones, so defaults never appear in the editor but are not lost.
        /// </summary>
        private void InitProfiles()
        {
            // The query is deferred and never null. Count() runs it once, and building the sorted
            // list runs it again.
            var advancedProfiles = from p in ConversionProfileManager.Instance.AdvancedProfiles where false == ConversionProfileManager.Instance.DefaultProfiles.Contains(p) select p;
            if (advancedProfiles != null && advancedProfiles.Count() > 0)
            {
                profiles = new BindingListView<VideoConversionProfile>(new List<VideoConversionProfile>(from p in advancedProfiles orderby p.Name select p));
            }
            else
            {
                profiles = new BindingListView<VideoConversionProfile>();
            }

            // Favorites are bound after the advanced view is built. Both lists come from
            // ConversionProfileManager.
            InitFavoriteProfiles();
        }

        /// <summary>
        /// Plain copy of the download scheduler, conversion scheduler and on-finish settings into
        /// the Scheduler tab controls. SaveScheduleSettings reads the same controls back.
        /// </summary>
        private void FillScheduleSettings()
        {
            logger.Trace("FillScheduleSettings");
            ApplicationSettings settings = ApplicationSettings.Instance;

            chkEnableDownloadScheduler.IsChecked = settings.EnableDownloadScheduler;            
            // The scheduler type is stored as an enum and selected through its int value.
            // SaveScheduleSettings parses SelectedValue.ToString() back into the enum.
            cbSchedulerType.SelectedValue = (int)settings.SchedulerType;
            
            chkScheduleWeekDays.IsChecked = settings.DownloadOnWeekdays;
            tpSchedulerWeekdaysFrom.Value = settings.ScheduledWeekdaysDownloadsFrom;
            tpSchedulerWeekdaysTo.Value = settings.ScheduledWeekdaysDownloadsTo;

            chkScheduleWeekEnds.IsChecked = settings.DownloadOnWeekends;
            tpSchedulerWeekendsFrom.Value = settings.ScheduledWeekendsDownloadsFrom;
            tpSchedulerWeekendsTo.Value = settings.ScheduledWeekendsDownloadsTo;
            
            chkSchedulePCIdle.IsChecked = settings.DownloadWhenPCIdle;
            // A null idle delay shows as an empty box. Saving maps an empty box back to null.
            txtSchedulePCIdle.Text = settings.DownloadWhenPCIdleDelay.HasValue ? settings.DownloadWhenPCIdleDelay.ToString() : string.Empty;
            chkScheduleACPower.IsChecked = settings.DownloadWhenACPluggedIn;
            
            chkEnableConversionScheduler.IsChecked = settings.EnableConversionScheduler;

            chkScheduleConversionWeekDays.IsChecked = settings.ConversionOnWeekdays;
            tpSchedulerConversionWeekdaysFrom.Value = settings.ScheduledWeekdaysConversionFrom;
            tpSchedulerConversionWeekdaysTo.Value = settings.ScheduledWeekdaysConversionTo;

            chkScheduleConversionWeekEnds.IsChecked = settings.ConversionOnWeekends;
            tpSchedulerConversionWeekendsFrom.Value = settings.ScheduledWeekendsConversionFrom;
            tpSchedulerConversionWeekendsTo.Value = settings.ScheduledWeekendsConversionTo;
            
            chkScheduleConversionPCIdle.IsChecked = settings.ConversionWhenPCIdle;
            txtScheduleConversionPCIdle.Text = settings.ConversionWhenPCIdleDelay.HasValue ? settings.ConversionWhenPCIdleDelay.ToString() : string.Empty;
            chkScheduleConversionACPower.IsChecked = settings.ConversionWhenACPluggedIn;

            chkScheduleShutdownWhenFinished.IsChecked = settings.ShutdownWhenSchedulerFinished;
            tpScheduleShutdownWhenFinishedFrom.Value = settings.ShutdownWhenSchedulerFinishedFrom;
            tpScheduleShutdownWhenFinishedTo.Value = settings.ShutdownWhenSchedulerFinishedTo;
            
            chkScheduleRunWhenFinished.IsChecked = settings.RunProgramWhenSchedulerFinished;
            fbSchedulerRunFileLocation.Value = settings.ProgramWhenSchedulerFinished;
        }

        /// <summary>
        /// Writes straight into the in-memory ApplicationSettings instance. It is called partway
        /// through btnOK_Click, and nothing reaches disk until settings.Save at the end of that
        /// handler.
        /// </summary>
        private void SaveScheduleSettings()
        {
            logger.Trace("FillScheduleSettings");
            ApplicationSettings settings = ApplicationSettings.Instance;

            // An indeterminate (null) checkbox counts as unchecked.
            settings.EnableDownloadScheduler = chkEnableDownloadScheduler.IsChecked == true;
            // With no item selected, SelectedValue is null and the ToString call throws.
            // btnOK_Click's general handler then reports that the settings could not be saved.
            settings.SchedulerType = (SchedulerTypes)int.Parse(cbSchedulerType.SelectedValue.ToString());
            
            settings.DownloadOnWeekdays = chkScheduleWeekDays.IsChecked == true;

            settings.ScheduledWeekdaysDownloadsFrom = tpSchedulerWeekdaysFrom.Value;
            settings.ScheduledWeekdaysDownloadsTo = tpSchedulerWeekdaysTo.Value;

            settings.DownloadOnWeekends = chkScheduleWeekEnds.IsChecked == true;

            settings.ScheduledWeekendsDownloadsFrom = tpSchedulerWeekendsFrom.Value;
            settings.ScheduledWeekendsDownloadsTo = tpSchedulerWeekendsTo.Value;

            settings.DownloadWhenPCIdle = chkSchedulePCIdle.IsChecked == true;
            // Examples: "15" stores 15, an empty box stores null, and "abc" makes int.Parse throw
            // a FormatException, which btnOK_Click reports through its general handler.
            settings.DownloadWhenPCIdleDelay = !string.IsNullOrEmpty(txtSchedulePCIdle.Text) ? (int?)int.Parse(txtSchedulePCIdle.Text) : null;
            settings.DownloadWhenACPluggedIn = chkScheduleACPower.IsChecked == true;

            settings.EnableConversionScheduler = chkEnableConversionScheduler.IsChecked == true;

            settings.ConversionOnWeekdays = chkScheduleConversionWeekDays.IsChecked == true;

            settings.ScheduledWeekdaysConversionFrom = tpSchedulerConversionWeekdaysFrom.Value;
            settings.ScheduledWeekdaysConversionTo = tpSchedulerConversionWeekdaysTo.Value;

            settings.ConversionOnWeekends = chkScheduleConversionWeekEnds.IsChecked == true;

            settings.ScheduledWeekendsConversionFrom = tpSchedulerConversionWeekendsFrom.Value;
            settings.ScheduledWeekendsConversionTo = tpSchedulerConversionWeekendsTo.Value;

            settings.ConversionWhenPCIdle = chkScheduleConversionPCIdle.IsChecked == true;
            // Same mapping as the download idle delay: an empty box stores null, and non-numeric
            // text throws.
            settings.ConversionWhenPCIdleDelay = !string.IsNullOrEmpty(txtScheduleConversionPCIdle.Text) ? (int?)int.Parse(txtScheduleConversionPCIdle.Text) : null;
            settings.ConversionWhenACPluggedIn = chkScheduleConversionACPower.IsChecked == true;

            settings.ShutdownWhenSchedulerFinished = chkScheduleShutdownWhenFinished.IsChecked == true;

            settings.ShutdownWhenSchedulerFinishedFrom = tpScheduleShutdownWhenFinishedFrom.Value;
            settings.ShutdownWhenSchedulerFinishedTo = tpScheduleShutdownWhenFinishedTo.Value;

            settings.RunProgramWhenSchedulerFinished = chkScheduleRunWhenFinished.IsChecked == true;
            settings.ProgramWhenSchedulerFinished = fbSchedulerRunFileLocation.Value;
        }

        /// <summary>
        /// The fields are disabled only when the proxy is off. When it is on, their enabled state
        /// comes from the XAML. The text is filled either way, so turning the proxy on shows the
        /// stored values.
        /// </summary>
        private void FillProxySettings()
        {
            logger.Trace("FillProxySettings");

            if (ApplicationSettings.Instance.HttpProxyUse)
            {
                chkUseProxy.IsChecked = true;
            }
            else
            {
                chkUseProxy.IsChecked = false;
                // Same enable rule that chkUseProxy_Click applies when the checkbox is clicked.
                txtHttpProxy.IsEnabled = txtPort.IsEnabled = txtProxyUser.IsEnabled = txtPassword.IsEnabled = false;
            }
            txtHttpProxy.Text = ApplicationSettings.Instance.HttpProxy;
            txtPort.Text = ApplicationSettings.Instance.HttpPort;
            txtProxyUser.Text = ApplicationSettings.Instance.ProxyUser;
            txtPassword.Text = ApplicationSettings.Instance.ProxyPassword;
        }

        /// <summary>
        /// Binds the list box straight to the manager's FavoritesProfiles collection. Drag, drop
        /// and Delete in that list change the collection at once, while SaveFavoriteProfiles only
        /// copies identities into the settings when OK succeeds.
        /// </summary>
        private void InitFavoriteProfiles()
        {
            lbFavoriteProfiles.ItemsSource = ConversionProfileManager.Instance.FavoritesProfiles;
        }

        /// <summary>
        /// Rebuilds the stored favorites as the Identity of each favorite profile, in list order.
        /// An existing list is reused and cleared; a missing one is created.
        /// </summary>
        private void SaveFavoriteProfiles(ApplicationSettings settings)
        {
            if (settings.FavoriteConversionProfiles == null)
            {
                settings.FavoriteConversionProfiles = new SerializableList<string>();
            }
            else
            {
                settings.FavoriteConversionProfiles.Clear();
            }

            foreach (VideoConversionProfile profile in ConversionProfileManager.Instance.FavoritesProfiles)
            {
                settings.FavoriteConversionProfiles.Add(profile.Identity);
            }
        }

        #endregion Methods

        #region Event Handlers

        /// <summary>
        /// The order matters: the selected profile is saved first so the profile list copied below
        /// includes those edits. Any TelmeLinException stops the save, shows its message and
        /// keeps the window open.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnOK_Click");
            try
            {
                // Pending edits in the profile editor are stored first. A TelmeLinException from
                // it aborts the whole save.
                if (lbProfiles.SelectedIndex > -1)
                {
                    SaveSelectedProfile();
                }

                ApplicationSettings settings = ApplicationSettings.Instance;

                // Convert.ToBoolean on a null IsChecked gives false, so an indeterminate checkbox
                // counts as unchecked.
                settings.MonitorClipboard = Convert.ToBoolean(chkMonitorClipboard.IsChecked);

                // Empty paths are accepted. A path that does not exist throws with a localized
                // message.
                CheckDirectory(fbDefaultDir.Value);
                CheckDirectory(fbAutoDir.Value);

                // Compares the raw strings. Two empty or two null paths are equal, so leaving both
                // folders blank is rejected too.
                if (fbDefaultDir.Value == fbAutoDir.Value)
                {
                    throw new TelmeLinException(LocExtension.GetString("AutoandDefaultDirectoryWarningMessage"));
                }

                settings.DefaultDirectory = fbDefaultDir.Value;
                settings.AutomaticDirectory = fbAutoDir.Value;

                int port;

                // Proxy values are written, and NotifyProxySettingsChanged is called, only when at
                // least one field or the checkbox differs from the stored value.
                if (txtHttpProxy.Text != settings.HttpProxy || txtPort.Text != settings.HttpPort || txtProxyUser.Text != settings.ProxyUser || txtPassword.Text != settings.ProxyPassword || this.chkUseProxy.IsChecked != settings.HttpProxyUse)
                {
                    // For example, a port of "8080" is stored as typed, while "80a" stores null.
                    // The port is kept as text even though it is checked as a number.
                    if (int.TryParse(txtPort.Text, out port))
                    {
                        settings.HttpPort = txtPort.Text;
                    }
                    else
                    {
                        settings.HttpPort = null;
                    }

                    settings.HttpProxyUse = Convert.ToBoolean(chkUseProxy.IsChecked);
                    settings.HttpProxy = txtHttpProxy.Text;
                    settings.ProxyUser = txtProxyUser.Text;
                    settings.ProxyPassword = txtPassword.Text;

                    settings.NotifyProxySettingsChanged();
                }

                // The as cast stores null when nothing is selected or the value is not a string.
                settings.Language = cbLanguage.SelectedValue as string;

                // A null SelectedValue makes int.Parse throw. The general handler reports the
                // failure.
                settings.FeedsUpdateRegularity = int.Parse((string)cboFeedsUpdateRegularity.SelectedValue);

                settings.RunOnLoad = chkRunOnLoad.IsChecked == true;

                // Clears the advanced list, then passes the edited user profiles and then the
                // default profiles to Utils.Add, in that order.
                ConversionProfileManager.Instance.AdvancedProfiles.Clear();
                Utils.Add(ConversionProfileManager.Instance.AdvancedProfiles, profiles.List);
                Utils.Add(ConversionProfileManager.Instance.AdvancedProfiles, ConversionProfileManager.Instance.DefaultProfiles);

                SaveScheduleSettings();

                // An empty box stores 0. Non-numeric text throws a FormatException, which is
                // caught by the general handler.
                settings.MaxConcurentDownloads = string.IsNullOrEmpty(txtConcurentDownloads.Text) ? 0 : int.Parse(txtConcurentDownloads.Text);

                int? maxConcurentConversions;
                // Examples: an empty box gives 1, and "3" is accepted. "0" or "6" throws a
                // TelmeLinException naming the range 1 to 5, and the window stays open.
                maxConcurentConversions = string.IsNullOrEmpty(txtConcurentConversions.Text) ? DEFAULT_CONCURENT_CONVERSIONS : int.Parse(txtConcurentConversions.Text);
                if (maxConcurentConversions < MIN_CONCURENT_CONVERSIONS || maxConcurentConversions > MAX_CONCURENT_CONVERSIONS)
                {
                    throw new TelmeLinException(string.Format(LocExtension.GetString("InvalidSettingsValue"), LocExtension.GetString("ConcurrentConversionsAmount"), MIN_CONCURENT_CONVERSIONS, MAX_CONCURENT_CONVERSIONS));
                }
                settings.MaxConcurentConversions = maxConcurentConversions.Value;

                int speedLimitStep;
                
                // A speed limit that is empty, non-numeric, zero or negative stores 0. For
                // example, "200" stores 200 and "-5" stores 0.
                if (!String.IsNullOrEmpty(txtMaxDownloadSpeedLimit.Text) && int.TryParse(txtMaxDownloadSpeedLimit.Text, out speedLimitStep))
                {
                    if (speedLimitStep > 0)
                    {
                        settings.MaxDownloadSpeedLimit = speedLimitStep;
                    }
                    else
                    {
                        settings.MaxDownloadSpeedLimit = 0;
                    }
                }
                else
                {
                    settings.MaxDownloadSpeedLimit = 0;
                }

                settings.DownloadURLImmediately = chkDownloadURLImmediately.IsChecked == true;
                settings.ShowSaveConfirmation = chkShowSaveConfirmation.IsChecked == true;

                settings.DefaultCloseAction = (ApplicationSettings.CloseActions)cbCloseButtonSettings.SelectedIndex;
                settings.ProvideUsageInformation = chkMonitorActivity.IsChecked == true;
                settings.ClearFinishedDownloadsOnRestart = chkClearFinishedOnRestart.IsChecked == true;

                // The old value is captured so the event fires only on a real change. When the
                // function is unavailable the value cannot change, so the event never fires.
                bool oldEnableHistoryCatcher = settings.EnableHistoryCatcher;
                if (FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.FlvCatcherIntegration, false, null))
                {
                    settings.EnableHistoryCatcher = chkHistoryCatcher.IsChecked == true;
                }
                if (oldEnableHistoryCatcher != settings.EnableHistoryCatcher && HistoryCatcherSettingsChanged != null)
                {
                    HistoryCatcherSettingsChanged.Invoke(this, new EventArgs());
                }

                // Checked after most values are assigned. If saving without a confirmation dialog
                // is chosen, a default directory is required.
                if (!settings.ShowSaveConfirmation && String.IsNullOrEmpty(settings.DefaultDirectory))
                {
                    throw new TelmeLinException(string.Format(LocExtension.GetString("FlashDefaultFolderRequired"), LocExtension.GetString("ShowSaveConfirmation"), LocExtension.GetString("UseDefaultDirectory")));
                }

                long maxCacheFolderSize;
                // Megabytes are turned back into bytes in a long. For example, 150 stores
                // 157286400. A long lets sizes above 2047 MB be stored without the int overflow
                // they would cause.
                if (long.TryParse(txtCacheFolderSize.Text, out maxCacheFolderSize))
                {
                    settings.MaxCacheFolderSizeBytes = maxCacheFolderSize * 1024 * 1024;
                }
                else
                {
                    throw new TelmeLinException("InvalidMaxCacheFolderSize");
                }
                settings.RestoreDefaultPosition = chkRestorePosition.IsChecked == true;
                settings.DeletionConfirmation = chkDeleteConfirmation.IsChecked == true;

                settings.IntegrateMenuFavoritesOnly = rbIntegrateMenuFavorites.IsChecked == true;

                settings.PlaySoundDownloadCompletion = PlaySoundDownloadCompletion;
                settings.PlaySoundError = PlaySoundError;
                settings.UsePlaySoundDownloadCompletion = chkPlaySoundDownloadCompletion.IsChecked == true;
                settings.ShowNotificationDownloadCompletion = chkShowNotificationDownloadCompletion.IsChecked == true;
                settings.UsePlaySoundError = chkPlaySoundError.IsChecked == true;
                settings.ShowNotificationError = chkShowNotificationError.IsChecked == true;
                settings.ShowNotificationNewRSSDownloads = chkShowNotificationNewRSSDownloads.IsChecked == true;

                // Completed tasks are kept across restarts exactly when finished downloads are not
                // cleared.
                TaskManager.Instance.PersisCompletedTasks = !settings.ClearFinishedDownloadsOnRestart;

                SaveFavoriteProfiles(settings);

                // Settings are saved before the profiles. Both run only after every check above
                // has passed.
                settings.Save();
                ConversionProfileManager.Instance.SaveProfiles();

                LogManager.Instance.Add(new LogItem()
                {
                    Type = LogItemType.Success,
                    Description = LocExtension.GetString("SettingsSaved"),
                    Occured = DateTime.Now
                });

                // Close goes through Window_Closing. There, an invalid feed can still cancel the
                // close after the settings have been saved.
                this.Close();
            }
            catch (TelmeLinException ex)
            {
                // Validation failures land here as warnings, and the window stays open so the user
                // can fix the value.
                logger.TraceException("Problems with saving settings", ex);
                MessageBox.Show(ex.Message, LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // Unexpected errors, such as failed int.Parse calls, show a generic error and are
                // logged at debug level.
                logger.DebugException("Problems with saving settings", ex);
                MessageBox.Show(LocExtension.GetString("UnableToSaveSettings"), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Turns the four proxy fields on or off together, the same way FillProxySettings does.
        /// Nothing is written to the settings here.
        /// </summary>
        private void chkUseProxy_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("chkUseProxy_Click");
            if (chkUseProxy.IsChecked == true)
            {
                txtHttpProxy.IsEnabled = txtPort.IsEnabled = txtProxyUser.IsEnabled = txtPassword.IsEnabled = true;
            }
            else
            {
                txtHttpProxy.IsEnabled = txtPort.IsEnabled = txtProxyUser.IsEnabled = txtPassword.IsEnabled = false;
            }
        }

        /// <summary>
        /// The UI culture changes as soon as a language is picked, before OK, and Cancel does not
        /// undo it here. An item without a string Tag falls back to the installed UI culture.
        /// </summary>
        private void cbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0 && !String.IsNullOrEmpty(((ComboBoxItem)e.AddedItems[0]).Tag as string))
            {
                LocalizationManager.UICulture = new System.Globalization.CultureInfo((string)((ComboBoxItem)e.AddedItems[0]).Tag);
            }
            else
            {
                LocalizationManager.UICulture = System.Globalization.CultureInfo.InstalledUICulture;
            }
        }

        /// <summary>
        /// Checks availability with UI, so the check can inform the user. A new profile gets a
        /// fresh GUID as its Identity and targets TV. Selecting the last item loads it into the
        /// editor.
        /// </summary>
        private void btnNewProfile_Click(object sender, RoutedEventArgs e)
        {
            if (FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.CreateProfiles, true, this))
            {
                profiles.Add(new VideoConversionProfile()
                {
                    Name = LocExtension.GetString("DefaultProfileName"),
                    Identity = Guid.NewGuid().ToString(),
                    TargetDevice = VideoConversionProfile.TargetDevices.TV
                });
                lbProfiles.SelectedIndex = lbProfiles.Items.Count - 1;
            }
        }

        /// <summary>
        /// Removes the selected profile from the view only. The manager's list changes only when OK
        /// succeeds.
        /// </summary>
        private void btnDeleteProfile_Click(object sender, RoutedEventArgs e)
        {
            if (FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.CreateProfiles, true, this))
            {
                if (lbProfiles.SelectedIndex >= 0 && profiles.Count > 0)
                {
                    profiles.RemoveAt(lbProfiles.SelectedIndex);
                }
            }
        }

        /// <summary>
        /// Saves the editor into the selected profile. Validation failures are logged and shown as
        /// warnings instead of being rethrown.
        /// </summary>
        private void btnSaveProfile_Click(object sender, RoutedEventArgs e)
        {
            if (FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.CreateProfiles, true, this))
            {
                try
                {
                    SaveSelectedProfile();
                }
                catch (TelmeLinException ex)
                {
                    LogManager.Instance.Add(new LogItem()
                    {
                        Type = LogItemType.Error,
                        Description = ex.Message,
                        Occured = DateTime.Now,
                        Exception = ex
                    });

                    MessageBox.Show(ex.Message, LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Returns true only when the editor matches the profile. It compares name, device, file
        /// location, quality and volume, plus seven encoding fields taken from the converter
        /// panel's current output. A missing converter counts as unsaved, so Window_Closing will
        /// ask about it. Empty and null file locations count as equal.
        /// </summary>
        private bool CheckProvileSaved(VideoConversionProfile profile)
        {
            ConverterOptions converter = GetConverter(cbTargetDevices.SelectedValue);
            if (converter == null)
            {
                return false; // such situation means that such configration simply cannot be specified
            }

            VideoConversionProfile temp = converter.ConversionProfile(profile.Name);
            return profile.Name == txtProfileName.Text &&
                   profile.TargetDevice == (VideoConversionProfile.TargetDevices)cbTargetDevices.SelectedValue &&
                   (string.IsNullOrEmpty(profile.FileLocation) && string.IsNullOrEmpty(fbProfileFileLocation.Value) || profile.FileLocation == fbProfileFileLocation.Value) &&
                   cbPreferedQuality.SelectedValue != null && profile.PreferedQuality == int.Parse(cbPreferedQuality.SelectedValue.ToString()) &&
                   profile.VolumeLevel == (int)volSlider.Value &&
                   profile.AudioBitrate == temp.AudioBitrate &&
                   profile.AudioCodec == temp.AudioCodec &&
                   profile.FileFormat == temp.FileFormat &&
                   profile.Height == temp.Height &&
                   profile.VideoBitrate == temp.VideoBitrate &&
                   profile.VideoCodec == temp.VideoCodec &&
                   profile.Width == temp.Width;
        }

        /// <summary>
        /// The availability check passes false, so it shows no UI. An unavailable function makes
        /// this a silent no-op. Converter and quality checks throw a TelmeLinException, which
        /// callers show as a warning.
        /// </summary>
        private void SaveSelectedProfile()
        {
            if (FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.CreateProfiles, false, this))
            {
                ConverterOptions converter = GetConverter(cbTargetDevices.SelectedValue);
                if (converter == null)
                {
                    throw new TelmeLinException(LocExtension.GetString("InvalidTargetDeviceSpecified"));
                }
                if (!converter.IsValid)
                {
                    throw new TelmeLinException(LocExtension.GetString("InvalidConversionParametersSpecified"));
                }

                VideoConversionProfile profile = (VideoConversionProfile)lbProfiles.SelectedItem;
                bool isNew = false;
                if (profile == null)
                {
                    return; //it's cannot be
                }
                // The name and target device are written before the directory and quality checks.
                // If one of those checks throws, the profile keeps these two new values.
                profile.Name = txtProfileName.Text;
                profile.TargetDevice = (VideoConversionProfile.TargetDevices)cbTargetDevices.SelectedValue;
                CheckDirectory(fbProfileFileLocation.Value);
                profile.FileLocation = fbProfileFileLocation.Value;

                if (cbPreferedQuality.SelectedValue == null)
                {
                    throw new TelmeLinException(LocExtension.GetString("InvalidQualitySpecified"));
                }                
                profile.PreferedQuality = int.Parse(cbPreferedQuality.SelectedValue.ToString());
                profile.VolumeLevel = (int)volSlider.Value;
                

                if (converter != null)
                {
                    // The converter panel builds a profile from its current UI values, using the
                    // editor's name. The fields below are copied from that profile.
                    VideoConversionProfile temp = converter.ConversionProfile(profile.Name);

                    if (profile != null && temp != null)
                    {
                        profile.AudioBitrate = temp.AudioBitrate;
                        profile.AudioCodec = temp.AudioCodec;
                        profile.AudioSampleRate = temp.AudioSampleRate;
                        profile.FileFormat = temp.FileFormat;
                        profile.Height = temp.Height;
                        // The name is replaced by the one the converter returns, after having been
                        // set from the text box above.
                        profile.Name = temp.Name;
                        profile.VideoBitrate = temp.VideoBitrate;
                        profile.VideoCodec = temp.VideoCodec;
                        profile.Width = temp.Width;
                        // Every save stamps the current local time as the creation date.
                        profile.CreationDate = DateTime.Now;

                        profile.WatermarkLogo = temp.WatermarkLogo;
                        profile.WatermarkPosition = temp.WatermarkPosition;
                        profile.WatermarkText = temp.WatermarkText;
                        profile.WatermarkTextPosition = temp.WatermarkTextPosition;
                        profile.Deinterlace = temp.Deinterlace;
                        profile.UseMotionEstimation = temp.UseMotionEstimation;
                        profile.CropArea = temp.CropArea;
                        profile.TwoPassEncoding = temp.TwoPassEncoding;
                        profile.PreferedStreamType = temp.PreferedStreamType;
                        profile.Preset = temp.Preset;
                        profile.TryOriginal = temp.TryOriginal;
                    }
                }

                if (isNew)
                {
                    lbProfiles.SelectedIndex = lbProfiles.Items.Count - 1;
                }
            }
        }

        /// <summary>
        /// Null or empty paths are accepted. Only a non-empty path that does not exist throws.
        /// </summary>
        private void CheckDirectory(string dir)
        {
            if (!String.IsNullOrEmpty(dir))
            {
                if (!Directory.Exists(dir))
                {
                    throw new TelmeLinException(string.Format(LocExtension.GetString("SpecifiedPathNotExists"), dir));
                }
            }
        }

        /// <summary>
        /// The parameters panel is hidden when nothing is selected. Setting
        /// cbTargetDevices.SelectedValue can raise cbTargetDevices_SelectionChanged, which calls
        /// SetUI(null). The SetUI(profile) call below runs after that, so the profile's own values
        /// win.
        /// </summary>
        private void lbProfiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ProfileParameters.Visibility = (lbProfiles.SelectedIndex >= 0) ? Visibility.Visible : Visibility.Hidden;
            if (lbProfiles.SelectedIndex >= 0)
            {
                VideoConversionProfile profile = (VideoConversionProfile)lbProfiles.Items[lbProfiles.SelectedIndex];
                txtProfileName.Text = profile.Name;
                fbProfileFileLocation.Value = profile.FileLocation;
                volSlider.Value = profile.VolumeLevel;

                cbTargetDevices.SelectedValue = profile.TargetDevice;

                cbPreferedQuality.SelectedValue = profile.PreferedQuality;

                ConverterOptions converter = GetConverter(profile.TargetDevice);
                converter.SetUI(profile);
            }
        }

        /// <summary>
        /// Hides every converter panel, then shows only the one matching the chosen device's Tag.
        /// That panel gets SetUI(null).
        /// </summary>
        private void cbTargetDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (UIElement child in stackCodec.Children)
            {
                child.Visibility = Visibility.Hidden;
            }
            if (cbTargetDevices.SelectedIndex >= 0)
            {
                ConverterOptions converter = GetConverter(((ComboBoxItem)cbTargetDevices.Items[cbTargetDevices.SelectedIndex]).Tag);
                converter.Visibility = Visibility.Visible;
                converter.SetUI(null);
            }
        }

        #region Converters

        /// <summary>
        /// Turns a device enum value into its member name and finds the panel registered under that
        /// name. For example, TargetDevices.TV looks up the element registered as "TV". A null
        /// value returns null.
        /// </summary>
        private ConverterOptions GetConverter(object targetDevice)
        {
            if (targetDevice != null)
            {
                return (ConverterOptions)stackCodec.FindName(Enum.GetName(typeof(VideoConversionProfile.TargetDevices), targetDevice));
            }
            return null;
        }

        /// <summary>
        /// A converter without a name is named after its target device. Registering the name in
        /// stackCodec's name scope is what lets GetConverter find it. If the name is already
        /// registered, this converter is not added and the combo gets no new item.
        /// </summary>
        private void AddNewConverter(ConverterOptions converter)
        {
            if (String.IsNullOrEmpty(converter.Name))
            {
                converter.Name = Enum.GetName(typeof(VideoConversionProfile.TargetDevices), converter.TargetDevice);
            }

            if (stackCodec.FindName(converter.Name) == null)
            {
                cbTargetDevices.Items.Add(new ComboBoxItem() { Tag = converter.TargetDevice, Content = converter.Name });

                converter.Visibility = Visibility.Hidden;
                stackCodec.Children.Add(converter);
                stackCodec.RegisterName(converter.Name, converter);
            }
        }

        #endregion Converters

        /// <summary>
        /// Selecting a gated tab runs its availability check with UI. On a refusal, the tab is
        /// disabled and the previous tab is selected again, or the first tab if there was none.
        /// Once disabled, the tab is not checked again. Selecting the Integration tab tries both
        /// logins each time.
        /// </summary>
        private void settingsTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TabItem item = (TabItem)settingsTabs.SelectedItem;
            if (item != null)
            {
                string tag = item.Tag as string;
                // The tabs are told apart by their Tag strings, so the XAML Tag values must match
                // these literals exactly.
                if ((tag == "Connections") && item.IsEnabled)
                {
                    if (!FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.CustomProxySettings, true, this))
                    {
                        e.Handled = true;
                        item.IsEnabled = false;

                        if (e.RemovedItems.Count > 0)
                        {
                            // Selecting the previous tab again raises this handler once more, this
                            // time for an item that has already passed.
                            settingsTabs.SelectedItem = e.RemovedItems[0];
                        }
                        else
                        {
                            settingsTabs.SelectedIndex = 0; //i.e. general
                        }
                        return;
                    }
                }
                else if ((tag == "OutputProfiles") && item.IsEnabled)
                {
                    if (!FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.OutputProfiles, true, this)) //i.e. output profiles
                    {
                        e.Handled = true;
                        item.IsEnabled = false;

                        if (e.RemovedItems.Count > 0)
                        {
                            settingsTabs.SelectedItem = e.RemovedItems[0];
                        }
                        else
                        {
                            settingsTabs.SelectedIndex = 0; //i.e. general
                        }
                        return;
                    }
                }
                else if (tag == "Scheduler" && item.IsEnabled)
                {
                    if (!FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.DownloadScheduler, true, this))
                    {
                        e.Handled = true;
                        item.IsEnabled = false;

                        if (e.RemovedItems.Count > 0)
                        {
                            settingsTabs.SelectedItem = e.RemovedItems[0];
                        }
                        else
                        {
                            settingsTabs.SelectedIndex = 0; //i.e. general
                        }
                        return;
                    }
                }
                else if (tag == "Rss" && item.IsEnabled)
                {
                    if (!FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.RssSupportIntegration, true, this))
                    {
                        e.Handled = true;
                        item.IsEnabled = false;

                        if (e.RemovedItems.Count > 0)
                        {
                            settingsTabs.SelectedItem = e.RemovedItems[0];
                        }
                        else
                        {
                            settingsTabs.SelectedIndex = 0; //i.e. general
                        }
                        return;
                    }
                }
                else if (tag == "Integration" && item.IsEnabled)
                {
                    // The wait cursor covers the login calls, which run on the UI thread. finally
                    // restores the cursor even if a login throws.
                    this.Cursor = Cursors.Wait;
                    try
                    {
                        YouTubeLogin();
                        MegaVideoLogin();
                    }
                    finally
                    {
                        this.Cursor = Cursors.Arrow;
                    }
                }
            }
        }
        
        /// <summary>
        /// While tasks are active, the user chooses: Yes suspends the task manager, stops the
        /// active tasks, clears the cache and resumes; No clears without stopping anything; Cancel
        /// does nothing. With no active tasks the cache is cleared at once.
        /// </summary>
        private void btnClearCache_Click(object sender, RoutedEventArgs e)
        {
            TaskManager taskManager = TaskManager.Instance;
            if (taskManager.IsActive)
            {
                var res = MessageBox.Show(LocExtension.GetString("ClearCacheConfirmation"), LocExtension.GetString("ApplicationName"), MessageBoxButton.YesNoCancel);
                if (res == MessageBoxResult.Yes)
                {
                    taskManager.Suspend();
                    taskManager.StopAllActiveTasks();
                    VideoCache.Instance.ClearCache();
                    taskManager.Resume();
                }
                else if (res == MessageBoxResult.No)
                {
                    VideoCache.Instance.ClearCache();
                }
            }
            else
            {
                VideoCache.Instance.ClearCache();
            }
        }

        #region Feeds

        /// <summary>
        /// Feed creation and its availability check live in CreateNewFeed.
        /// </summary>
        private void btnNewFeed_Click(object sender, RoutedEventArgs e)
        {
            CreateNewFeed();
        }

        /// <summary>
        /// Removes the feed from the view only. This handler does not call
        /// FeedsManager.Instance.Save.
        /// </summary>
        private void btnDeleteFeed_Click(object sender, RoutedEventArgs e)
        {
            if (FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.RssSupportIntegration, true, this))
            {
                if (lbFeeds.SelectedIndex >= 0 && feeds.Count > 0)
                {
                    feeds.RemoveAt(lbFeeds.SelectedIndex);
                }
            }
        }

        private void btnSaveFeed_Click(object sender, RoutedEventArgs e)
        {
            if (FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.RssSupportIntegration, true, this))
            {
                try
                {
                    // With no feed selected, saving creates a new feed from the form. SaveFeed
                    // runs before Add, so a validation failure leaves nothing added; the feeds are
                    // saved again once the new one is in the list.
                    if (lbFeeds.Items.Count == 0 || lbFeeds.SelectedItem == null)
                    {
                        // The new feed takes the first profile currently in the output-format
                        // list, or null when that list is empty.
                        string identity = cbFeedOutputFormat.Items.Count > 0 ? ((VideoConversionProfile)cbFeedOutputFormat.Items[0]).Identity : null;
                        FeedDescription feed = new FeedDescription()
                        {
                            Name = LocExtension.GetString("DefaultFeedName"),
                            AutoDownload = false,
                            ConversionProfileIdentity = identity
                        };

                        SaveFeed(feed);
                        feeds.Add(feed);
                        FeedsManager.Instance.Save();

                        lbFeeds.SelectedIndex = lbFeeds.Items.Count - 1;
                    }
                    else
                    {
                        SaveFeed((FeedDescription)lbFeeds.SelectedItem);
                    }
                }
                catch (TelmeLinException ex)
                {
                    LogManager.Instance.Add(new LogItem()
                    {
                        Type = LogItemType.Error,
                        Description = ex.Message,
                        Occured = DateTime.Now,
                        Exception = ex
                    });

                    MessageBox.Show(ex.Message, LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Adds a placeholder feed with the default name and no URL. Selecting it raises
        /// lbFeeds_SelectionChanged, which first checks the feed that was selected before. Until it
        /// is saved, ValidateAllFeeds will flag this feed because it has no location.
        /// </summary>
        private void CreateNewFeed()
        {
            if (FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.RssSupportIntegration, true, this))
            {
                string identity = cbFeedOutputFormat.Items.Count > 0 ? ((VideoConversionProfile)cbFeedOutputFormat.Items[0]).Identity : null;
                feeds.Add(new FeedDescription()
                {
                    Name = LocExtension.GetString("DefaultFeedName"),
                    AutoDownload = false,
                    ConversionProfileIdentity = identity
                });
                lbFeeds.SelectedIndex = lbFeeds.Items.Count - 1;
            }
        }

        /// <summary>
        /// Before loading the new selection, this offers to save unsaved edits to the feed being
        /// left. The editor still shows that feed's values at this point. The feeds.Contains test
        /// skips the prompt when the feed being left was just deleted.
        /// </summary>
        private void lbFeeds_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.RemovedItems != null && e.RemovedItems.Count > 0 && feeds.Contains((e.RemovedItems[0])))
            {
                if (false == CheckFeedSaved(((FeedDescription)e.RemovedItems[0])))
                {
                    if (MessageBox.Show(LocExtension.GetString("NotSavedWarning"), LocExtension.GetString("ApplicationName"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        try
                        {
                            SaveFeed(((FeedDescription)e.RemovedItems[0]));
                        }
                        catch (TelmeLinException ex)
                        {
                            MessageBox.Show(ex.Message, LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }
            }

            if (lbFeeds.SelectedIndex >= 0)
            {
                FeedDescription feed = (FeedDescription)lbFeeds.Items[lbFeeds.SelectedIndex];
                txtFeedName.Text = feed.Name;
                fbFeedFileLocation.Value = feed.DefaultLocation;
                txtFeedURL.Text = (feed.Location != null) ? feed.Location.URL : null;
                dpRssDownloadSince.SelectedDate = feed.DownloadSince;

                VideoConversionProfile outputProfile = null;
                // The profile is looked up in the simple, advanced and favorites lists, in that
                // order. Setting cbFeedOutputType's index can raise
                // cbFeedOutputType_SelectionChanged, which swaps the format list before the
                // profile is selected below.
                if (!string.IsNullOrEmpty(feed.ConversionProfileIdentity))
                {
                    ConversionProfileManager conversionProfileManager = ConversionProfileManager.Instance;

                    outputProfile = conversionProfileManager.SimpleProfiles.FirstOrDefault(vcp => vcp.Identity == feed.ConversionProfileIdentity);
                    if (outputProfile != null)
                    {
                        cbFeedOutputType.SelectedIndex = 0;
                    }
                    else
                    {
                        outputProfile = conversionProfileManager.AdvancedProfiles.FirstOrDefault(vcp => vcp.Identity == feed.ConversionProfileIdentity);
                        if (outputProfile != null)
                        {
                            cbFeedOutputType.SelectedIndex = 1;
                        }
                        else
                        {
                            outputProfile = conversionProfileManager.FavoritesProfiles.FirstOrDefault(vcp => vcp.Identity == feed.ConversionProfileIdentity);
                            if (outputProfile != null)
                            {
                                cbFeedOutputType.SelectedIndex = 2;
                            }
                        }
                    }
                }
                // If no list holds the identity, outputProfile is null and the format selection is
                // cleared.
                cbFeedOutputFormat.SelectedItem = outputProfile;

                chkAutoDownloadFeed.IsChecked = feed.AutoDownload;
            }
        }

        /// <summary>
        /// A feed whose Location is null is always reported as unsaved, because of the null test in
        /// the middle of the chain.
        /// </summary>
        private bool CheckFeedSaved(FeedDescription feed)
        {
            return feed.Name == txtFeedName.Text &&
                    feed.DefaultLocation == fbFeedFileLocation.Value &&
                    feed.Location != null && feed.Location.URL == txtFeedURL.Text &&
                    feed.DownloadSince == dpRssDownloadSince.SelectedDate &&
                    feed.ConversionProfileIdentity == FeedOutputProfileIdentity &&
                    feed.AutoDownload == (chkAutoDownloadFeed.IsChecked == true);
        }

        /// <summary>
        /// Identity of the selected output-format profile, or null when nothing is selected or the
        /// item is not a profile.
        /// </summary>
        private string FeedOutputProfileIdentity
        {
            get
            {
                return (cbFeedOutputFormat.SelectedItem as VideoConversionProfile) != null ?
                       ((VideoConversionProfile)cbFeedOutputFormat.SelectedItem).Identity :
                       null;
            }
        }

        /// <summary>
        /// A name and a URL are always required. Auto-download feeds also need a default folder and
        /// a profile identity. The inner AutoDownload test repeats the outer one, so the condition
        /// reduces to !AutoDownload || (folder &amp;&amp; profile).
        /// </summary>
        private bool ValidateFeed(FeedDescription feed)
        {
            return
                !string.IsNullOrEmpty(feed.Name) &&
                feed.Location != null &&
                !string.IsNullOrEmpty(feed.Location.URL) &&
                (
                    !feed.AutoDownload ||
                    (
                        feed.AutoDownload &&
                        !string.IsNullOrEmpty(feed.DefaultLocation) &&
                        !string.IsNullOrEmpty(feed.ConversionProfileIdentity)
                    )
                );
        }

        /// <summary>
        /// Checks every feed instead of stopping at the first bad one, so one warning is shown for
        /// each invalid feed.
        /// </summary>
        private bool ValidateAllFeeds()
        {
            bool validated = true;
            foreach (FeedDescription feed in lbFeeds.Items)
            {
                if (!ValidateFeed(feed))
                {
                    MessageBox.Show(string.Format(LocExtension.GetString("FeedInvalid"), feed.Name), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    validated = false;
                }
            }

            return validated;
        }

        /// <summary>
        /// Copies the editor into the feed before its checks run, so a check that throws leaves the
        /// name, folder, URL and date already changed in memory. A failed final ValidateFeed shows
        /// a warning and returns without throwing, and without saving.
        /// </summary>
        private void SaveFeed(FeedDescription feed)
        {
            if (FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.RssSupportIntegration, false, this))
            {
                if (feed == null)
                {
                    return;
                }

                feed.Name = txtFeedName.Text;
                CheckDirectory(fbFeedFileLocation.Value);
                feed.DefaultLocation = fbFeedFileLocation.Value;
                // The location object is built from the text before the URL checks below.
                feed.Location = new ResourceLocation(txtFeedURL.Text);
                feed.DownloadSince = dpRssDownloadSince.SelectedDate;

                if (String.IsNullOrEmpty(txtFeedURL.Text))
                {
                    throw new TelmeLinException(LocExtension.GetString("UrlParamRequired"));
                }

                if (!Regex.IsMatch(txtFeedURL.Text, URL_EXP))
                {
                    throw new TelmeLinException(LocExtension.GetString("InvalidRssURL"));
                }

                if (cbFeedOutputFormat.SelectedItem == null)
                {
                    throw new TelmeLinException(LocExtension.GetString("NoConversionProfileSpecified"));
                }
                
                feed.ConversionProfileIdentity = ((VideoConversionProfile)cbFeedOutputFormat.SelectedItem).Identity;
                feed.AutoDownload = chkAutoDownloadFeed.IsChecked == true;

                if (feed.AutoDownload && String.IsNullOrEmpty(fbFeedFileLocation.Value))
                {
                    throw new TelmeLinException(LocExtension.GetString("DownloadFeedAutomaticallyError"));
                }

                if (!ValidateFeed(feed))
                {
                    MessageBox.Show(string.Format(LocExtension.GetString("FeedInvalid"), feed.Name), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }                
                
                FeedsManager.Instance.Save();
            }
        }

        /// <summary>
        /// Looks for unsaved edits only when no earlier handler has cancelled the close. Both
        /// availability checks pass false, so they show no UI. One prompt covers the feed and the
        /// profile. On Yes, a TelmeLinException cancels the close, while other errors are logged
        /// and the close goes on. On No, the edits are dropped.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            bool isFeedChangedNotSaved = false;
            bool isProfileChangedNotSaved = false;
            if (e.Cancel == false)
            {
                isFeedChangedNotSaved = (lbFeeds.SelectedIndex >= 0 && FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.RssSupportIntegration, false, this) && false == CheckFeedSaved((FeedDescription)lbFeeds.SelectedItem));
                isProfileChangedNotSaved = (lbProfiles.SelectedIndex >= 0 && FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.OutputProfiles, false, this) && false == CheckProvileSaved((VideoConversionProfile)lbProfiles.SelectedItem));
                if (isFeedChangedNotSaved || isProfileChangedNotSaved)
                {
                    if (MessageBox.Show(LocExtension.GetString("NotSavedWarning"), LocExtension.GetString("ApplicationName"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        try
                        {
                            if (isFeedChangedNotSaved)
                            {
                                SaveFeed((FeedDescription)lbFeeds.SelectedItem);
                            }
                            if (isProfileChangedNotSaved)
                            {
                                SaveSelectedProfile();
                            }
                        }
                        catch (TelmeLinException ex)
                        {
                            e.Cancel = true;
                            MessageBox.Show(ex.Message, LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        catch (Exception ex)
                        {
                            LogManager.Instance.Add(new LogItem()
                            {
                                Type = LogItemType.Error,
                                Description = ex.Message,
                                Occured = DateTime.Now,
                                Exception = ex
                            });
                        }
                    }
                }
            }
            
            // Runs even when the close was already cancelled. Any invalid feed keeps the window
            // open, including a close started by btnOK_Click.
            e.Cancel = e.Cancel || !ValidateAllFeeds();
        }
        #endregion Feeds

        /// <summary>
        /// Tests the unsaved values in the proxy fields, not the stored settings. A non-numeric
        /// port leaves ProxyPort unset. An exception counts as a failed test.
        /// </summary>
        private void btnTestProxy_Click(object sender, RoutedEventArgs e)
        {
            HttpFtpProtocolParametersSettingsProxy proxyParams = new HttpFtpProtocolParametersSettingsProxy();
            proxyParams.UseProxy = chkUseProxy.IsChecked == true;
            proxyParams.ProxyAddress = txtHttpProxy.Text;
            int port;
            if (int.TryParse(txtPort.Text, out port))
            {
                proxyParams.ProxyPort = port;
            }
            proxyParams.ProxyUserName = txtProxyUser.Text;
            proxyParams.ProxyPassword = txtPassword.Text;

            try
            {
                HttpTestProtocolProvider downloader = new HttpTestProtocolProvider(proxyParams);
                if (downloader.TestProxy())
                {
                    MessageBox.Show(LocExtension.GetString("ProxyTestSuccess"), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(LocExtension.GetString("ProxyTestFailed"), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                logger.TraceException("Proxy check error", ex);
                MessageBox.Show(LocExtension.GetString("ProxyTestFailed"), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion Event Handlers

        #region Integration
        /// <summary>
        /// Each integration option is created and placed in its tab. Each one logs and swallows its
        /// own errors.
        /// </summary>
        private void FillIntegrationOptions()
        {
            InitYouTubeIntegrationOption();
            InitFacebookIntegrationOption();
            InitMegavideoIntegrationOption();
        }

        /// <summary>
        /// Logs in only when the connection is ready and the user is not already logged in, so
        /// selecting the tab again does not log in twice.
        /// </summary>
        private void MegaVideoLogin()
        {
            if (itegrationOptionMegaVideo.IsConnectionReady && !itegrationOptionMegaVideo.IsLoggedIn)
            {
                itegrationOptionMegaVideo.LogIn();
            }
        }

        private void YouTubeLogin()
        {
            if (!itegrationOptionYouTube.IsLoggedIn && itegrationOptionYouTube.IsConnectionReady)
            {
                itegrationOptionYouTube.LogIn();
            }
        }

        /// <summary>
        /// A new option control is built on every call. When settings already hold one, the new
        /// control is built from its ItegrationSettings and replaces the dictionary entry, so the
        /// dictionary holds the control shown in this window.
        /// </summary>
        private void InitMegavideoIntegrationOption()
        {
            var settings = ApplicationSettings.Instance;
            string megavIntOptionIdentity = typeof(MegaVideoIntegrationOption).Name;
            try
            {
                if (!settings.IntegrationOptions.ContainsKey(megavIntOptionIdentity))
                {
                    itegrationOptionMegaVideo = new MegaVideoIntegrationOption();
                    settings.IntegrationOptions.Add(megavIntOptionIdentity, itegrationOptionMegaVideo);
                }
                else
                {
                    MegaVideoIntegrationOption tempOption = (MegaVideoIntegrationOption)settings.IntegrationOptions[megavIntOptionIdentity];
                    itegrationOptionMegaVideo = new MegaVideoIntegrationOption(tempOption.ItegrationSettings);
                    settings.IntegrationOptions[megavIntOptionIdentity] = itegrationOptionMegaVideo;
                }
                itegrationOptionMegaVideo.SyncState();

                tabIntegrationMegavideo.Content = null;// clean up any existing contents
                tabIntegrationMegavideo.Content = itegrationOptionMegaVideo;
            }
            catch (Exception ex)
            {
                // A failure is logged at debug level only, and the tab keeps whatever content it
                // had before the failing step.
                logger.DebugException("InitMegavideoIntegrationOption error", ex);
            }
        }

        /// <summary>
        /// Same create-or-rebuild sequence as the method above, stored in the
        /// itegrationOptionYouTube field.
        /// </summary>
        private void InitYouTubeIntegrationOption()
        {
            var settings = ApplicationSettings.Instance;
            string youTubeIntOptionIdentity = typeof(YouTubeIntegrationOption).Name;
            try
            {
                if (!settings.IntegrationOptions.ContainsKey(youTubeIntOptionIdentity))
                {
                    itegrationOptionYouTube = new YouTubeIntegrationOption();
                    settings.IntegrationOptions.Add(youTubeIntOptionIdentity, itegrationOptionYouTube);
                }
                else
                {
                    YouTubeIntegrationOption tempOption = (YouTubeIntegrationOption)settings.IntegrationOptions[youTubeIntOptionIdentity];
                    itegrationOptionYouTube = new YouTubeIntegrationOption(tempOption.ItegrationSettings);
                    settings.IntegrationOptions[youTubeIntOptionIdentity] = itegrationOptionYouTube;
                }
                itegrationOptionYouTube.SyncState();

                tabIntegrationYoutube.Content = null;// clean up any existing contents
                tabIntegrationYoutube.Content = itegrationOptionYouTube;
            }
            catch (Exception ex)
            {
                logger.DebugException("InitYouTubeIntegrationOption error", ex);
            }
        }

        /// <summary>
        /// Same sequence again, but the option is kept only in a local variable, since no login
        /// method uses it.
        /// </summary>
        private void InitFacebookIntegrationOption()
        {
            var settings = ApplicationSettings.Instance;
            string facebookOptionIdentity = typeof(FacebookIntegrationOption).Name;

            try
            {
                FacebookIntegrationOption itegrationOption;
                if (!settings.IntegrationOptions.ContainsKey(facebookOptionIdentity))
                {
                    itegrationOption = new FacebookIntegrationOption();
                    settings.IntegrationOptions.Add(facebookOptionIdentity, itegrationOption);
                }
                else
                {
                    FacebookIntegrationOption tempOption = (FacebookIntegrationOption)settings.IntegrationOptions[facebookOptionIdentity];
                    itegrationOption = new FacebookIntegrationOption(tempOption.ItegrationSettings);
                    settings.IntegrationOptions[facebookOptionIdentity] = itegrationOption;
                }
                itegrationOption.SyncState();

                tabIntegrationFacebook.Content = null;// clean up any existing contents
                tabIntegrationFacebook.Content = itegrationOption;
            }
            catch (Exception ex)
            {
                logger.DebugException("InitFacebookIntegrationOption error", ex);
            }
        }
        #endregion Integration

        #region drag and drop

        /// <summary>
        /// When a dragged profile leaves the favorites list, it is removed from the bound
        /// collection. Dragging a favorite out of the list therefore deletes it.
        /// </summary>
        private void lbFavoriteProfiles_DragLeave(object sender, DragEventArgs e)
        {
            ListBox senderListBox = (ListBox)sender;
            VideoConversionProfile result = e.Data.GetData(typeof(VideoConversionProfile)) as VideoConversionProfile;
            if (result != null)
            {
                ((IList)senderListBox.ItemsSource).Remove(result);
            }
        }

        private void lbFavoriteProfiles_Drop(object sender, DragEventArgs e)
        {
            ListBox senderListBox = (ListBox)sender;
            VideoConversionProfile result = e.Data.GetData(typeof(VideoConversionProfile)) as VideoConversionProfile;
            IList resultItems = (IList)senderListBox.ItemsSource;
            // Data that is not a profile and duplicates are ignored. Dropping on an item inserts
            // before it; dropping on empty space appends.
            if (result != null && !resultItems.Contains(result))
            {
                // The drop point, relative to the list box, picks the item to insert before.
                Point dropPoint = e.GetPosition(senderListBox);
                object resultData = GetDataFromListBox(senderListBox, dropPoint);
                if (resultData != null)
                {
                    int index = senderListBox.Items.IndexOf(resultData);
                    resultItems.Insert(index, result);
                }
                else
                {
                    resultItems.Add(result);
                }
            }
        }

        /// <summary>
        /// Selects the item under the cursor, then starts a drag carrying the profile object.
        /// DoDragDrop blocks until the drag ends. This list itself is never changed by the drag,
        /// although Move is offered.
        /// </summary>
        private void lbProfiles_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ListBox senderListBox = (ListBox)sender;
            Point selectedPoint = e.GetPosition(senderListBox);
            object resultData = GetDataFromListBox(senderListBox, selectedPoint);
            if (resultData != null)
            {
                senderListBox.SelectedItem = resultData;
                DragDrop.DoDragDrop(senderListBox, resultData, DragDropEffects.Move);
            }
        }

        /// <summary>
        /// Hit-tests the point, then walks up the visual tree until ItemFromContainer stops
        /// returning UnsetValue, which means an item container was reached. It returns null for a
        /// miss or when the walk reaches the list box itself, such as a click on empty space.
        /// </summary>
        private static object GetDataFromListBox(ListBox source, Point point)
        {
            UIElement element = source.InputHitTest(point) as UIElement;
            if (element != null)
            {
                object data = DependencyProperty.UnsetValue;
                while (data == DependencyProperty.UnsetValue)
                {
                    data = source.ItemContainerGenerator.ItemFromContainer(element);
                    if (data == DependencyProperty.UnsetValue)
                    {
                        element = VisualTreeHelper.GetParent(element) as UIElement;
                    }
                    if (element == source)
                    {
                        return null;
                    }
                }
                if (data != DependencyProperty.UnsetValue)
                {
                    return data;
                }
            }
            return null;
        }

        /// <summary>
        /// Same drag start as the profile list. Dropping outside the list ends in the DragLeave
        /// removal above.
        /// </summary>
        private void lbFavoriteProfiles_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ListBox senderListBox = (ListBox)sender;
            Point selectedPoint = e.GetPosition(senderListBox);
            object resultData = GetDataFromListBox(senderListBox, selectedPoint);
            if (resultData != null)
            {
                senderListBox.SelectedItem = resultData;
                DragDrop.DoDragDrop(senderListBox, resultData, DragDropEffects.Move);
            }
        }

        /// <summary>
        /// The availability check, with UI, runs for every key before the Delete test. Delete
        /// removes the selected profile from the view only.
        /// </summary>
        private void lbProfiles_KeyDown(object sender, KeyEventArgs e)
        {
            if (FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.CreateProfiles, true, this))
            {
                if (e.Key == Key.Delete)
                {
                    if (lbProfiles.SelectedIndex >= 0 && profiles.Count > 0)
                    {
                        profiles.RemoveAt(lbProfiles.SelectedIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Delete removes the selected favorite from the bound collection immediately.
        /// </summary>
        private void lbFavoriteProfiles_KeyDown(object sender, KeyEventArgs e)
        {
            ListBox senderListBox = (ListBox)sender;
            if (e.Key == Key.Delete && senderListBox.SelectedItem != null)
            {                
                ((IList)senderListBox.ItemsSource).Remove(senderListBox.SelectedItem);
            }
        }

        #endregion drag and drop

        #region Feed Output Profiles
        
        /// <summary>
        /// The chosen item's Tag names the profile list the output-format combo should use.
        /// </summary>
        private void cbFeedOutputType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems != null && e.AddedItems.Count > 0)
            {
                string profileListName = ((ComboBoxItem)e.AddedItems[0]).Tag as string;
                ChangeConversionProfiles(profileListName);
            }
        }

        /// <summary>
        /// "Simple" preselects the profile whose identity equals
        /// FeedsManager.DefaultConversionProfileIdentity. The other lists select their first entry.
        /// The null check on cbFeedOutputFormat covers calls made before the format combo box
        /// exists.
        /// </summary>
        private void ChangeConversionProfiles(string profileListName)
        {
            IList<VideoConversionProfile> profileList = null;
            VideoConversionProfile preselectedProfile = null;
            switch (profileListName)
            {
                case "Simple":
                    profileList = ConversionProfileManager.Instance.SimpleProfiles;
                    preselectedProfile = ConversionProfileManager.Instance.SimpleProfiles.FirstOrDefault(vcp => vcp.Identity == FeedsManager.DefaultConversionProfileIdentity);
                    break;
                case "Advanced":
                    profileList = ConversionProfileManager.Instance.AdvancedProfiles;
                    break;
                case "Favorites":
                    profileList = ConversionProfileManager.Instance.FavoritesProfiles;
                    break;
            }

            if (cbFeedOutputFormat != null)
            {
                cbFeedOutputFormat.ItemsSource = profileList;
                if (preselectedProfile != null)
                {
                    cbFeedOutputFormat.SelectedItem = preselectedProfile;
                }
                else if (profileList.Count > 0)
                {
                    cbFeedOutputFormat.SelectedIndex = 0;
                }
            }
        }
        #endregion Feed Output Profiles

        /// <summary>
        /// Read by bindings once, when DataContext is set in the constructor. These properties do
        /// not notify on change.
        /// </summary>
        public IList<string> SoundItems { get; set; }

        /// <summary>
        /// Index into SoundManager.Instance.SystemSounds for the download-complete sound. It is
        /// copied to and from the settings by FillSettingsUI and btnOK_Click.
        /// </summary>
        public int PlaySoundDownloadCompletion { get; set; }

        public int PlaySoundError { get; set; }

        /// <summary>
        /// Plays the sound at the chosen index right away, whether or not the checkbox is ticked.
        /// </summary>
        private void btnPlayDownloadCompletionSound_Click(object sender, RoutedEventArgs e)
        {
            SoundManager.Instance.SystemSounds[PlaySoundDownloadCompletion].Play();
        }

        private void btnPlayErrorSound_Click(object sender, RoutedEventArgs e)
        {
            SoundManager.Instance.SystemSounds[PlaySoundError].Play();
        }
    }
}
