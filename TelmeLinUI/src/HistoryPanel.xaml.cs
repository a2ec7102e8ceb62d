/*
 * Shows the captured video history in a sorted, filterable list and acts on the selected entries.
 * SetItems wraps the supplied collection in a view sorted by LastViewed, and that collection's
 * change events keep the empty-history warning and the view current. Filter controls rebuild the
 * view's predicate. Menu and button handlers hand work to the host through DownloadProc,
 * NavigateProc, AddToDVD and OpenSettings, or queue conversions in TaskManager. Each conversion
 * first asks the user for an output file, using ConversionProfile, which must be set before any
 * conversion starts. IconConverter turns a protocol string into a 16x16 site icon for the list's
 * bindings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using NLog;
using Proxy;
using VD.Core;
using VD.Core.Common;
using VD.Core.ErrorManagement;
using VD.Core.Settings;
using VD.Core.Tasks;
using VD.Core.Video;
using WPFLocalization;

namespace TelmeLin.UI
{
    /// <summary>
    /// Interaction logic for HistoryPanel.xaml
    /// </summary>
    public partial class HistoryPanel : UserControl
    {
        #region Constants
        public const string HISTORY_FILENAME = "history.xml";
        private const string WINPCAP_URL = "http://downloads.example/get/winpcap";
        #endregion
        
        #region Internal thoughs
        /// <summary>
        /// Shared by every panel instance; each handler logs a trace line on entry.
        /// </summary>
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The sorted and filtered view shown in boxVideoItems. It stays null until SetItems gets a
        /// non-null collection, and handlers that read it return early while it is null.
        /// </summary>
        private ListCollectionView historyList;

        /// <summary>
        /// The collection that SetItems last attached historyItems_CollectionChanged to.
        /// </summary>
        private ObservableCollection<CacheItem> observedItems;

        /// <summary>
        /// Registered as a dependency property so the profile can be bound from XAML; its value
        /// supplies the file format, the default folder and the profile passed to conversion tasks.
        /// </summary>
        public static readonly DependencyProperty ConversionProfileProperty = DependencyProperty.Register("ConversionProfile", typeof(VideoConversionProfile), typeof(HistoryPanel));

        /// <summary>
        /// Why the empty-history warning shows, in the order UpdateWarningMessage checks the
        /// causes; Hidden means no warning.
        /// </summary>
        private enum MessageStates
        {
            Hidden,
            FeatureDisabled,
            NoWinPCap,
            NoAdapter,
        }
        #endregion
        
        #region Events
        public event EventHandler<FileEventArgs> AddToDVD;
        public event EventHandler<EventArgs<string>> OpenSettings;
        #endregion
        
        #region Delegates
        /// <summary>
        /// Supplied by the host; OnDownload calls it with the page URL of an unsaved item.
        /// </summary>
        public delegate void DownloadFunction(string url);
        /// <summary>
        /// Supplied by the host; mnuPlay_Click calls it to open an item's page when no saved file
        /// exists.
        /// </summary>
        public delegate void NavigateFunction(string url);
        #endregion

        public HistoryPanel()
        {
            logger.Trace("Init HistoryPanel");
            InitializeComponent();
            // Settings changes can alter why the history is empty, so the panel listens for them
            // for its whole life.
            ApplicationSettings.Instance.PropertyChanged += Instance_PropertyChanged;
        }

        private void Instance_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Before SetItems supplies items there is no count to judge, so setting changes are
            // ignored.
            if (historyList == null)
                return;

            // Only these three settings feed UpdateWarningMessage; other properties do not change
            // the warning.
            if (e.PropertyName == "DeviceListened" || e.PropertyName == "WinPCapStartSuccess" || e.PropertyName == "EnableHistoryCatcher")
            {
                UpdateWarningMessage(historyList.Count);
            }
        }

        public void SetItems(ObservableCollection<CacheItem> historyItems)
        {
            logger.Trace("SetItems");
            // Detaching from the previous collection stops it from driving this panel. Setting the
            // same collection twice also leaves it with just one handler.
            if (observedItems != null)
                observedItems.CollectionChanged -= historyItems_CollectionChanged;
            observedItems = historyItems;
            if (historyItems != null)
            {
                historyList = new ListCollectionView(historyItems);

                // Newest views come first. The sort is reapplied on every Refresh, so edits keep
                // this order.
                historyList.SortDescriptions.Add(new System.ComponentModel.SortDescription("LastViewed", System.ComponentModel.ListSortDirection.Descending));

                InitWarningMessage(historyItems, historyItems_CollectionChanged);
            }
            else
            {
                // A null collection clears the list and leaves the warning as it was.
                historyList = null;
            }
            boxVideoItems.ItemsSource = historyList;
        }

        private void InitWarningMessage(ObservableCollection<CacheItem> collection, NotifyCollectionChangedEventHandler handler)
        {
            // Sets the warning for the current count before listening, so an already empty history
            // shows its reason at once.
            UpdateWarningMessage(collection.Count);
            // SetItems has taken the handler off the collection it attached it to before.
            collection.CollectionChanged += handler;
        }

        /// <summary>
        /// Checks causes only when the history is empty, in a fixed order. For example, with the
        /// catcher enabled, WinPCapStartSuccess false and DeviceListened 0, the result is
        /// NoWinPCap. Any count above zero gives Hidden whatever the settings are.
        /// </summary>
        private void UpdateWarningMessage(int itemsCount)
        {
            if (itemsCount == 0)
            {
                if (!ApplicationSettings.Instance.EnableHistoryCatcher)
                {
                    SetWarningMessageState(MessageStates.FeatureDisabled);
                    return;
                }
                if (!ApplicationSettings.Instance.WinPCapStartSuccess)
                {
                    SetWarningMessageState(MessageStates.NoWinPCap);
                    return;
                }
                if (ApplicationSettings.Instance.DeviceListened == 0)
                {
                    SetWarningMessageState(MessageStates.NoAdapter);
                    return;
                }
            }
            SetWarningMessageState(MessageStates.Hidden);
        }

        /// <summary>
        /// Tag carries the action for a click on the warning: the WINPCAP_URL link for NoWinPCap,
        /// and null otherwise, which makes txtHistoryEmptyWarning_MouseUp open settings.
        /// </summary>
        private void SetWarningMessageState(MessageStates state)
        {
            switch (state)
            {
                case MessageStates.Hidden:
                    wmHistoryEmptyWarning.Visibility = Visibility.Collapsed;
                    wmHistoryEmptyWarning.Tag = null;
                    break;
                case MessageStates.FeatureDisabled:
                    wmHistoryEmptyWarning.Caption = LocExtension.GetString("HistoryEmptyHeader");
                    wmHistoryEmptyWarning.Message = LocExtension.GetString("HistoryEmptyWarning");
                    wmHistoryEmptyWarning.Visibility = Visibility.Visible;
                    wmHistoryEmptyWarning.Tag = null;
                    break;
                case MessageStates.NoWinPCap:
                    wmHistoryEmptyWarning.Caption = LocExtension.GetString("HistoryEmptyHeader");
                    wmHistoryEmptyWarning.Message = LocExtension.GetString("HistoryNoWinPCapWarning");
                    wmHistoryEmptyWarning.Visibility = Visibility.Visible;
                    wmHistoryEmptyWarning.Tag = WINPCAP_URL;
                    break;
                case MessageStates.NoAdapter:
                    wmHistoryEmptyWarning.Caption = LocExtension.GetString("HistoryEmptyHeader");
                    wmHistoryEmptyWarning.Message = LocExtension.GetString("HistoryNoAdapter");
                    wmHistoryEmptyWarning.Visibility = Visibility.Visible;
                    wmHistoryEmptyWarning.Tag = null;
                    break;
            }
        }
        /// <summary>
        /// Runs on adds, removes and resets of the observed collection. It recounts from the
        /// sender, then calls Refresh so the view re-sorts and re-filters.
        /// </summary>
        void historyItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            UpdateWarningMessage((sender as ObservableCollection<CacheItem>).Count);
            historyList.Refresh();
        }


        /// <summary>
        /// Handles each selected item by itself. An unsaved item with a recognised page URL is
        /// passed to DownloadProc, and one without is logged as a warning. A saved item opens its
        /// own save dialog, so three saved items mean three dialogs, and cancelling one skips only
        /// that item.
        /// </summary>
        void historyDownload_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("historyDownload_Click");

            VideoConversionProfile profile = ConversionProfile;

            foreach (CacheItem item in boxVideoItems.SelectedItems)
            {
                if (!item.Saved)
                {
                    if (item.PageURL == null || item.PageURL.GetHandlerByURL() == null)
                    {
                        VD.Core.ErrorManagement.LogManager.Instance.Add(new LogItem()
                            {
                                Type = LogItemType.WARNING,
                                Description = LocExtension.GetString("HistoryItemNotReady"),
                                Occured = DateTime.Now
                            });

                    }
                    else
                    {
                        OnDownload(item.PageURL);
                    }
                }
                else
                {
                    var outputFileName = GetConversionFileName();

                    if (!string.IsNullOrEmpty(outputFileName))
                    {                        
                        TaskManager.Instance.AddConversionTask(item.FileName, outputFileName, profile);
                    }
                }
            }
        }






        /// <summary>
        /// Returns the chosen path, or null if the dialog is cancelled; callers treat null or empty
        /// as "do nothing". It reads ConversionProfile without a null check.
        /// </summary>
        private string GetConversionFileName()
        {
            logger.Trace("GetConversionFileName");    

            string result;

            System.Windows.Forms.SaveFileDialog dialog = new System.Windows.Forms.SaveFileDialog();
            dialog.Title = LocExtension.GetString("SaveFileDialogTitle");
            dialog.DefaultExt = ConversionProfile.FileFormat;
            dialog.AddExtension = true;
            dialog.Filter = string.Format(LocExtension.GetString("VideoFilesFilter"), ConversionProfile.FileFormat);

            // The starting folder is chosen in this order: the profile's FileLocation if it
            // exists, then DefaultDirectory, and otherwise the dialog's own default.
            string folder = ConversionProfile.FileLocation;

            bool pathExists;
            try
            {
                pathExists = !string.IsNullOrEmpty(folder) && Directory.Exists(folder);
            }
            catch
            {
                // A folder that cannot be checked is treated as missing, so the fallback is used.
                pathExists = false;
            }

            if (pathExists)
            {
                dialog.InitialDirectory = folder;
            }
            else if (!string.IsNullOrEmpty(ApplicationSettings.Instance.DefaultDirectory))
            {
                dialog.InitialDirectory = ApplicationSettings.Instance.DefaultDirectory;
            }

            System.Windows.Forms.DialogResult dialogResult = dialog.ShowDialog();
            if (dialogResult == System.Windows.Forms.DialogResult.OK)
            {
                result = dialog.FileName;
            }
            else
            {
                result = null;
            }            

            return result;
        }









        public VideoConversionProfile ConversionProfile
        {
            get { return (VideoConversionProfile)GetValue(ConversionProfileProperty); }
            set { SetValue(ConversionProfileProperty, value); }
        }

        void historyDelete_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("historyDelete_Click");
            DeleteSelectedItems();
        }

        private void DeleteSelectedItems()
        {
            logger.Trace("DeleteSelectedItems");
            // SelectedItems is copied first because each removal changes the selection while the
            // loop is running.
            CacheItem[] cacheItems = new CacheItem[boxVideoItems.SelectedItems.Count];
            boxVideoItems.SelectedItems.CopyTo(cacheItems, 0);
            foreach (CacheItem cacheItem in cacheItems)
            {
                // Removing through the view removes from the underlying collection. That raises
                // CollectionChanged, which updates the warning and refreshes the view.
                historyList.Remove(cacheItem);
            }
        }

        void HistoryFilterChanged(object sender, EventArgs e)
        {
            logger.Trace("HistoryFilterChanged");
            // Deferred to the dispatcher so the predicate reads the controls after the current
            // input event has finished. Assigning Filter makes the view run the predicate over all
            // items again.
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (null != historyList)
                    {
                        historyList.Filter = HistoryFilterPredicate;
                    }
                }));
        }

        /// <summary>
        /// Only objects whose exact type is CacheItem can pass. Sizes in the text boxes are in
        /// megabytes; dates match when either FirstViewed or LastViewed falls in the range.
        /// </summary>
        bool HistoryFilterPredicate(object item)
        {
            logger.Trace("HistoryFilterPredicate");
            if (item != null && item.GetType() == typeof(CacheItem))
            {
                var cacheItem = (CacheItem)item;
                long size;
                // An empty or non-numeric entry leaves size at 0, so no lower bound applies; "5"
                // becomes 5 × 1048576 = 5242880 bytes.
                Int64.TryParse(historyFilterSize.Text, out size);
                size = size * 1048576;

                long sizeTo;
                if (Int64.TryParse(historyFilterSizeTo.Text, out sizeTo))
                {
                    sizeTo = sizeTo * 1048576;
                }
                else
                {
                    // With no valid upper size, every size passes the upper check.
                    sizeTo = Int64.MaxValue;
                }

                bool saved = historyFilterSaved.IsChecked.HasValue && historyFilterSaved.IsChecked.Value;
                var since = dpSince.SelectedDate;
                // The end date counts to the end of that day.
                var to = dpTo.SelectedDate?.AddDays(1).AddTicks(-1);

                bool datePredicate = true;
                if (since != null || to != null)
                {
                    if (since != null && to != null)
                    {
                        // An end day earlier than the start day gives a range no item can match,
                        // so all items are hidden.
                        if (to >= since)
                            datePredicate = (cacheItem.FirstViewed >= since && cacheItem.FirstViewed <= to)
                                            || (cacheItem.LastViewed >= since && cacheItem.LastViewed <= to);
                        else
                            datePredicate = false;
                    }
                    else if (since != null)
                    {
                        datePredicate = cacheItem.FirstViewed >= since || cacheItem.LastViewed >= since;
                    }
                    else
                    {
                        datePredicate = cacheItem.FirstViewed <= to || cacheItem.LastViewed <= to;
                    }
                }

                // A ticked Saved box shows only saved items, while an unticked box shows saved and
                // unsaved items alike rather than only unsaved ones.
                if (saved)
                {
                    return datePredicate
                        && cacheItem.Size >= size
                        && cacheItem.Size <= sizeTo
                        && cacheItem.Saved == saved;
                }
                return datePredicate
                    && cacheItem.Size >= size
                    && cacheItem.Size <= sizeTo;
            }

            return false;
        }

        void HistoryFilterClear(object sender, RoutedEventArgs e)
        {
            logger.Trace("HistoryFilterClear");
            // Resets every filter control to the value the predicate treats as "no limit".
            historyFilterSaved.IsChecked = false;
            historyFilterSizeTo.Text = string.Empty;
            historyFilterSize.Text = string.Empty;
            dpSince.SelectedDate = null;
            dpTo.SelectedDate = null;
        }


        private void OnDownload(string url)
        {
            logger.Trace("OnDownload");
            // Without a host-supplied DownloadProc, download requests are silently dropped.
            if (DownloadProc != null)
            {
                DownloadProc(url);
            }
        }

        public DownloadFunction DownloadProc { get; set; }
        public NavigateFunction NavigateProc { get; set; }

        private void mnuPlay_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("mnuPlay_Click");

            // Uses only the focused item, trying in turn: open the saved file with its shell
            // handler, navigate to the page, play the first captured location in a Viewer, or
            // report that the item cannot be played.
            var item = boxVideoItems.SelectedItem as CacheItem;
            if (item != null)
            {
                if (item.Saved && !string.IsNullOrEmpty(item.FileName) && File.Exists(item.FileName))
                {
                    Process.Start(item.FileName);
                }
                else if (!string.IsNullOrEmpty(item.PageURL))
                {
                    if (NavigateProc != null)
                        NavigateProc(item.PageURL);
                }
                else if (item.ItemLocations != null && item.ItemLocations.Count > 0)
                {
                    var player = new Viewer();
                    player.Owner = Window.GetWindow(this);
                    player.Show();
                    // The URL is assigned after Show, once the viewer window exists.
                    player.VideoUrl = item.ItemLocations[0];
                }
                else
                {
                    MessageBox.Show(LocExtension.GetString("CantBePlayer"),
                    LocExtension.GetString("ApplicationName"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
                }
            }
        }

        void MenuContextItem_AddToDVD(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItem_AddToDVD");
            lock (boxVideoItems.SelectedItems)
            {
                // With no subscriber, nothing happens, not even warnings for unsaved items.
                if (AddToDVD != null)
                {
                    foreach (CacheItem item in boxVideoItems.SelectedItems)
                    {
                        if (item.Saved)
                        {
                            //download is complete
                            AddToDVD(this, new FileEventArgs() { FileName = item.FileName });
                        }
                        else
                        {
                        VD.Core.ErrorManagement.LogManager.Instance.Add(new LogItem()
                        {
                            Type = LogItemType.WARNING,
                            Description = LocExtension.GetString("HistoryItemNotReady"),
                            Occured = DateTime.Now
                        });
                        }
                    }
                }
            }
        }

        void OnOpenSettings()
        {
            if (OpenSettings != null)
                OpenSettings(this, new EventArgs<string>("tabMain"));
        }

        private void txtHistoryEmptyWarning_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var m = sender as FrameworkElement;
            // Tag is set by SetWarningMessageState: null opens settings, and a string is started
            // as a link.
            var url = m.Tag as string;
            if (url == null)
            {
                OnOpenSettings();
            }
            else
            {
                Process.Start(url);
            }
        }

        private void panelVideoItems_KeyDown(object sender, KeyEventArgs e)
        {
            logger.Trace("panelVideoItems_KeyDown");
            // Delete key in the list does the same as the delete command.
            if (e.Key == Key.Delete)
                DeleteSelectedItems();
        }

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            VideoConversionProfile profile = ConversionProfile;
            var outputFileName = GetConversionFileName();

            if (!string.IsNullOrEmpty(outputFileName))
            {
                // The button's Tag holds the source file path for the conversion.
                TaskManager.Instance.AddConversionTask((string) ((FrameworkElement)sender).Tag , outputFileName, profile);
            }

        }

        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            var location = (string)((Button)sender).Tag;

            if (!string.IsNullOrEmpty(location) && File.Exists(location))
            {
                // Uses the built-in player when it is installed, and otherwise opens the file with
                // its shell handler.
                if (VideoPlayer.IsPlayerInstalled())
                {
                    new VideoPlayer { VideoUrl = location, Owner = UIHelper.GetParentWindow(this) }.Show();
                }
                else
                {
                    Process.Start(location);
                }
            }
            else
            {
                MessageBox.Show(LocExtension.GetString("CantBePlayer"),
                LocExtension.GetString("ApplicationName"),
                MessageBoxButton.OK,
                MessageBoxImage.Asterisk);
            }

        }

        /// <summary>
        /// Runs when the menu shows or hides. It enables Play, Download and DVD only for a saved
        /// focused item, leaves Delete alone, and changes nothing when no item is focused.
        /// </summary>
        private void ContextMenu_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            CacheItem item = boxVideoItems.SelectedItem as CacheItem;
            var menu = sender as ContextMenu;
            if (item != null)
            {
                foreach (var child in menu.Items)
                {
                    if (typeof(MenuItem).IsInstanceOfType(child))
                    {
                        MenuItem menuItem = (MenuItem)child;
                        switch (menuItem.Name)
                        {
                            case "mnuPlay":
                                menuItem.IsEnabled = item.Saved;
                                break;
                            case "mnuDelete":
                                break;
                            case "mnuDownload":
                                menuItem.IsEnabled = item.Saved;
                                break;
                            case "mnuDVD":
                                menuItem.IsEnabled = item.Saved;
                                break;
                        }
                    }
                }

            }
        }
    }

    /// <summary>
    /// Deriving from MarkupExtension lets XAML use the converter inline without a resource entry;
    /// ProvideValue hands out a new instance each time.
    /// </summary>
    [ValueConversion(typeof(string), typeof(RenderTargetBitmap))]
    public class IconConverter : MarkupExtension, IValueConverter
    {
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace(string.Format("Convert value={0}", value != null ? value.ToString() : string.Empty));

            // The value, expected to be a protocol string, is mapped by
            // ImageHelper.MapProtocolToIcon to an icon name under the 16x16 sites folder, and the
            // image is loaded at 16 by 16 pixels.
            return ImageHelper.GetLocalImage(string.Format("/img/sites/16x16/{0}.png", ImageHelper.MapProtocolToIcon(value as string)), 16, 16);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace("ConvertBack");
            // The binding is one-way; converting an icon back to text is not supported.
            throw new NotSupportedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            logger.Trace("ProvideValue");
            return new IconConverter();
        }
    }

}
