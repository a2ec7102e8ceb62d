/*
 * Shows a list of video items as thumbnails or as a sortable grid, and turns the user's clicks and
 * keys into events that the host handles. Both views and the pager read one collection view over a
 * single shared list, so adding, clearing, filtering and paging act on both views at once. Fill
 * and Append load items and send any marked for immediate download to a background worker, which
 * queues them back onto the UI thread one second apart. InitDownload collects the link, preferred
 * profile and folder into a Download event. When the item's button is found, it also disables that
 * button until the download reports back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using VD.Core;
using VD.Core.ErrorManagement;
using VD.Core.Tasks;
using VD.Core.VideoConversion;
using WPFLocalization;

using WDocument = System.Windows.Documents;

using VD.Core.Common;
using VD.Core.Video.Search;
using System.Windows.Controls.Primitives;

namespace TelmeLin.UI
{
    /// <summary>
    /// Interaction logic for VideoItemsExplorer.xaml
    /// </summary>
    public partial class VideoItemsExplorer : UserControl
    {
        public enum ExplorerMode
        {
            Thumbnail, Grid
        }

        /// <summary>
        /// Pack URI used as the thumbnail for any item that arrives without one.
        /// </summary>
        private const string NO_VIDEO_IMAGE = "/TelmeLin;component/img/gui/noVideoImage.png";

        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The sort arrow currently drawn on _CurSortCol. SortClick replaces both together and
        /// reads the arrow's direction to decide whether to flip it.
        /// </summary>
        private SortAdorner _CurAdorner = null;

        private GridViewColumnHeader _CurSortCol = null;
        private BackgroundWorker backgroundDownloadStarter;

        /// <summary>
        /// Holds every loaded item for both views. Items are only added here, and the views see
        /// them through videoItemSource.
        /// </summary>
        private BindingListView<object> dataObjects = new BindingListView<object>();
        private ExplorerMode displayMode;
        private bool showMoreButton;
        private Label showMoreLabel;
        private ICollectionView videoItemSource;

        /// <summary>
        /// Both item controls and the pager share one collection view, so a filter, a page change
        /// or a refresh shows up in both views. The group description puts items of different
        /// runtime types into separate groups.
        /// </summary>
        public VideoItemsExplorer()
        {
            logger.Trace("VideoItemsExplorer");
            InitializeComponent();

            videoItemSource = new ListCollectionView(dataObjects);
            videoItemSource.Filter = null;
            videoItemSource.GroupDescriptions.Add(new MyGroupDescription());
            boxVideoItems.ItemsSource = videoItemSource;
            gridVideoItems.ItemsSource = videoItemSource;
            lvpPager.FilterTarget = videoItemSource;
            backgroundDownloadStarter = new BackgroundWorker();
            backgroundDownloadStarter.DoWork += new DoWorkEventHandler(backgroundDownloadStarted_DoWork);
        }

        private delegate void InitDownloadDelegate(string linkURL, bool isSilent, bool isAutomatic);

        public event EventHandler<EventArgs> AskMore;
        public event EventHandler<BatchDownloadEventArgs> BatchDownload;
        public event EventHandler<UrlEventArgs> Browse;
        public event EventHandler<DownloadEventArgs> Download;
        public event EventHandler<VideoItemGoupEventArgs> ExpandGroup;
        public event EventHandler<EventArgs> GoBack;
        public event EventHandler<UrlEventArgs> Play;

        public ExplorerMode DisplayMode
        {
            get
            {
                return displayMode;
            }
            set
            {
                // Hidden rather than Collapsed, so the inactive view keeps its layout space while
                // invisible.
                boxVideoItems.Visibility = value == ExplorerMode.Thumbnail ? Visibility.Visible : Visibility.Hidden;
                gridVideoItems.Visibility = value == ExplorerMode.Grid ? Visibility.Visible : Visibility.Hidden;
                displayMode = value;
            }
        }

        public bool DisplayPlaylistButtons { get; set; }

        public Predicate<object> Filter
        {
            get
            {
                return lvpPager.ExternalFilter;
            }
            // Any exception from the pager or from Refresh is swallowed, so setting a filter never
            // throws to the caller.
            set
            {
                try
                {
                    lvpPager.ExternalFilter = value;
                    Refresh();
                }
                catch { }
            }
        }

        public int ItemCount
        {
            get
            {
                return dataObjects.Count;
            }
        }

        public MovieInfo SelectedItem
        {
            get
            {
                logger.Trace("SelectedItem GET");
                // Reads the selection from whichever control DisplayMode makes visible. Null is
                // returned when nothing is selected or the selected object is not a MovieInfo.
                return DisplayMode == ExplorerMode.Thumbnail ? boxVideoItems.SelectedItem as MovieInfo : gridVideoItems.SelectedItem as MovieInfo;
            }
        }

        public IEnumerable<MovieInfo> SelectedItems
        {
            get
            {
                logger.Trace("SelectedItems GET");
                // Cast checks each item as the result is enumerated, so every selected item must
                // be a MovieInfo.
                return DisplayMode == ExplorerMode.Thumbnail ? boxVideoItems.SelectedItems.Cast<MovieInfo>() : gridVideoItems.SelectedItems.Cast<MovieInfo>();
            }
        }

        protected bool ShowMoreButton
        {
            get
            {
                return showMoreButton;
            }
            // The label may not exist yet because it is created by a template. The value is stored
            // here, and Label_Loaded applies it once the label loads.
            set
            {
                showMoreButton = value;
                if (showMoreLabel != null)
                {
                    showMoreLabel.Visibility = showMoreButton ? Visibility.Visible : Visibility.Hidden;
                }
            }
        }

        private Grid GrdPlaylistButtons
        {
            get
            {
                // Searches the thumbnail control's visual tree for the element named
                // grdPlaylistButtons and casts it to Grid.
                return (Grid)UIHelper.FindChild<FrameworkElement>(boxVideoItems, grid => grid.Name == "grdPlaylistButtons");
            }
        }

        /// <summary>
        /// Adds items to the shared list and starts queueing their automatic downloads. If the list
        /// already had pages, it then jumps to the last page. Example: with 2 pages before and 3
        /// after, Page becomes 2 and the more-results label shows only if showMoreButton is true.
        /// When prevPageCount is 0, as after Clear, the page is left as it is.
        /// </summary>
        public void Append(IList<MovieInfo> infos, bool showMoreButton)
        {
            logger.Trace("Append");
            // Captured before any items are added, to tell a first load from a continuation.
            int prevPageCount = lvpPager.PageCount;
            try
            {
                ShowMoreButton = showMoreButton;

                var autoDownloadStarters = new List<string>();
                foreach (var movieInfo in infos)
                {
                    // An empty thumbnail URL is replaced by the placeholder image so the template
                    // always has a source.
                    if (string.IsNullOrEmpty(movieInfo.ThumnailUrl))
                    {
                        movieInfo.ThumnailUrl = NO_VIDEO_IMAGE;
                    }
                    // Using Invoke is not going to work if the caller is a task
                    dataObjects.Add(movieInfo);

                    if (movieInfo.DownloadImmediately)
                    {
                        autoDownloadStarters.Add(movieInfo.LinkUrl);
                    }
                }

                // The list can be empty. The worker then only suspends and resumes the task
                // manager. A worker still queueing an earlier batch keeps it; this batch gets a
                // new worker.
                if (backgroundDownloadStarter.IsBusy)
                {
                    backgroundDownloadStarter = new BackgroundWorker();
                    backgroundDownloadStarter.DoWork += new DoWorkEventHandler(backgroundDownloadStarted_DoWork);
                }
                backgroundDownloadStarter.RunWorkerAsync(autoDownloadStarters);
            }
            catch (Exception ex)
            {
                // A failure is logged and also reported to the shared log as a localized error.
                // Refresh below still runs, so items added before the failure are shown.
                logger.DebugException("Problems with PopulateVideo", ex);
                LogManager.Instance.Add(new LogItem { Type = LogItemType.Error, Description = LocExtension.GetString("ErrorPopulateSearchRes"), Occured = DateTime.Now, Exception = ex });
            }
            Refresh();
            if (prevPageCount > 0)
            {
                var lastPageInNew = lvpPager.PageCount - 1;
                if (lvpPager.PageCount > 0)
                {
                    lvpPager.Page = lastPageInNew;
                }
                // On page 0 the label keeps the value set at the start. On later pages it is shown
                // only when the user is on the newest page.
                if (lvpPager.Page > 0)
                {
                    ShowMoreButton = showMoreButton && lvpPager.Page == lastPageInNew;
                }
            }
        }

        public void Clear()
        {
            logger.Trace("Clear");
            dataObjects.Clear();
            Refresh();
        }

        /// <summary>
        /// Clear refreshes the pager before Append reads its page count, so a refill is treated as
        /// a first load.
        /// </summary>
        public void Fill(IList<MovieInfo> infos, bool showMoreButton)
        {
            logger.Trace("Fill");
            Clear();
            Append(infos, showMoreButton);
        }

        /// <summary>
        /// Builds and raises a Download event for one link. A null or empty link does nothing.
        /// isSilent controls whether the item's preferred conversion profile is used. isAutomatic
        /// is passed through to tell queued downloads from user ones.
        /// </summary>
        public void InitDownload(string linkURL, bool isSilent, bool isAutomatic)
        {
            if (string.IsNullOrEmpty(linkURL))
            {
                return;
            }
            // Brings the thumbnail containers up to date so the search below can find the item's
            // download button.
            boxVideoItems.UpdateLayout();
            DownloadStartNotification dsn = null;
            // is button hit by click? maybe 
            var btnDownload = UIHelper.FindChild<DependencyObject>(this, obj => obj != null && obj.GetType() == typeof(Button) && (obj as Button).Tag is string && (string)(obj as Button).Tag == linkURL) as Button;
            // Looks the item up by link in the shared list. If several items share a link, the
            // first one is used.
            var movieToDownload = dataObjects.InnerList.FirstOrDefault(mi => mi is MovieInfo && ((MovieInfo)mi).LinkUrl == linkURL) as MovieInfo;
            if (btnDownload != null)
            {
                btnDownload.IsEnabled = false;
                if (dsn == null)
                {
                    // The notification runs the UI work through Dispatcher.Invoke because the
                    // button belongs to the UI thread. It re-enables the button, records whether
                    // the download succeeded, and makes the button glow green on success or red on
                    // failure.
                    dsn = delegate(bool successful, Exception e)
                    {
                        Dispatcher.Invoke(
                            delegate()
                            {
                                btnDownload.IsEnabled = true;
                                movieToDownload.SuccessfullyDownloaded = successful;
                                Color glowColor = successful ? Color.FromRgb(0x6a, 0xcf, 0x36) : Colors.Red;
                                StartDownloadAnimation(glowColor, btnDownload);
                            }
                        );
                    };
                }
            }
            VideoConversionProfile vcp;
            // A preferred conversion profile is applied only to silent downloads. Advanced
            // profiles are searched before simple ones, and a non-silent download passes no
            // profile.
            // The item is gone when the list was cleared or refilled before a queued download
            // ran; the link is then downloaded without its preferred profile.
            if (movieToDownload != null && !string.IsNullOrEmpty(movieToDownload.PreferedConversionProfileIdentity) && isSilent)
            {
                vcp = ConversionProfileManager.Instance.AdvancedProfiles.FirstOrDefault(vConvPr => vConvPr.Identity == movieToDownload.PreferedConversionProfileIdentity) ??
                          ConversionProfileManager.Instance.SimpleProfiles.FirstOrDefault(vConvPr => vConvPr.Identity == movieToDownload.PreferedConversionProfileIdentity);
            }
            else
            {
                vcp = null;
            }
            // Only feed items have a default download folder. Other items send null and leave the
            // folder choice to the handler.
            var defaultDownloadLocation = movieToDownload is FeedItemInfo ? ((FeedItemInfo)movieToDownload).DefaultDownloadLocation : null;

            OnDownload(this, new DownloadEventArgs
            {
                Url = linkURL,
                DownloadStartNotification = dsn,
                DefaultFolder = defaultDownloadLocation,
                ConversionProfile = vcp,
                SilentDownload = isSilent,
                IsAutomaicDownloadTask = isAutomatic
            });
        }

        /// <summary>
        /// The pager rebuilds its page contents first, then the view is refreshed to show them.
        /// </summary>
        public void Refresh()
        {
            lvpPager.FillPageCollection();
            videoItemSource.Refresh();
        }

        /// <summary>
        /// Changes only the grid view's sorting, replacing any earlier sort. The sort arrow drawn
        /// by SortClick is not updated.
        /// </summary>
        public void SetSortOrder(string fieldName, ListSortDirection sortDirection)
        {
            gridVideoItems.Items.SortDescriptions.Clear();
            gridVideoItems.Items.SortDescriptions.Add(new SortDescription(fieldName, sortDirection));
        }

        /// <summary>
        /// A double-clicked list entry starts a normal, non-automatic, non-silent download.
        /// </summary>
        protected void HandleDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var mi = ((ListViewItem)sender).Content as MovieInfo;
            if (mi != null)
            {
                InitDownload(mi.LinkUrl, false, false);
            }
        }

        /// <summary>
        /// Runs on a worker thread. A single string is downloaded directly. A list suspends the
        /// task manager, posts one InitDownload per link to the UI dispatcher at Background
        /// priority, waits one second after each post, and then resumes. Example: three links keep
        /// the task manager suspended for about three seconds. An empty list only suspends and
        /// resumes.
        /// </summary>
        private void backgroundDownloadStarted_DoWork(object sender, DoWorkEventArgs e)
        {
            if (e.Argument is string)
            {
                InitDownload((string)e.Argument, true, false);
            }
            else if (e.Argument is IList<string>)
            {
                var linkUrlsCollection = (IList<string>)e.Argument;

                TaskManager.Instance.Suspend();

                foreach (var linkUrl in linkUrlsCollection)
                {
                    try
                    {
                        // BeginInvoke queues the call and returns at once. The catch only handles
                        // a failure to queue, not a failure inside InitDownload.
                        Dispatcher.BeginInvoke(new InitDownloadDelegate(InitDownload), System.Windows.Threading.DispatcherPriority.Background, linkUrl, true, true);
                    }
                    catch (Exception ex)
                    {
                        logger.DebugException("Unable to init download", ex);
                    }
                    System.Threading.Thread.Sleep(1000);
                }

                TaskManager.Instance.Resume();
            }
        }

        /// <summary>
        /// Raises Play, not Browse, with the URL stored in the button's Tag. A Tag that is not a
        /// string is ignored.
        /// </summary>
        private void btnBrowserGo_Click(object sender, RoutedEventArgs e)
        {
            var clickedButton = (Button)sender;
            var url = clickedButton.Tag as string;
            if (url != null)
            {
                OnPlay(url);
            }
        }

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            var clickedButton = (Button)sender;
            // A Tag that is not a string becomes null, and InitDownload then returns without doing
            // anything.
            InitDownload(clickedButton.Tag as string, false, false);
        }

        /// <summary>
        /// Sends every loaded item's link as one batch, with no profile, no folder, no notification
        /// and a non-silent download. The loop casts each item to MovieInfo.
        /// </summary>
        private void btnPlaylistDownload_Click(object sender, RoutedEventArgs e)
        {
            var urls = new List<string>(dataObjects.Count);
            foreach (MovieInfo mi in dataObjects)
            {
                urls.Add(mi.LinkUrl);
            }
            OnDownloadPlaylist(new BatchDownloadEventArgs { ConversionProfile = null, DownloadStartNotification = null, DefaultFolder = null, SilentDownload = false, Urls = urls });
        }

        private void btnPlaylistReturn_Click(object sender, RoutedEventArgs e)
        {
            OnGoBack();
        }

        /// <summary>
        /// Keeps a reference to the templated more-results label and applies the visibility stored
        /// before it existed.
        /// </summary>
        private void Label_Loaded(object sender, RoutedEventArgs e)
        {
            showMoreLabel = (Label)sender;
            showMoreLabel.Visibility = showMoreButton ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Only a press of the left button requests more results.
        /// </summary>
        private void lblMoreResults_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                logger.Trace("lblMoreResults_MouseDown");
                OnAskMore();
            }
        }

        /// <summary>
        /// After each page change, the first item of the new page is selected and brought into
        /// view.
        /// </summary>
        private void lvpPager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Page")
            {
                ScrollToFirstItem();
            }
        }

        private void OnAskMore()
        {
            logger.Trace("OnAskMore");
            if (AskMore != null)
            {
                // Subscribers receive null instead of an EventArgs instance.
                AskMore(this, null);
            }
        }

        private void OnBrowse(string url)
        {
            logger.Trace("OnBrowse");
            if (Browse != null)
            {
                Browse(this, new UrlEventArgs { Url = url });
            }
        }

        private void OnDownload(object sender, DownloadEventArgs e)
        {
            logger.Trace("OnDownload");
            if (Download != null)
            {
                Download(this, e);
            }
        }

        private void OnDownloadPlaylist(BatchDownloadEventArgs batchArgs)
        {
            if (BatchDownload != null)
            {
                BatchDownload(this, batchArgs);
            }
        }

        private void OnExpandGroup(string groupID, string groupName)
        {
            logger.Trace("OnExpandGroup");
            if (ExpandGroup != null)
            {
                ExpandGroup(this, new VideoItemGoupEventArgs { GroupID = groupID, GroupName = groupName });
            }
        }

        private void OnGoBack()
        {
            if (GoBack != null)
            {
                GoBack(this, new EventArgs());
            }
        }

        private void OnPlay(string url)
        {
            logger.Trace("OnPlay");
            if (Play != null)
            {
                Play(this, new UrlEventArgs { Url = url });
            }
        }

        /// <summary>
        /// Works only in thumbnail mode and only when something is selected. D or Return downloads
        /// every selected MovieInfo. P plays the embed URL, not the download link, of the primary
        /// selection.
        /// </summary>
        private void panelVideoItems_KeyDown(object sender, KeyEventArgs e)
        {
            logger.Trace("panelVideoItems_KeyDown");
            if (DisplayMode == ExplorerMode.Thumbnail)
            {
                if (boxVideoItems.SelectedItem != null)
                {
                    if (e.Key == Key.D || e.Key == Key.Return)
                    {
                        foreach (var selectedItem in boxVideoItems.SelectedItems)
                        {
                            if (selectedItem is MovieInfo)
                            {
                                InitDownload(((MovieInfo)selectedItem).LinkUrl, false, false);
                            }
                        }
                    }
                    else if (e.Key == Key.P && boxVideoItems.SelectedItem is MovieInfo)
                    {
                        var mi = (MovieInfo)boxVideoItems.SelectedItem;
                        OnPlay(mi.EmbedUrl);
                    }
                }
            }
        }

        /// <summary>
        /// Selects the first visible item, scrolls to it and gives its container focus. If no
        /// container has been generated for it, the first ScrollViewer found in the tree is
        /// scrolled to the top instead.
        /// </summary>
        private void ScrollToFirstItem()
        {
            if (boxVideoItems.Items != null && boxVideoItems.Items.Count > 0)
            {
                // Brings item containers up to date before they are looked up below.
                boxVideoItems.UpdateLayout();
                boxVideoItems.SelectedItem = boxVideoItems.Items[0];

                if (boxVideoItems.SelectedItem != null)
                {
                    boxVideoItems.ScrollIntoView(boxVideoItems.SelectedItem);

                    var selectedLvi = boxVideoItems.ItemContainerGenerator.ContainerFromItem(boxVideoItems.SelectedItem) as ListViewItem;
                    if (selectedLvi != null)
                    {
                        selectedLvi.Focus();
                    }
                    else
                    {
                        // Find the scroll control, brute force
                        var itm = UIHelper.FindChild<FrameworkElement>(boxVideoItems, i => i is ScrollViewer);
                        if (itm != null)
                        {
                            ((ScrollViewer)itm).ScrollToTop();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The header's Tag holds the property to sort by. Clicking the same column while it is
        /// ascending switches to descending, and any other click sorts ascending. Example: clicking
        /// Name gives ascending, clicking Name again gives descending, a third click gives
        /// ascending again.
        /// </summary>
        private void SortClick(object sender, RoutedEventArgs e)
        {
            logger.Trace("SortClick");
            // Get clicked column
            var curHeader = sender as GridViewColumnHeader;
            var curSortProp = curHeader.Tag as string;
            // Remove old sort adorner
            if (_CurSortCol != null)
            {
                // The old arrow is removed from the header it was drawn on, which may be a
                // different column from the one just clicked.
                WDocument.AdornerLayer.GetAdornerLayer(_CurSortCol).Remove(_CurAdorner);
                gridVideoItems.Items.SortDescriptions.Clear();
            }
            // Define new sort direction
            var newSortDir = ListSortDirection.Ascending;
            if (_CurSortCol == curHeader && _CurAdorner.Direction == newSortDir)
            {
                newSortDir = ListSortDirection.Descending;
            }
            // Save the acutal data to later compare
            _CurSortCol = curHeader;
            // Create new adorner and insert
            _CurAdorner = new SortAdorner(_CurSortCol, newSortDir);
            WDocument.AdornerLayer.GetAdornerLayer(_CurSortCol).Add(_CurAdorner);
            // Set SortDecsripton for the ListView.Items
            gridVideoItems.Items.SortDescriptions.Clear();
            gridVideoItems.Items.SortDescriptions.Add(new SortDescription(curSortProp, newSortDir));

            // sort after priority
            if (curSortProp != "PriorityIndex")
            {
                gridVideoItems.Items.SortDescriptions.Add(new SortDescription("PriorityIndex", ListSortDirection.Ascending));
            }
        }

        /// <summary>
        /// Gives the button a drop-shadow glow in the given color and animates its blur from 0 to
        /// 15. The duration of 5000 ticks (0.5 ms) at SpeedRatio 0.001 runs for about 0.5 s. It
        /// plays twice, so about 1 s in total, and HoldEnd leaves the blur at 15 afterwards.
        /// </summary>
        private void StartDownloadAnimation(Color color, Button animationTarget)
        {
            animationTarget.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 00, ShadowDepth = 0, Color = color };
            var story = new System.Windows.Media.Animation.Storyboard();
            if (story.Children.Count == 0)
            {
                var dAnimation = new System.Windows.Media.Animation.DoubleAnimation(0, 15, new Duration(new TimeSpan(5000)));
                dAnimation.SpeedRatio = 0.001;
                dAnimation.FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd;
                dAnimation.RepeatBehavior = new System.Windows.Media.Animation.RepeatBehavior(2);
                dAnimation.BeginTime = new TimeSpan(0, 0, 0);
                story.Children.Add(dAnimation);
                System.Windows.Media.Animation.Storyboard.SetTarget(dAnimation, animationTarget);
                System.Windows.Media.Animation.Storyboard.SetTargetProperty(dAnimation, new PropertyPath("Effect.BlurRadius"));
            }
            story.Begin();
        }

        /// <summary>
        /// A double click downloads the clicked item. A single click opens the item's group, if it
        /// has one, using the item's name as the group name.
        /// </summary>
        private void VideoItem_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (e.ClickCount == 2)
                {
                    if (((Grid)sender).Tag is MovieInfo)
                    {
                        var mis = (MovieInfo)((Grid)sender).Tag;
                        // The Tag has already tested as MovieInfo, so this string cast always
                        // gives null. The double click therefore downloads whenever the item has a
                        // link.
                        var groupID = ((Grid)sender).Tag as string;
                        if (string.IsNullOrEmpty(groupID) && !string.IsNullOrEmpty(mis.LinkUrl))
                        {
                            InitDownload(mis.LinkUrl, false, false);
                        }
                    }
                }
                else
                {
                    if (((Grid)sender).Tag is MovieInfo)
                    {
                        var mis = (MovieInfo)((Grid)sender).Tag;
                        var groupID = ((Grid)sender).Tag as string;
                        // Because the Tag-derived value is null here, the group always comes from
                        // the item's GroupID.
                        if (string.IsNullOrEmpty(groupID))
                        {
                            groupID = mis.GroupID;
                        }
                        if (!string.IsNullOrEmpty(groupID))
                        {
                            OnExpandGroup(groupID, mis.VideoName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Groups items by their full runtime type name, so MovieInfo and FeedItemInfo items never
        /// share a group. Null items go into a group named THIS.
        /// </summary>
        private class MyGroupDescription : GroupDescription
        {
            public override object GroupNameFromItem(object item, int level, System.Globalization.CultureInfo culture)
            {
                if (item == null)
                {
                    return "THIS";
                }
                else
                {
                    return item.GetType().ToString();
                }
            }
        }
    }

    /// <summary>
    /// Picks the grid row template: FeedItemTemplate for feed items, and VideoItemTemplate for
    /// anything else, including a null item. Both are looked up as resources starting from the
    /// container.
    /// </summary>
    public class GridViewTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate
            SelectTemplate(object item, DependencyObject container)
        {
            var element = container as FrameworkElement;

            if (element != null && item != null)
            {
                if (item is FeedItemInfo)
                    return element.FindResource("FeedItemTemplate") as DataTemplate;
                else
                    return element.FindResource("VideoItemTemplate") as DataTemplate;
            }
            else
            {
                return element.FindResource("VideoItemTemplate") as DataTemplate;
            }
        }
    }
}
