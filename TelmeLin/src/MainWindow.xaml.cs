using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Shell;
using System.Windows.Threading;
using EvvezoBackMessages;
using Microsoft.Win32;
using TelmeLin.UI;
using VD.Core;
using VD.Core.Common;
using VD.Core.Feeds;
using VD.Core.Settings;
using VD.Core.Tasks;
using VD.Core.Video;
using VD.Core.VideoCaching;
using VD.Core.VideoConversion;
using WPFLocalization;
using TcpListener = TelmeLin.Proxy.Extension.TcpListener;

namespace TelmeLin
{
    /// <summary>
    /// The main window: hosts the panels and wires their events to the core and to each other.
    /// </summary>
    public partial class MainWindow : Window
    {
        private const string RUN_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";

        private readonly ApplicationSettings settings = ApplicationSettings.Instance;
        private readonly System.Windows.Forms.NotifyIcon trayIcon = new System.Windows.Forms.NotifyIcon();
        private readonly DispatcherTimer clipboardTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private TcpListener historyCatcher;
        private string lastClipboardText;
        private bool exiting;

        public MainWindow()
        {
            InitializeComponent();
            if (settings.RestoreDefaultPosition)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            trayIcon.Icon = System.Drawing.SystemIcons.Application;
            trayIcon.Text = LocExtension.GetString("ApplicationName");
            trayIcon.DoubleClick += (s, e) => { Show(); WindowState = WindowState.Normal; Activate(); };
            trayIcon.ContextMenu = new System.Windows.Forms.ContextMenu(new[] { new System.Windows.Forms.MenuItem(LocExtension.GetString("Exit"), (s, e) => Exit()) });

            downloadPanel.ConversionProfiles = ConversionProfileManager.Instance.AdvancedProfiles;
            historyPanel.ConversionProfile = DefaultProfile;
            historyPanel.SetItems(VideoCache.Instance.History);
            historyPanel.DownloadProc = url => Download(url, true, null, null, null, false);
            historyPanel.NavigateProc = OpenBrowser;

            downloadPanel.Download += Panel_Download;
            searchPanel.Download += Panel_Download;
            rssPanel.Download += Panel_Download;
            downloadPanel.Redownload += (s, e) => Download(e.Task.VideoPageURL, false, Path.GetDirectoryName(e.Task.SpecifiedTargetFile), e.ConversionProfile, null, false);
            searchPanel.BatchDownload += SearchPanel_BatchDownload;
            downloadPanel.AddToDVD += (s, e) => burnerPanel.AddFile(e.FileName);
            historyPanel.AddToDVD += (s, e) => burnerPanel.AddFile(e.FileName);
            searchPanel.Play += Panel_Play;
            rssPanel.Play += Panel_Play;
            searchPanel.Browse += (s, e) => OpenBrowser(e.Url);
            rssPanel.Browse += (s, e) => OpenBrowser(e.Url);
            searchPanel.AddFeeds += (s, e) => FeedsManager.Instance.AddFeeds(e.FeedInfos, e.SearchName, e.AutoDownload);
            rssPanel.NewDownloadTasks += RssPanel_NewDownloadTasks;
            historyPanel.OpenSettings += (s, e) => OpenSettings(e.Value);
            rssPanel.OpenSettings += (s, e) => OpenSettings(e.Value);
            downloadPanel.ActivityChange += Panel_ActivityChange;
            searchPanel.ActivityChange += Panel_ActivityChange;
            rssPanel.ActivityChange += Panel_ActivityChange;

            TaskManager.Instance.Tasks.CollectionChanged += Tasks_CollectionChanged;
            foreach (var task in TaskManager.Instance.Tasks)
            {
                task.PropertyChanged += Task_PropertyChanged;
            }
            BroadcastClient.Instance.BroadcastReceived += (s, e) => ShowBroadcast(e.Value);
            BroadcastClient.Instance.CheckBroadcasts();

            clipboardTimer.Tick += ClipboardTimer_Tick;
            settings.Saved += (s, e) => ApplyProgramSettings();
            ApplyProgramSettings();
            StartHistoryCatcher();
        }

        /// <summary>
        /// The profile used when an event names none: the user's first favourite, else "VideoFHD".
        /// </summary>
        internal static VideoConversionProfile DefaultProfile
        {
            get
            {
                var manager = ConversionProfileManager.Instance;
                return manager.FavoritesProfiles.FirstOrDefault()
                    ?? manager.SimpleProfiles.Concat(manager.AdvancedProfiles).FirstOrDefault(p => p.Identity == FeedsManager.DefaultConversionProfileIdentity);
            }
        }

