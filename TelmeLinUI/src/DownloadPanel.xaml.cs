/*
 * Shows the task list of downloads, conversions and burns, takes URLs from a text box and acts on
 * selected tasks through a context menu. The list is fed from TaskManager.Instance.Tasks, sorted
 * by PriorityIndex and paged by lvpPager, while TaskManager events keep the empty-list label and
 * IsActive current. URL requests leave through the Download and Redownload events, and
 * AddDownloadTask runs DownloadURL on a background thread. That thread retries reading the video
 * title, picks a file name (through a save dialog marshalled to the UI thread when asked) and adds
 * the task on the UI thread while the manager is suspended. Column-visibility properties are
 * loaded from ApplicationSettings, written back on every set, and toggled by a header menu that
 * finds them by name through reflection.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.ComponentModel;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Windows.Interop;
using TelmeLin;
using TelmeLin.UI;
using VD.Core.Tasks;
using VD.Core.Settings;
using VD.Core.Video;
using VD.Core.Common;
using VD.Core;
using VD.Core.VideoConversion;
using VD.Core.Video.Impl;
using VD.Core.ErrorManagement;

namespace TelmeLin.UI
{
    /// <summary>
	/// Interaction logic for DownloadPanel.xaml
	/// </summary>
	public partial class DownloadPanel : UserControl
	{
        /// <summary>
        /// One logger is shared by all panels; most handlers write a Trace entry on entry, so
        /// tracing a user action shows which handler ran.
        /// </summary>
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Each of these flags backs one column of the task grid. Main columns default to visible
        /// and detail columns to hidden, but the constructor overwrites every value from
        /// ApplicationSettings through SetColumnsState. Each registered name equals its CLR
        /// property name, which the header menu looks up by reflection.
        /// </summary>
        public static readonly DependencyProperty PriorityIndexColumnVisibleProperty = DependencyProperty.Register("PriorityIndexColumnVisible", typeof(bool), typeof(DownloadPanel), new PropertyMetadata(true));
        public static readonly DependencyProperty IconColumnVisibleProperty = DependencyProperty.Register("IconColumnVisible", typeof(bool), typeof(DownloadPanel), new PropertyMetadata(true));
        public static readonly DependencyProperty VideoColumnVisibleProperty = DependencyProperty.Register("VideoColumnVisible", typeof(bool), typeof(DownloadPanel), new PropertyMetadata(true));
        public static readonly DependencyProperty ProgressColumnVisibleProperty = DependencyProperty.Register("ProgressColumnVisible", typeof(bool), typeof(DownloadPanel), new PropertyMetadata(true));
        public static readonly DependencyProperty StatusInfoColumnVisibleProperty = DependencyProperty.Register("StatusInfoColumnVisible", typeof(bool), typeof(DownloadPanel), new PropertyMetadata(true));
        public static readonly DependencyProperty SizeColumnVisibleProperty = DependencyProperty.Register("SizeColumnVisible", typeof(bool), typeof(DownloadPanel), new PropertyMetadata(true));
        public static readonly DependencyProperty OutputFormatColumnVisibleProperty = DependencyProperty.Register("OutputFormatColumnVisible", typeof(bool), typeof(DownloadPanel), new PropertyMetadata(true));
        public static readonly DependencyProperty FileNameColumnVisibleProperty = DependencyProperty.Register("FileNameColumnVisible", typeof(bool), typeof(DownloadPanel), new PropertyMetadata(false));
        public static readonly DependencyProperty FolderPathColumnVisibleProperty = DependencyProperty.Register("FolderPathColumnVisible", typeof(bool), typeof(DownloadPanel), new PropertyMetadata(false));
        public static readonly DependencyProperty FilePathColumnVisibleProperty = DependencyProperty.Register("FilePathColumnVisible", typeof(bool), typeof(DownloadPanel), new PropertyMetadata(false));
        public static readonly DependencyProperty CreatedColumnVisibleProperty = DependencyProperty.Register("CreatedColumnVisible", typeof(bool), typeof(DownloadPanel), new PropertyMetadata(false));
        public static readonly DependencyProperty VideoBitrateColumnVisibleProperty = DependencyProperty.Register("VideoBitrateColumnVisible", typeof(bool), typeof(DownloadPanel), new PropertyMetadata(false));
        public static readonly DependencyProperty AudioCodecColumnVisibleProperty = DependencyProperty.Register("AudioCodecColumnVisible", typeof(bool), typeof(DownloadPanel), new PropertyMetadata(false));
        public static readonly DependencyProperty AudioBitrateColumnVisibleProperty = DependencyProperty.Register("AudioBitrateColumnVisible", typeof(bool), typeof(DownloadPanel), new PropertyMetadata(false));
        public static readonly DependencyProperty WidthColumnVisibleProperty = DependencyProperty.Register("WidthColumnVisible", typeof(bool), typeof(DownloadPanel), new PropertyMetadata(false));
        public static readonly DependencyProperty HeightColumnVisibleProperty = DependencyProperty.Register("HeightColumnVisible", typeof(bool), typeof(DownloadPanel), new PropertyMetadata(false));
        public static readonly DependencyProperty EtaColumnVisibleProperty = DependencyProperty.Register("EtaColumnVisible", typeof(bool), typeof(DownloadPanel), new PropertyMetadata(true));
        public static readonly DependencyProperty SampleRateColumnVisibleProperty = DependencyProperty.Register("SampleRateColumnVisible", typeof(bool), typeof(DownloadPanel), new PropertyMetadata(false));

        /// <summary>
        /// Written into the pause/resume menu item's Tag by ContextMenu_IsVisibleChanged and read
        /// back by MenuContextItem_Pause to choose between pausing and resuming.
        /// </summary>
        const string PAUSE_TAG = "pause";
        const string RESUME_TAG = "resume";

        /// <summary>
        /// Each event is raised only when it has subscribers. DeleteSelectedItems removes tasks
        /// through TaskManager without raising Delete.
        /// </summary>
        public event EventHandler<DownloadEventArgs> Download;
        public event EventHandler<RedownloadEventArgs> Redownload;
        public event EventHandler<UrlEventArgs> Delete;
        public event EventHandler<FileEventArgs> AddToDVD;

        /// <summary>
        /// Both icons are loaded once per panel and shared by every context-menu refresh, which
        /// wraps them in new Image elements each time.
        /// </summary>
        private BitmapImage imgActionPause = new BitmapImage(new Uri("pack://application:,,,/TelmeLin;component/img/gui/icons/16x16/action-pause.png"));
        private BitmapImage imgActionResume = new BitmapImage(new Uri("pack://application:,,,/TelmeLin;component/img/gui/icons/16x16/action-resume.png"));

		public DownloadPanel()
		{
            logger.Trace("Init DownloadPanel");
			this.InitializeComponent();
            // The tooltip is forced visible here regardless of its state in markup.
            UrlTooltip.Visibility = System.Windows.Visibility.Visible;

            logger.Trace("Bind downloadList");
            // The default view is shared: the pager filters it and the list is bound to it.
            ICollectionView view = CollectionViewSource.GetDefaultView(TaskManager.Instance.Tasks);
            // Any change to the task collection makes the pager rebuild its current page.
            TaskManager.Instance.Tasks.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(Tasks_CollectionChanged);
            
            lvpPager.FilterTarget = view;
            
            Binding binding = new Binding();
            binding.Source = view;
            // The binding is replaced by the direct ItemsSource assignment below, so the list
            // holds the task collection itself; UpdateNotificationLabelState later reads
            // ItemsSource as an ICollection to count tasks.
            BindingOperations.SetBinding(downloadList, ItemsControl.ItemsSourceProperty, binding);

            downloadList.ItemsSource = TaskManager.Instance.Tasks;

            // Called before the TaskManager subscriptions so the empty-list label is right from
            // the first render.
            UpdateNotificationLabelState();
            TaskManager manager = TaskManager.Instance;
            manager.ActiveStateChanged += new EventHandler(Instance_ActiveStateChanged);
            manager.TaskListChanged +=new NotifyCollectionChangedEventHandler(Instance_TaskListChanged);

            // PriorityIndex ascending is the initial order; HeaderClick later replaces it but
            // keeps PriorityIndex as a tie-breaker.
            downloadList.Items.SortDescriptions.Add(new SortDescription("PriorityIndex", ListSortDirection.Ascending));

            // The panel starts with isActive false, so ActivityChange fires here only when the
            // manager is already active, and at that point no outside code can have subscribed
            // yet.
            IsActive = manager.IsActive;
            SetColumnsState();
		}

        /// <summary>
        /// Copies each column flag from settings into the panel. Each assignment goes through a
        /// property setter, which writes the same value back to settings and sets the dependency
        /// property on the UI thread.
        /// </summary>
        private void SetColumnsState()
        {
            ApplicationSettings settings = ApplicationSettings.Instance;
            PriorityIndexColumnVisible = settings.PriorityIndexColumnVisible;
            IconColumnVisible = settings.IconColumnVisible;
            VideoColumnVisible = settings.VideoColumnVisible;
            ProgressColumnVisible = settings.ProgressColumnVisible;
            StatusInfoColumnVisible = settings.StatusInfoColumnVisible;
            SizeColumnVisible = settings.SizeColumnVisible;
            OutputFormatColumnVisible = settings.OutputFormatColumnVisible;
            FileNameColumnVisible = settings.FileNameColumnVisible;
            FolderPathColumnVisible = settings.FolderPathColumnVisible;
            FilePathColumnVisible = settings.FilePathColumnVisible;
            CreatedColumnVisible = settings.CreatedColumnVisible;
            VideoBitrateColumnVisible = settings.VideoBitrateColumnVisible;
            AudioCodecColumnVisible = settings.AudioCodecColumnVisible;
            AudioBitrateColumnVisible = settings.AudioBitrateColumnVisible;
            WidthColumnVisible = settings.WidthColumnVisible;
            HeightColumnVisible = settings.HeightColumnVisible;
            EtaColumnVisible = settings.EtaColumnVisible;
            SampleRateColumnVisible = settings.SampleRateColumnVisible;
        }

        /// <summary>
        /// The pager keeps its own page collection and has to refill it whenever tasks are added,
        /// removed or reordered.
        /// </summary>
        void Tasks_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            lvpPager.FillPageCollection();
        }

        /// <summary>
        /// Rebuilds the submenu of the item named MenuContextItemChangeFormat inside the
        /// downloadContextMenu resource. The search stops at the first match. Nothing happens if
        /// the resource is not a ContextMenu or has no such item; with ConversionProfiles null the
        /// submenu is left empty.
        /// </summary>
        private void FillChangeFormatMenu()
        {
            if (Resources["downloadContextMenu"] is ContextMenu ctxMenu)
            {
                MenuItem miRoot = null;
                for (int i = 0; i < ctxMenu.Items.Count && miRoot == null; i++)
                    if (ctxMenu.Items[i] is MenuItem mi && mi.Name == "MenuContextItemChangeFormat")
                        miRoot = mi;
                if (miRoot != null)
                {
                    // Old entries are cleared first because this runs every time the context
                    // menu's visibility changes, and without the clear each opening would append
                    // another copy of the profiles.
                    miRoot.Items.Clear();
                    if (ConversionProfiles != null)
                    {
                        foreach (VideoConversionProfile item in ConversionProfiles)
                        {
                            // Tag carries the profile's Identity, the only link that newItem_Click
                            // uses to find the chosen profile again.
                            MenuItem newItem = new MenuItem() { Header = item.Name, Tag = item.Identity };
                            newItem.Click += new RoutedEventHandler(newItem_Click);
                            miRoot.Items.Add(newItem);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Supplied from outside; FillChangeFormatMenu reads it on every menu refresh, so a new
        /// list shows up the next time the menu opens.
        /// </summary>
        public IList<VideoConversionProfile> ConversionProfiles {get;set;}

        /// <summary>
        /// Applies the chosen conversion profile to every selected task. The profile is looked up
        /// in ConversionProfileManager.Instance.AdvancedProfiles, not in ConversionProfiles, and
        /// nothing happens when no match is found.
        /// </summary>
        private void newItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem profileMenuItem = (MenuItem)sender;
            // The cast to object makes this a reference comparison, so it matches only when Tag
            // holds the same Identity instance that a profile in AdvancedProfiles carries.
            VideoConversionProfile profile = ConversionProfileManager.Instance.AdvancedProfiles.FirstOrDefault(cp => (object)cp.Identity == profileMenuItem.Tag);
            if (profile != null)
            {
                foreach (Task item in downloadList.SelectedItems)
                {
                    if (item != null)
                    {
                        // Tasks that have not started just get the new profile. Other download
                        // tasks are handed to the Redownload event, and other conversion tasks
                        // queue a fresh conversion of their OriginalFile, leaving the existing
                        // task in place. Tasks of any other kind are skipped.
                        if (item.Status == TaskStatus.Waiting || item.Status == TaskStatus.New)
                            item.OutputProfile = profile;
                        else if (item is DownloadTask)
                            OnRedownload((DownloadTask)item, profile);
                        else if (item is ConversionTask)
                            TaskManager.Instance.AddConversionTask(((ConversionTask)item).OriginalFile, null, profile);
                    }
                }
            }
        }

        private void Instance_ActiveStateChanged(object sender, EventArgs e)
        {
            // The sender must be the TaskManager; IsActive raises ActivityChange only when the
            // value actually changes.
            IsActive = ((TaskManager)sender).IsActive;
        }

        private void MenuContextItem_Open(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItem_Open");
            PlaySelectedTask();
        }

        /// <summary>
        /// Opens the result file of the first selected task with the program the shell associates
        /// with it. Either condition in the test is enough to try: a Done task, or a task of any
        /// status that already has a ResultFile. Failures are logged and shown as a localized
        /// message, and tasks that pass neither test get a "not ready" notice.
        /// </summary>
        private void PlaySelectedTask()
        {
            logger.Trace("PlaySelectedTask");
            if (downloadList.SelectedItem != null)
            {
                Task selectedTask = downloadList.SelectedItem as Task;
                if (selectedTask != null)
                {
                    if (selectedTask.Status == TaskStatus.Done || !String.IsNullOrEmpty(selectedTask.ResultFile))
                    {
                        try
                        {
                            Process.Start(selectedTask.ResultFile);
                        }
                        catch (Exception ex)
                        {
                            logger.DebugException("Unable to play specified file", ex);
                            MessageBox.Show(WPFLocalization.LocExtension.GetString("UnableToPlayFile"), WPFLocalization.LocExtension.GetString("ApplicationName"));
                        }
                    }
                    else
                    {
                        MessageBox.Show(WPFLocalization.LocExtension.GetString("FileNotReady"),
                            WPFLocalization.LocExtension.GetString("ApplicationName"),
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
        }

        /// <summary>
        /// Cancels each selected task separately and shows a warning for each task that can't be
        /// cancelled. Because &amp;&amp; binds tighter than ||, a burning or conversion task
        /// qualifies while IsWorking, and any task qualifies when its status is not Done, Error or
        /// GettingInfo.
        /// </summary>
        private void MenuContextItem_Cancel(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItem_Cancel");
            foreach (Task selectedTask in downloadList.SelectedItems)
                if ((selectedTask is BurningTask || selectedTask is ConversionTask) && selectedTask.IsWorking
                    || (selectedTask.Status != TaskStatus.Done && selectedTask.Status != TaskStatus.Error && selectedTask.Status != TaskStatus.GettingInfo))
                    this.Dispatcher.Invoke(new ThreadStart(
                        delegate
                        {
                            selectedTask.Cancel();
                        }));
                else
                    MessageBox.Show(WPFLocalization.LocExtension.GetString("OperationCantBeCanceled"),
                        WPFLocalization.LocExtension.GetString("ApplicationName"),
                        MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        /// <summary>
        /// Only tasks whose CanDownload is true are resent, each with its current OutputProfile;
        /// that flag is what makes the cast to DownloadTask succeed.
        /// </summary>
        private void MenuContextItem_DownloadAgain(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItem_DownloadAgain");
            foreach (Task selectedTask in downloadList.SelectedItems)
                if (selectedTask != null && selectedTask.CanDownload)
                {
                    DownloadTask downloadTask = (DownloadTask)selectedTask;
                    OnRedownload(downloadTask, downloadTask.OutputProfile);
                }
        }

		private void txtUrl_KeyDown(object sender, KeyEventArgs e)
		{
            logger.Trace("txtUrl_KeyDown");
			// Enter in the URL box behaves like the Download button; both pass a null conversion
			// profile.
			if (e.Key == Key.Return)
				OnDownload(txtUrl.Text, null);
		}

		private void btnDownload_Click(object sender, RoutedEventArgs e)
		{
            logger.Trace("btnDownload_Click");
            OnDownload(txtUrl.Text, null);
		}

        /// <summary>
        /// Double-clicking a task that ended in Error shows its LastError message, or a generic
        /// localized message when no exception was stored; every other status tries to play the
        /// file.
        /// </summary>
        private void downloadList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            logger.Trace("downloadList_MouseDoubleClick");
            Task selectedTask = downloadList.SelectedItem as Task;
            if (selectedTask != null)
            {
                if (selectedTask.Status != TaskStatus.Error)
                    PlaySelectedTask();
                else
                {
                    string error = null;
                    if (selectedTask.LastError != null)
                        error = selectedTask.LastError.Message;
                    else
                        error = WPFLocalization.LocExtension.GetString("VideoInfoException");
                    MessageBox.Show(error,
                            WPFLocalization.LocExtension.GetString("ApplicationName"),
                            MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

		/// <summary>
		/// Only raises the Download event; starting the download is left to the subscriber.
		/// </summary>
		private void OnDownload(string url, VideoConversionProfile conversionProfile)
		{
            logger.Trace("OnDownload");
            if (Download != null)
				Download(this, new DownloadEventArgs() { Url = url, ConversionProfile = conversionProfile });
		}

        /// <summary>
        /// The caller picks the profile: DownloadAgain passes the task's current profile and the
        /// Change Format menu passes the new one.
        /// </summary>
        private void OnRedownload(VD.Core.Tasks.DownloadTask task, VideoConversionProfile conversionProfile)
        {
            logger.Trace("OnRedownload");
            if (Redownload != null)
                Redownload(this, new RedownloadEventArgs() { Task = task, ConversionProfile = conversionProfile });
        }

		/// <summary>
		/// The getter logs the text and returns it. The setter moves focus to the Download button
		/// only when the text really changes, and does this before the text is replaced.
		/// </summary>
		public string Url
		{
			get
			{
                logger.Trace(String.Format("Url={0}", txtUrl.Text));
				return txtUrl.Text;
			}
			set
			{
                logger.Trace(String.Format("set Url={0}", value));
                if (txtUrl.Text != value)
                    btnDownload.Focus();
                txtUrl.Text = value;
			}
		}

        /// <summary>
        /// Starts DownloadURL on a background thread so title lookup and file-name selection stay
        /// off the UI thread; a background thread also won't keep the process alive on exit. An
        /// empty or null URL is ignored without any notification. An exception while setting up the
        /// thread is logged at trace level only, and the notification callback is not invoked in
        /// that case.
        /// </summary>
        public void AddDownloadTask(string url, bool showFileDialog, string path, VideoConversionProfile conversionProfile,
            DownloadStartNotification startResultNotification,
            bool isAutomaticTask)
        {
            logger.Trace("AddDownloadTask");
            if (!String.IsNullOrEmpty(url))
            {
                try
                {
                    Thread t = new Thread(DownloadURL);
                    t.IsBackground = true;
                    DownloadParameters parameters = new DownloadParameters();
                    string modifiedUrl = url;
                    if (modifiedUrl != null
                        && !modifiedUrl.ToLower().StartsWith("http://")
                        && !modifiedUrl.ToLower().StartsWith("https://"))
                    {
                        modifiedUrl = "http://" + modifiedUrl;
                    }
                    parameters.downloadUrl = modifiedUrl;
                    parameters.showDialog = showFileDialog;
                    parameters.targetPath = path;
                    parameters.conversionProfile = conversionProfile;
                    parameters.notificationProcedure = startResultNotification;
                    parameters.isAutomaticTask = isAutomaticTask;
                    t.Start(parameters);
                }
                catch (Exception ex)
                {
                    logger.TraceException("AddDownloadTask", ex);
                }
            }
        }

        /// <summary>
        /// The cursor change is queued on the UI thread. Dispatcher.BeginInvoke does not block its
        /// caller, and the changes run in the order they were asked for.
        /// </summary>
        private void SetCursorSafe(Cursor cursor)
        {
            logger.Trace("SetCursorSafe");
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() =>
            {
                this.Cursor = cursor;
            }));
        }

        /// <summary>
        /// Bundles the arguments that Thread.Start can pass as one object; DownloadURL unboxes it
        /// again. ToString feeds the trace log and leaves out isAutomaticTask and the callback.
        /// </summary>
        private struct DownloadParameters
        {
            public bool showDialog;
            public bool isAutomaticTask;
            public string downloadUrl;
            public string targetPath;
            public VideoConversionProfile conversionProfile;
            public DownloadStartNotification notificationProcedure;
            
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("DownloadParameters: ");
                sb.AppendFormat("downloadUrl={0} ", downloadUrl);
                sb.AppendFormat("showDialog={0} ", showDialog);
                sb.AppendFormat("targetPath={0} ", targetPath);
                sb.AppendFormat("conversionProfile={0} ", conversionProfile);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Runs on the worker thread. Steps: find a handler for the URL, create its downloader,
        /// read the title with retries, choose a file name, then add the task on the UI thread. The
        /// outcome goes to the optional callback: true on success, false with the exception on
        /// failure, or false with null for an unsupported URL. The wait cursor is set first and the
        /// arrow cursor last.
        /// </summary>
        private void DownloadURL(object parameters)
        {
            SetCursorSafe(Cursors.Wait);
            if (parameters == null) throw new ArgumentNullException("parameters");
            // Thread.Start passes the struct boxed as object; this unboxing cast requires a
            // DownloadParameters value.
            DownloadParameters actualParameters = (DownloadParameters)parameters;
            logger.Trace(String.Format("DownloadURL parameters={0}", actualParameters.ToString()));
            if (!String.IsNullOrEmpty(actualParameters.downloadUrl))
            {
                ResourceLocation location = new ResourceLocation(actualParameters.downloadUrl);
                // A null handler means no downloader supports the URL, and execution jumps to the
                // "Invalid URL" warning branch.
                VideoDownloadHandler downloadHandler = actualParameters.downloadUrl.GetHandlerByURL();
                if (downloadHandler != null)
                {
                    // The handler's downloader type is recorded on the location and also
                    // instantiated through its parameterless constructor.
                    location.ProtocolProviderType = downloadHandler.Type.AssemblyQualifiedName;
                    var downloader = (BaseVideoDownloader)Activator.CreateInstance(downloadHandler.Type);

                    try
                    {
                        string title = String.Empty;
                        bool retryGetTitle;
                        int currentIteration = 0;
                        // The title is fetched up to 6 times. Before each retry the thread waits
                        // currentIteration × 500 ms: 0, 1.5, 3, 4.5 and 6 s, which is 15 s in
                        // total. The sixth failure, at currentIteration 15, is wrapped in
                        // TelmeLinException.
                        do
                        {
                            // Cleared before every attempt so a success after earlier failures
                            // ends the loop.
                            retryGetTitle = false;
                            try
                            {
                                title = downloader.GetVideoTitle(actualParameters.downloadUrl);
                            }
                            catch (System.Exception ex)
                            {
                                if (currentIteration < 15)
                                {
                                    retryGetTitle = true;
                                    Thread.Sleep(currentIteration * 500);
                                    currentIteration += 3;
                                }
                                else
                                {
                                    throw new TelmeLinException(WPFLocalization.LocExtension.GetString("UnableToGetTitle"), ex);
                                }
                            }
                        } while (retryGetTitle);

                        
                        // The save dialog appears only when the global ShowSaveConfirmation
                        // setting and the request's showDialog flag are both true. The profile's
                        // FileFormat gives the target extension and its FileLocation is the
                        // fallback folder.
                        string fileName = GetNewFileName(ApplicationSettings.Instance.ShowSaveConfirmation && actualParameters.showDialog,
                            title.FormatFileName(), downloader.DefaultVideoExtension, actualParameters.targetPath,
                            actualParameters.conversionProfile.FileFormat, actualParameters.conversionProfile.FileLocation);

                        // An empty name means the user cancelled the save dialog, and no task is
                        // added.
                        if (!String.IsNullOrEmpty(fileName))
                        {                           
                            // The task list belongs to the UI thread, so the task is added through
                            // a synchronous Invoke and the worker waits for it. Suspend and Resume
                            // wrap the attempts; the finally makes Resume run even when the last
                            // attempt throws.
                            this.Dispatcher.Invoke(new ThreadStart(delegate
                            {
                                TaskManager tm = TaskManager.Instance;
                                tm.Suspend();
                                int tries = 0;
                                try
                                {
                                    // Up to four attempts: each failure increments tries, the
                                    // fourth makes tries 4, which is greater than 3, and rethrows;
                                    // break leaves the loop after the first success.
                                    do
                                    {
                                        try
                                        {
                                            tm.AddDownloadTask(actualParameters.downloadUrl, fileName, 2, actualParameters.conversionProfile, actualParameters.isAutomaticTask);
                                            break;
                                        }
                                        catch (Exception ex)
                                        {
                                            tries++;
                                            if (tries > 3)
                                                throw ex;
                                        }
                                    } while (tries > 0);
                                }
                                finally
                                {
                                    tm.Resume();
                                }
                            }));
                        }

                        // Also reached after a cancelled dialog, so the callback reports success
                        // even when no task was added.
                        if (actualParameters.notificationProcedure != null)
                            actualParameters.notificationProcedure(true, null);
                    }
                    catch (TelmeLinException ex)
                    {
                        // TelmeLinException and VideoServerException are written to the log
                        // only for interactive requests (showDialog). The notification is sent in
                        // every case.
                        if (actualParameters.showDialog)
                        {
                            LogManager.Instance.Add(new LogItem()
                            {
                                Type = LogItemType.Error,
                                Description = ex.Message,
                                Occured = DateTime.Now,
                                Exception = ex.InnerException
                            });
                        }
                        if (actualParameters.notificationProcedure != null)
                            actualParameters.notificationProcedure(false, ex);
                    }
                    catch (VideoServerException dex)
                    {
                        if (actualParameters.showDialog)
                        {
                            LogManager.Instance.Add(new LogItem()
                            {
                                Type = LogItemType.Error,
                                Description = dex.Message,
                                Occured = DateTime.Now,
                                Exception = dex
                            });
                        }
                        if (actualParameters.notificationProcedure != null)
                            actualParameters.notificationProcedure(false, dex);
                    }
                    catch (Exception ex)
                    {
                        if (typeof(System.Net.WebException).IsInstanceOfType(ex))
                        {
                            System.Net.WebException webex = (System.Net.WebException)ex;
                            if (webex.Status == System.Net.WebExceptionStatus.Timeout)
                            {
                                logger.TraceException("DownloadURL", ex);
                                LogManager.Instance.Add(new LogItem()
                                {
                                    Type = LogItemType.Error,
                                    Description = WPFLocalization.LocExtension.GetString("ConnectionTimeout"),
                                    Occured = DateTime.Now,
                                    Exception = ex
                                });
                            }
                            else
                            {
                                logger.DebugException("Error during downloading or converting video. If you use proxy - please, check settings", ex);
                                LogManager.Instance.Add(new LogItem()
                                {
                                    Type = LogItemType.Error,
                                    Description = WPFLocalization.LocExtension.GetString("ErrorDuringDownload"),
                                    Occured = DateTime.Now,
                                    Exception = ex
                                });
                            }
                        }
                        else
                        {
                            logger.DebugException("Error during downloading or converting video. If you use proxy - please, check settings", ex);
                            LogManager.Instance.Add(new LogItem()
                            {
                                Type = LogItemType.Error,
                                Description = WPFLocalization.LocExtension.GetString("ErrorDuringDownload"),
                                Occured = DateTime.Now,
                                Exception = ex
                            });
                        }
                        if (actualParameters.notificationProcedure != null)
                            actualParameters.notificationProcedure(false, ex);
                    }
                }
                else
                {
                    // Reached when no handler matches the URL; a warning, not an error, goes to
                    // the application log.
                    logger.Trace("Invalid URL");
                    LogManager.Instance.Add(new LogItem()
                    {
                        Type = LogItemType.Warning,
                        Description = WPFLocalization.LocExtension.GetString("InvalidURL"),
                        Occured = DateTime.Now
                    });
                    if (actualParameters.notificationProcedure != null)
                        actualParameters.notificationProcedure(false, null);
                }
            }
            // Queued after the wait cursor, and BeginInvoke keeps that order, so the arrow cursor
            // ends up last.
            SetCursorSafe(Cursors.Arrow);
        }

        /// <summary>
        /// Returns the full target path, or an empty string when the save dialog is cancelled. In
        /// dialog mode the user picks the name; otherwise the name is built from the folder and
        /// title and numbered until it doesn't clash with an existing file. convertTo is the
        /// extension without its dot, so "mp4" gives ".mp4".
        /// </summary>
        private string GetNewFileName(bool showFileDialog, string title, string extension, string defaultPath, string convertTo, 
            string converterPath)
        {
            logger.Trace("GetNewFileName");
            string fileName = String.Empty;
			string ext = "." + convertTo;

            // GetFileNameWithoutExtension drops everything from the last dot. An "extension"
            // longer than four characters, dot included, is put back because it is taken to be
            // part of the title: "Part.Finale" keeps ".Finale" (7 characters), while "clip.mp4"
            // becomes "clip".
            string fFileName = System.IO.Path.GetFileNameWithoutExtension(title);
            string fileExt = System.IO.Path.GetExtension(title);
            if (!String.IsNullOrEmpty(fileExt) && fileExt.Length > 4)
                fFileName = fFileName + fileExt;

            if (showFileDialog)
            {
                System.Windows.Forms.SaveFileDialog saveDialog = new System.Windows.Forms.SaveFileDialog();
                saveDialog.Title = WPFLocalization.LocExtension.GetString("SaveFileDialogTitle");
                saveDialog.FileName = fFileName;
                saveDialog.DefaultExt = ext;
                saveDialog.AddExtension = true;
                // The localized filter is formatted with the target extension, then every ".flv"
                // in it is replaced by the downloader's default extension.
                saveDialog.Filter = String.Format(WPFLocalization.LocExtension.GetString("VideoFilesFilter"), ext).Replace(".flv", extension);
                try
                {
                    // Starting folder, in order: the request's target path, the profile's
                    // FileLocation, then the DefaultDirectory setting; the first two are used only
                    // if they exist. The empty catch lets the dialog open with no preset folder if
                    // a path check throws.
                    if (!String.IsNullOrEmpty(defaultPath)
                        && Directory.Exists(defaultPath))
                        saveDialog.InitialDirectory = defaultPath;
                    else if (!String.IsNullOrEmpty(converterPath)
                        && Directory.Exists(converterPath))
                        saveDialog.InitialDirectory = converterPath;
                    else if (!String.IsNullOrEmpty(ApplicationSettings.Instance.DefaultDirectory))
                        saveDialog.InitialDirectory = ApplicationSettings.Instance.DefaultDirectory;
                }
                catch { }
                // The dialog object is built on the worker thread but shown on the UI thread,
                // owned by the parent window so it stays in front; Invoke blocks until the user
                // closes it.
                this.Dispatcher.Invoke(new ThreadStart(() => 
                {
                    System.Windows.Forms.DialogResult result = saveDialog.ShowDialog(new Wpf32Window(UIHelper.GetParentWindow(this)));
                    if (result == System.Windows.Forms.DialogResult.OK)
                        fileName = saveDialog.FileName;
                }), null);
            }
            else
            {
                // The folder fallback matches the dialog case: an existing profile FileLocation
                // first, then the DefaultDirectory setting. An exception while checking the
                // location counts as "does not exist".
                if (String.IsNullOrEmpty(defaultPath))
                {
                    bool isInternalDefaultPath;
                    try
                    {
                        isInternalDefaultPath = !String.IsNullOrEmpty(converterPath) && Directory.Exists(converterPath);
                    }
                    catch
                    {
                        isInternalDefaultPath = false;
                    }
                    if (isInternalDefaultPath)
                        defaultPath = converterPath;
                    else if (!String.IsNullOrEmpty(ApplicationSettings.Instance.DefaultDirectory))
                        defaultPath = ApplicationSettings.Instance.DefaultDirectory;
                }
                fileName = System.IO.Path.Combine(defaultPath, fFileName) + ext;
                // Collision numbering begins at 0 after the bare name: if "clip.mp4" exists the
                // next try is "clip(0).mp4", then "clip(1).mp4", until a free name is found.
                int i = 0;
				while (File.Exists(fileName))
                    fileName = System.IO.Path.Combine(defaultPath, String.Format("{0}({1}){2}", fFileName, i++, ext));
                
            }
            logger.Trace(String.Format("NewFileName={0}", fileName));
            return fileName;
        }

        /// <summary>
        /// Deletes the file when it exists; a failed delete is logged at debug level and not
        /// rethrown.
        /// </summary>
        private void RemoveOldFile(string filename)
        {
            logger.Trace("RemoveOldFile");
            if (File.Exists(filename))
            {
                try
                {
                    File.Delete(filename);
                }
                catch (Exception ex)
                {
                    logger.DebugException("Unable to RemoveOldFile", ex);
                }
            }
        }

        /// <summary>
        /// Raised only by OnActivityChanged, which IsActive calls after a real change.
        /// </summary>
        public event EventHandler ActivityChange;

        private bool isActive = false;

        /// <summary>
        /// The setter ignores assignments of the current value, so repeated TaskManager
        /// notifications with an unchanged state raise no event.
        /// </summary>
        public bool IsActive
        {
            get
            {
                logger.Trace(String.Format("IsActive={0}", isActive));
                return isActive;
            }
            set
            {
                if (isActive != value)
                {
                    logger.Trace(String.Format("set IsActive={0}", value));
                    isActive = value;
                    OnActivityChanged();
                }
            }
        }

        private void OnActivityChanged()
        {
            logger.Trace("OnActivityChanged");
            if (ActivityChange != null)
            {
                ActivityChange(this, new EventArgs());
            }
        }

        /// <summary>
        /// Runs whenever the context menu is shown or hidden and adjusts the items to the first
        /// selected task, while the click handlers act on every selected task. With nothing
        /// selected only the Change Format submenu is rebuilt. Items whose names aren't listed are
        /// left as they are.
        /// </summary>
        private void ContextMenu_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            logger.Trace("ContextMenu_IsVisibleChanged");
            Task selectedTask = downloadList.SelectedItem as Task;
            ContextMenu menu = (ContextMenu)sender;
            if (selectedTask != null)
            {
                foreach (object mi in menu.Items)
                {
                    if (typeof(MenuItem).IsInstanceOfType(mi))
                    {
                        MenuItem item = (MenuItem)mi;
                        switch (item.Name)
                        {
                            case "MenuContextItemPause":
                                // The item works as a toggle: pause wins when the task allows
                                // both. When it allows neither, only IsEnabled changes, and the
                                // tag, icon and header from the last refresh stay.
                                if (selectedTask.CanBePaused)
                                {
                                    item.Tag = PAUSE_TAG;
                                    item.Icon = new Image() { Source = imgActionPause };
                                    item.IsEnabled = true;
                                    item.Header = WPFLocalization.LocExtension.GetString("Pause");
                                }
                                else if (selectedTask.CanBeResumed)
                                {
                                    item.Tag = RESUME_TAG;
                                    item.Icon = new Image() { Source = imgActionResume };
                                    item.IsEnabled = true;
                                    item.Header = WPFLocalization.LocExtension.GetString("Resume");
                                }
                                else
                                    item.IsEnabled = false;
                                break;
                            case "MenuContextItemCancel":
                                // Same test as MenuContextItem_Cancel, but WaitingInSchedule is
                                // also excluded here.
                                item.IsEnabled = ((selectedTask is BurningTask || selectedTask is ConversionTask) && selectedTask.IsWorking
                                    || (selectedTask.Status != TaskStatus.Done && selectedTask.Status != TaskStatus.Error && selectedTask.Status != TaskStatus.GettingInfo
                                    && !(selectedTask.Status == TaskStatus.WaitingInSchedule)));
                                break;
                            case "MenuContextItemDownloadAgain":
                                // A task that can be downloaded again is still blocked while
                                // Waiting.
                                item.IsEnabled = selectedTask.CanDownload && selectedTask.Status != TaskStatus.Waiting;
                                break;
                            case "MenuContextItemIgnoreSchedule":
                                TaskStatus status = selectedTask.Status;
                                // Download tasks depend on the download scheduler setting and all
                                // other tasks on the conversion scheduler setting. The item is
                                // disabled for Done, Error, WaitingInSchedule and GettingInfo
                                // tasks. The check mark mirrors the first selected task.
                                item.IsEnabled = (selectedTask.CanDownload && ApplicationSettings.Instance.EnableDownloadScheduler ||
                                    !selectedTask.CanDownload && ApplicationSettings.Instance.EnableConversionScheduler)
                                    && !(status == TaskStatus.Done || status == TaskStatus.Error || status == TaskStatus.WaitingInSchedule) &&
                                    !(status == TaskStatus.GettingInfo);
                                item.IsChecked = selectedTask.IgnoreSchedule;
                                break;
                            case "MenuContextItemPlay":
                                item.IsEnabled = downloadList.SelectedItem != null && selectedTask.Status == TaskStatus.Done && !String.IsNullOrEmpty(selectedTask.ResultFile);
                                break;
                            case "MenuContextItemAddToDVD":
                                item.IsEnabled = downloadList.SelectedItem != null && selectedTask.Status == TaskStatus.Done && !String.IsNullOrEmpty(selectedTask.ResultFile);
                                break;
                            case "MenuContextItemPublishToFaceBook":
                                item.IsEnabled = downloadList.SelectedItem != null && selectedTask is DownloadTask;
                                break;
                            case "MenuContextItemChangeFormat":
                                item.IsEnabled = downloadList.SelectedItem != null && (selectedTask is DownloadTask || selectedTask is ConversionTask);
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            // The profile submenu is rebuilt on every visibility change, even with no selection,
            // so it always reflects the current ConversionProfiles.
            FillChangeFormatMenu();
        }

        /// <summary>
        /// Copies the menu item's checked state, as it stands when Click is handled, to every
        /// selected task, even if their earlier flags differed.
        /// </summary>
        private void MenuContextItemIgnoreSchedule_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItemIgnoreSchedule_Click");
            foreach (Task selectedItem in downloadList.SelectedItems)
                selectedItem.IgnoreSchedule = ((MenuItem)sender).IsChecked;
        }

        private void MenuContextItemOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItemOpenFolder_Click");
            Task selectedTask = downloadList.SelectedItem as Task;
            if (selectedTask != null)
            {
                // With a result file, Explorer opens its folder and selects the file; the path is
                // quoted so that spaces don't split the argument. Otherwise Explorer opens the
                // folder of the task's SpecifiedTargetFile.
                Process explorer = new Process();
                explorer.StartInfo.FileName = "explorer.exe";
                if (!String.IsNullOrEmpty(selectedTask.ResultFile))
                    explorer.StartInfo.Arguments = "/select,\"" + selectedTask.ResultFile + "\"";
                else
                    explorer.StartInfo.Arguments = System.IO.Path.GetDirectoryName(selectedTask.SpecifiedTargetFile);
                explorer.Start();
            }
        }

        private void MenuContextItemDelete_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItemDelete_Click");
            DeleteSelectedItems();
        }

        /// <summary>
        /// Shared by the Delete menu item and the Delete key. When confirmation is enabled the
        /// question is asked before the selection is checked; short-circuit evaluation skips the
        /// dialog when confirmation is off.
        /// </summary>
        private void DeleteSelectedItems()
        {
            logger.Trace("DeleteSelectedItems");
            bool deletionConfirmed = !ApplicationSettings.Instance.DeletionConfirmation ||
                            MessageBox.Show(WPFLocalization.LocExtension.GetString("DeleteTasksConfirmation"),
                            WPFLocalization.LocExtension.GetString("ApplicationName"),
                            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            if (deletionConfirmed && downloadList.SelectedItems != null && downloadList.SelectedItems.Count > 0)
            {
                // The copy keeps the loop independent of SelectedItems, which can change while
                // tasks leave the bound list.
                Task[] tempArray = new Task[downloadList.SelectedItems.Count];
                downloadList.SelectedItems.CopyTo(tempArray, 0);
                TaskManager tm = TaskManager.Instance;
                // The manager stays suspended for the whole batch, and the finally resumes it even
                // if a delete throws.
                tm.Suspend();
                try
                {
                    foreach (Task item in tempArray)
                        tm.DeleteTask(item);
                }
                finally
                {
                    tm.Resume();
                }
            }
        }

        private void OnDelete(String url)
        {
            logger.Trace("OnDelete");
            if (Delete != null)
                Delete(this, new UrlEventArgs() { Url = url });
        }

        /// <summary>
        /// Remembers the sorted header and its arrow adorner so that the next click can remove the
        /// arrow and flip the direction.
        /// </summary>
        GridViewColumnHeader _CurSortCol = null;
        SortAdorner _CurAdorner = null;

        /// <summary>
        /// Sorts by the property named in the clicked header's Tag. A new column starts ascending;
        /// clicking the same column while ascending switches to descending, and from descending
        /// back to ascending. Any column other than PriorityIndex gets PriorityIndex ascending as a
        /// second key, so equal values keep queue order.
        /// </summary>
        void HeaderClick(object sender, RoutedEventArgs e)
        {
            logger.Trace("HeaderClick");
            GridViewColumnHeader column = sender as GridViewColumnHeader;
            string sortBy = column.Tag as string;

            // The old arrow comes off the previous header; on the first click there is none, since
            // the constructor's initial sort sets no adorner.
            if (_CurSortCol != null)
            {
                AdornerLayer.GetAdornerLayer(_CurSortCol).Remove(_CurAdorner);
                downloadList.Items.SortDescriptions.Clear();
            }

            ListSortDirection newDir = ListSortDirection.Ascending;
            if (_CurSortCol == column && _CurAdorner.Direction == newDir)
                newDir = ListSortDirection.Descending;

            _CurSortCol = column;
            _CurAdorner = new SortAdorner(_CurSortCol, newDir);
            AdornerLayer.GetAdornerLayer(_CurSortCol).Add(_CurAdorner);

            downloadList.Items.SortDescriptions.Clear();
            downloadList.Items.SortDescriptions.Add(new SortDescription(sortBy, newDir));
            if (sortBy != "PriorityIndex")
                downloadList.Items.SortDescriptions.Add(new SortDescription("PriorityIndex", ListSortDirection.Ascending));
        }

        private void MenuContextItem_Pause(object sender, RoutedEventArgs e)
        {
            // Suspend before and Resume after bracket the batch. The tag comes from the menu item,
            // so every selected task is paused, or every one resumed, according to the state of
            // the first selected task when the menu opened.
            TaskManager.Instance.Suspend();
            foreach (Task item in downloadList.SelectedItems)
            {
                string stateName = (string)((MenuItem)sender).Tag;
                if (stateName == PAUSE_TAG)
                    TaskManager.Instance.PauseTask(item);
                else if (stateName == RESUME_TAG)
                    TaskManager.Instance.ResumeTask(item);
            }
            TaskManager.Instance.Resume();
        }

        /// <summary>
        /// Applies Top from the last selected task to the first. If Top moves a task to the front,
        /// processing [A, B, C] as C, B, A leaves A first, then B, then C, which keeps selection
        /// order. Refresh then re-sorts the view by the updated PriorityIndex.
        /// </summary>
        private void MenuContextItemPriorityTop_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItemPriorityTop_Click");
            Task selectedTask;
            lock (downloadList.SelectedItems)
            {
                int count = downloadList.SelectedItems.Count;
                if (count > 0)
                {
                    for (int i = count - 1; i >= 0; i--)
                    {
                        selectedTask = (Task)downloadList.SelectedItems[i];
                        if (selectedTask != null)
                        {
                            TaskManager.Instance.ChangeTaskPriority(selectedTask, TaskManager.TaskPriorityChange.Top);
                        }
                    }
                }
            }
            CollectionViewSource.GetDefaultView(downloadList.ItemsSource).Refresh();
        }

        /// <summary>
        /// Up is applied in selection order, first to last.
        /// </summary>
        private void MenuContextItemPriorityUp_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItemPriorityUp_Click");
            lock (downloadList.SelectedItems)
            {
                int count = downloadList.SelectedItems.Count;
                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        Task selectedTask = (Task)downloadList.SelectedItems[i];
                        if (selectedTask != null)
                        {
                            TaskManager.Instance.ChangeTaskPriority(selectedTask, TaskManager.TaskPriorityChange.Up);
                        }
                    }
                }
            }
            CollectionViewSource.GetDefaultView(downloadList.ItemsSource).Refresh();
        }

        /// <summary>
        /// Down runs from the last selected task to the first, the reverse of Up.
        /// </summary>
        private void MenuContextItemPriorityDown_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItemPriorityDown_Click");
            lock (downloadList.SelectedItems)
            {
                int count = downloadList.SelectedItems.Count;
                if (count > 0)
                {
                    for (int i = count - 1; i >= 0; i--)
                    {
                        Task selectedTask = (Task)downloadList.SelectedItems[i];
                        if (selectedTask != null)
                        {
                            TaskManager.Instance.ChangeTaskPriority(selectedTask, TaskManager.TaskPriorityChange.Down);
                        }
                    }
                }
            }
            CollectionViewSource.GetDefaultView(downloadList.ItemsSource).Refresh();
        }

        /// <summary>
        /// Applies Bottom in selection order. If Bottom appends a task at the end, [A, B, C] ends
        /// as A, B, C at the tail of the list.
        /// </summary>
        private void MenuContextItemPriorityLow_Click(object sender, RoutedEventArgs e)
        {
            lock (downloadList.SelectedItems)
            {
                int count = downloadList.SelectedItems.Count;
                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        Task selectedTask = (Task)downloadList.SelectedItems[i];
                        if (selectedTask != null)
                        {
                            TaskManager.Instance.ChangeTaskPriority(selectedTask, TaskManager.TaskPriorityChange.Bottom);
                        }
                    }
                }
            }
            // Without this refresh the list would keep its old order, because changing
            // PriorityIndex on an item does not re-sort the view.
            CollectionViewSource.GetDefaultView(downloadList.ItemsSource).Refresh();
        }

        /// <summary>
        /// The sender must be the TaskManager; both the empty-list label and the activity state are
        /// recomputed on every task-list change.
        /// </summary>
        void Instance_TaskListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateNotificationLabelState();
            IsActive = ((TaskManager)sender).IsActive;            
        }

        /// <summary>
        /// The warning shows only when the list holds no tasks. Hidden, not Collapsed, keeps its
        /// layout space when there are tasks. An ItemsSource that is not an ICollection leaves the
        /// label unchanged.
        /// </summary>
        private void UpdateNotificationLabelState()
        {
            if (downloadList.ItemsSource != null
                && downloadList.ItemsSource is System.Collections.ICollection)
            {
                    txtWarning.Visibility = ((System.Collections.ICollection)downloadList.ItemsSource).Count == 0 ?
                        Visibility.Visible : Visibility.Hidden;
            }
        }

        /// <summary>
        /// Starts the downloadAnimation storyboard resource on the Download button; the cast needs
        /// that resource to exist and be a Storyboard.
        /// </summary>
        private void GlowDownloadButton()
        {
            logger.Trace("GlowDownloadButton");
            ((System.Windows.Media.Animation.Storyboard)this.Resources["downloadAnimation"]).Begin(btnDownload);
        }

        /// <summary>
        /// Only Done tasks with a result file are passed on, one event per file. A handler
        /// exception is logged per task and the loop goes on with the remaining tasks; with no
        /// subscriber nothing runs.
        /// </summary>
        private void MenuContextItem_AddToDVD(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItem_AddToDVD");
            lock (downloadList.SelectedItems)
            {
                if (AddToDVD != null)
                foreach (Task selectedTask in downloadList.SelectedItems)
                {
                    try
                    {
                        if (selectedTask.Status == TaskStatus.Done && !String.IsNullOrEmpty(selectedTask.ResultFile))
                            AddToDVD(this, new FileEventArgs() { FileName = selectedTask.ResultFile });
                    }
                    catch (Exception ex)
                    {
                        logger.TraceException("Task to DVD error", ex);
                    }
                }
            }
        }

        private void downloadList_KeyDown(object sender, KeyEventArgs e)
        {
            logger.Trace("downloadList_KeyDown");
            if (e.Key == Key.Delete)
                DeleteSelectedItems();
        }

        /// <summary>
        /// Sends each selected download task's caption and video page URL to
        /// IntegrationHelper.ShareVideoOnFaceBook, with the parent window as owner; tasks of other
        /// kinds are skipped.
        /// </summary>
        private void MenuContextItem_PublishToFaceBook(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItem_PublishToFaceBook");
            lock (downloadList.SelectedItems)
            {
                foreach (Task selectedTask in downloadList.SelectedItems)
                {
                    if (selectedTask is DownloadTask)
                    {
                        DownloadTask downloadTask = (DownloadTask)selectedTask;
                        IntegrationHelper.ShareVideoOnFaceBook(UIHelper.GetParentWindow(this), downloadTask.Caption, downloadTask.VideoPageURL);
                    }
                }
            }
        }

        private void mnuGridHeader_Opened(object sender, RoutedEventArgs e)
        {
            UIHelper.FindChild<DependencyObject>(downloadList, control => control is GridView);
        }

        /// <summary>
        /// The getter reads the dependency property. The setter runs synchronously on the UI
        /// thread, so any thread may assign it, and writes the value to settings before setting the
        /// property. Only assignments through this CLR setter persist: bindings and direct SetValue
        /// calls bypass it. The other column properties below follow the same pattern.
        /// </summary>
        public bool PriorityIndexColumnVisible
        {
            get
            {
                return (bool)GetValue(PriorityIndexColumnVisibleProperty);
            }
            set
            {
                this.Dispatcher.Invoke(new ThreadStart(() =>
                {
                    ApplicationSettings.Instance.PriorityIndexColumnVisible = value;
                    SetValue(PriorityIndexColumnVisibleProperty, value);
                }));
            }
        }

        /// <summary>
        /// Persisted under the matching setting name, like every column flag; SetColumnsState reads
        /// it back at construction.
        /// </summary>
        public bool IconColumnVisible
        {
            get
            {
                return (bool)GetValue(IconColumnVisibleProperty);
            }
            set
            {
                this.Dispatcher.Invoke(new ThreadStart(() =>
                {
                    ApplicationSettings.Instance.IconColumnVisible = value;
                    SetValue(IconColumnVisibleProperty, value);
                }));
            }
        }

        public bool VideoColumnVisible
        {
            get
            {
                return (bool)GetValue(VideoColumnVisibleProperty);
            }
            set
            {
                this.Dispatcher.Invoke(new ThreadStart(() =>
                {
                    ApplicationSettings.Instance.VideoColumnVisible = value;
                    SetValue(VideoColumnVisibleProperty, value);
                }));
            }
        }

        public bool ProgressColumnVisible
        {
            get
            {
                return (bool)GetValue(ProgressColumnVisibleProperty);
            }
            set
            {
                this.Dispatcher.Invoke(new ThreadStart(() =>
                {
                    ApplicationSettings.Instance.ProgressColumnVisible = value;
                    SetValue(ProgressColumnVisibleProperty, value);
                }));
            }
        }

        public bool StatusInfoColumnVisible
        {
            get
            {
                return (bool)GetValue(StatusInfoColumnVisibleProperty);
            }
            set
            {
                this.Dispatcher.Invoke(new ThreadStart(() =>
                {
                    ApplicationSettings.Instance.StatusInfoColumnVisible = value;
                    SetValue(StatusInfoColumnVisibleProperty, value);
                }));
            }
        }

        public bool SizeColumnVisible
        {
            get
            {
                return (bool)GetValue(SizeColumnVisibleProperty);
            }
            set
            {
                this.Dispatcher.Invoke(new ThreadStart(() =>
                {
                    ApplicationSettings.Instance.SizeColumnVisible = value;
                    SetValue(SizeColumnVisibleProperty, value);
                }));
            }
        }

        public bool OutputFormatColumnVisible
        {
            get
            {
                return (bool)GetValue(OutputFormatColumnVisibleProperty);
            }
            set
            {
                this.Dispatcher.Invoke(new ThreadStart(() =>
                {
                    ApplicationSettings.Instance.OutputFormatColumnVisible = value;
                    SetValue(OutputFormatColumnVisibleProperty, value);
                }));
            }
        }

        /// <summary>
        /// Registered hidden by default; detail columns such as this one appear only after the
        /// setting or the header menu turns them on.
        /// </summary>
        public bool FileNameColumnVisible
        {
            get
            {
                return (bool)GetValue(FileNameColumnVisibleProperty);
            }
            set
            {
                this.Dispatcher.Invoke(new ThreadStart(() =>
                {
                    ApplicationSettings.Instance.FileNameColumnVisible = value;
                    SetValue(FileNameColumnVisibleProperty, value);
                }));
            }
        }

        public bool FolderPathColumnVisible
        {
            get
            {
                return (bool)GetValue(FolderPathColumnVisibleProperty);
            }
            set
            {
                this.Dispatcher.Invoke(new ThreadStart(() =>
                {
                    ApplicationSettings.Instance.FolderPathColumnVisible = value;
                    SetValue(FolderPathColumnVisibleProperty, value);
                }));
            }
        }

        public bool FilePathColumnVisible
        {
            get
            {
                return (bool)GetValue(FilePathColumnVisibleProperty);
            }
            set
            {
                this.Dispatcher.Invoke(new ThreadStart(() =>
                {
                    ApplicationSettings.Instance.FilePathColumnVisible = value;
                    SetValue(FilePathColumnVisibleProperty, value);
                }));
            }
        }

        public bool CreatedColumnVisible
        {
            get
            {
                return (bool)GetValue(CreatedColumnVisibleProperty);
            }
            set
            {
                this.Dispatcher.Invoke(new ThreadStart(() =>
                {
                    ApplicationSettings.Instance.CreatedColumnVisible = value;
                    SetValue(CreatedColumnVisibleProperty, value);
                }));
            }
        }

        public bool VideoBitrateColumnVisible
        {
            get
            {
                return (bool)GetValue(VideoBitrateColumnVisibleProperty);
            }
            set
            {
                this.Dispatcher.Invoke(new ThreadStart(() =>
                {
                    ApplicationSettings.Instance.VideoBitrateColumnVisible = value;
                    SetValue(VideoBitrateColumnVisibleProperty, value);
                }));
            }
        }

        public bool AudioCodecColumnVisible
        {
            get
            {
                return (bool)GetValue(AudioCodecColumnVisibleProperty);
            }
            set
            {
                this.Dispatcher.Invoke(new ThreadStart(() =>
                {
                    ApplicationSettings.Instance.AudioCodecColumnVisible = value;
                    SetValue(AudioCodecColumnVisibleProperty, value);
                }));
            }
        }

        public bool AudioBitrateColumnVisible
        {
            get
            {
                return (bool)GetValue(AudioBitrateColumnVisibleProperty);
            }
            set
            {
                this.Dispatcher.Invoke(new ThreadStart(() =>
                {
                    ApplicationSettings.Instance.AudioBitrateColumnVisible = value;
                    SetValue(AudioBitrateColumnVisibleProperty, value);
                }));
            }
        }

        public bool WidthColumnVisible
        {
            get
            {
                return (bool)GetValue(WidthColumnVisibleProperty);
            }
            set
            {
                this.Dispatcher.Invoke(new ThreadStart(() =>
                {
                    ApplicationSettings.Instance.WidthColumnVisible = value;
                    SetValue(WidthColumnVisibleProperty, value);
                }));
            }
        }

        public bool HeightColumnVisible
        {
            get
            {
                return (bool)GetValue(HeightColumnVisibleProperty);
            }
            set
            {
                this.Dispatcher.Invoke(new ThreadStart(() =>
                {
                    ApplicationSettings.Instance.HeightColumnVisible = value;
                    SetValue(HeightColumnVisibleProperty, value);
                }));
            }
        }

        /// <summary>
        /// Registered visible by default, unlike the other timing and media-detail columns, which
        /// start hidden.
        /// </summary>
        public bool EtaColumnVisible
        {
            get
            {
                return (bool)GetValue(EtaColumnVisibleProperty);
            }
            set
            {
                this.Dispatcher.Invoke(new ThreadStart(() =>
                {
                    ApplicationSettings.Instance.EtaColumnVisible = value;
                    SetValue(EtaColumnVisibleProperty, value);
                }));
            }
        }

        public bool SampleRateColumnVisible
        {
            get
            {
                return (bool)GetValue(SampleRateColumnVisibleProperty);
            }
            set
            {
                this.Dispatcher.Invoke(new ThreadStart(() =>
                {
                    ApplicationSettings.Instance.SampleRateColumnVisible = value;
                    SetValue(SampleRateColumnVisibleProperty, value);
                }));
            }
        }

        /// <summary>
        /// A header-menu item's Tag names one of the column properties above. Setting it through
        /// reflection goes through the CLR setter, so the choice is also saved to settings. Items
        /// without a Tag, or whose Tag names no public property, are ignored.
        /// </summary>
        private void mnuGridHeaderItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender != null && sender is MenuItem)
            {
                MenuItem item = (MenuItem)sender;
                if (item.Tag != null)
                {
                    string propName = (string)item.Tag;
                    var property = this.GetType().GetProperty(propName);
                    if (property != null)
                    {
                        property.SetValue(this, item.IsChecked, null);
                    }
                }
            }
        }

        /// <summary>
        /// Syncs check marks with the current column flags when the header menu loads. Every entry
        /// in this menu has to be a MenuItem whose Tag holds a string; when that string names a
        /// public property, the property must be a bool.
        /// </summary>
        private void mnuGridHeader_Loaded(object sender, RoutedEventArgs e)
        {
            ContextMenu mnu = (ContextMenu)sender;
            foreach (MenuItem menuItem in mnu.Items)
            {
                var property = this.GetType().GetProperty((string)menuItem.Tag);
                if (property != null)
                {
                    menuItem.IsChecked = (bool)property.GetValue(this, null);
                }
            }
        }

    }
}