        /// <summary>
        /// Applies the settings that only the program acts on: clipboard monitoring and the Run key.
        /// </summary>
        private void ApplyProgramSettings()
        {
            clipboardTimer.IsEnabled = settings.MonitorClipboard;
            using (var runKey = Registry.CurrentUser.CreateSubKey(RUN_KEY))
            {
                if (settings.RunOnLoad)
                {
                    runKey.SetValue("TelmeLin", "\"" + Process.GetCurrentProcess().MainModule.FileName + "\"");
                }
                else
                {
                    runKey.DeleteValue("TelmeLin", false);
                }
            }
        }

        /// <summary>
        /// Starts the history catcher when it is switched on and the edition allows it, and copies
        /// its state into the settings.
        /// </summary>
        private void StartHistoryCatcher()
        {
            if (historyCatcher != null)
            {
                historyCatcher.StopListening();
                historyCatcher = null;
            }
            if (settings.EnableHistoryCatcher &&
                FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.FlvCatcherIntegration, false, null))
            {
                historyCatcher = new TcpListener(VideoCache.Instance);
                historyCatcher.BeginListening();
            }
            settings.WinPCapStartSuccess = historyCatcher != null && historyCatcher.IsStarted;
            settings.DeviceListened = historyCatcher == null ? 0 : historyCatcher.DeviceListened;
        }

        private void Download(string url, bool showFileDialog, string folder, VideoConversionProfile profile, DownloadStartNotification notification, bool isAutomatic)
        {
            downloadPanel.AddDownloadTask(url, showFileDialog, folder, profile ?? DefaultProfile, notification, isAutomatic);
        }

        private void Panel_Download(object sender, DownloadEventArgs e)
        {
            Download(e.Url, !e.SilentDownload, e.DefaultFolder, e.ConversionProfile, e.DownloadStartNotification, e.IsAutomaicDownloadTask);
        }

        private void SearchPanel_BatchDownload(object sender, BatchDownloadEventArgs e)
        {
            var batch = new BatchAddProcess { Owner = this };
            batch.Show();
            batch.DownloadBatchList(string.Join("\r\n", e.Urls), e.DefaultFolder ?? settings.DefaultDirectory, e.ConversionProfile ?? DefaultProfile);
        }

        /// <summary>
        /// The explorer has already started these downloads (Panel_Download); only the balloon is left.
        /// </summary>
        private void RssPanel_NewDownloadTasks(object sender, EventArgs<IList<MovieInfo>> e)
        {
            if (e.Value.Count > 0 && settings.ShowNotificationNewRSSDownloads)
            {
                trayIcon.Visible = true;
                trayIcon.ShowBalloonTip(5000, LocExtension.GetString("ApplicationName"), LocExtension.GetString("NewRSSDownloads"), System.Windows.Forms.ToolTipIcon.Info);
            }
        }

        private void Panel_Play(object sender, UrlEventArgs e)
        {
            new Viewer { Owner = this, VideoUrl = e.Url }.Show();
        }

        private void Panel_ActivityChange(object sender, EventArgs e)
        {
            taskbarInfo.ProgressState = downloadPanel.IsActive || searchPanel.IsActive || rssPanel.IsActive
                ? TaskbarItemProgressState.Indeterminate : TaskbarItemProgressState.None;
        }

        private static void OpenBrowser(string url)
        {
            Process.Start(url);
        }

        private void OpenSettings(string tabName)
        {
            var window = new WindowSettings(tabName) { Owner = this };
            window.HistoryCatcherSettingsChanged += (s, e) => StartHistoryCatcher();
            window.ShowDialog();
            downloadPanel.ConversionProfiles = ConversionProfileManager.Instance.AdvancedProfiles;
            historyPanel.ConversionProfile = DefaultProfile;
        }

        private void Tasks_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (Task task in e.NewItems)
                {
                    task.PropertyChanged += Task_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// Balloon and sound when a task completes or fails, as the notification settings say.
        /// </summary>
        private void Task_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var task = (Task)sender;
            if (e.PropertyName != "Status" || (task.Status != TaskStatus.Done && task.Status != TaskStatus.Error))
            {
                return;
            }
            Dispatcher.BeginInvoke(new Action(() =>
            {
                bool done = task.Status == TaskStatus.Done;
                if (done ? settings.UsePlaySoundDownloadCompletion : settings.UsePlaySoundError)
                {
                    SoundManager.Instance.SystemSounds[done ? settings.PlaySoundDownloadCompletion : settings.PlaySoundError].Play();
                }
                if (done ? settings.ShowNotificationDownloadCompletion : settings.ShowNotificationError)
                {
                    trayIcon.Visible = true;
                    trayIcon.ShowBalloonTip(5000, task.Caption, done ? LocExtension.GetString("DownloadCompletion") : LocExtension.GetString("Error"),
                        done ? System.Windows.Forms.ToolTipIcon.Info : System.Windows.Forms.ToolTipIcon.Error);
                }
            }));
        }

        /// <summary>
        /// Copied video URLs go to the download box, or straight to download.
        /// </summary>
        private void ClipboardTimer_Tick(object sender, EventArgs e)
        {
            string text = Clipboard.ContainsText() ? Clipboard.GetText().Trim() : null;
            if (text == lastClipboardText)
            {
                return;
            }
            lastClipboardText = text;
            if (text != null && text.GetHandlerByURL() != null)
            {
                if (settings.DownloadURLImmediately)
                {
                    Download(text, false, null, null, null, false);
                }
                else
                {
                    downloadPanel.Url = text;
                }
            }
        }

        private void ShowBroadcast(Broadcast broadcast)
        {
            RoutedEventHandler openLink = (s, e) =>
            {
                // Cancel and Decline carry their own text as Tag, not "link;param".
                string[] tag = ((string)((System.Windows.Controls.Button)s).Tag).Split(';');
                if (tag.Length > 1 && !string.IsNullOrEmpty(tag[0]))
                {
                    OpenBrowser(tag[0]);
                }
            };
            new BackMessageViewer(openLink, openLink).Show(broadcast);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (exiting)
            {
                return;
            }
            var action = settings.DefaultCloseAction;
            if (action == ApplicationSettings.CloseActions.Ask)
            {
                var answer = MessageBox.Show(LocExtension.GetString("ExitQuestion"), LocExtension.GetString("ApplicationName"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }
                action = answer == MessageBoxResult.Yes ? ApplicationSettings.CloseActions.Exit : ApplicationSettings.CloseActions.Minimize;
            }
            if (action == ApplicationSettings.CloseActions.Minimize)
            {
                e.Cancel = true;
                trayIcon.Visible = true;
                Hide();
                return;
            }
            Exit();
        }

        /// <summary>
        /// Stops the history catcher and the active tasks and ends the program.
        /// </summary>
        private void Exit()
        {
            exiting = true;
            if (historyCatcher != null)
            {
                historyCatcher.StopListening();
            }
            TaskManager.Instance.StopAllActiveTasks();
            trayIcon.Dispose();
            Application.Current.Shutdown();
        }

        private void mnuSettings_Click(object sender, RoutedEventArgs e)
        {
            OpenSettings(null);
        }

        private void mnuLicense_Click(object sender, RoutedEventArgs e)
        {
            new WindowLicense { Owner = this }.ShowDialog();
        }

        private void mnuAbout_Click(object sender, RoutedEventArgs e)
        {
            new WindowAbout { Owner = this }.ShowDialog();
        }

        private void mnuReportABug_Click(object sender, RoutedEventArgs e)
        {
            new ReportABug { Owner = this }.ShowDialog();
        }

        private void mnuUpdate_Click(object sender, RoutedEventArgs e)
        {
            var update = new UpdateWindow { Owner = this, InstallerTmpFile = Path.Combine(Path.GetTempPath(), "TelmeLinSetup.exe") };
            update.UpdateCompleted += (s, args) =>
            {
                if (args.IsSuccessfull)
                {
                    Process.Start(update.InstallerTmpFile);
                }
            };
            update.Show();
        }

        private void mnuBatchAdd_Click(object sender, RoutedEventArgs e)
        {
            new BatchAddWindow { Owner = this }.Show();
        }

        private void mnuDevMessages_Click(object sender, RoutedEventArgs e)
        {
            var window = DevMessagesWindow.Instance;
            window.MessagesURL = BroadcastClient.Instance.MessagesURL;
            window.NotificationsURL = BroadcastClient.Instance.NotificationsURL;
            window.Show();
        }
    }
}
