/*
 * Fetches every configured feed on a background worker, turns RSS items and Atom entries into
 * FeedItemInfo records and shows them in the items explorer. A refresh is started by
 * UpdatePanelData, which is called by the timer, by the panel's first hidden-to-visible change, by
 * changes to the feed collection and by the update button. UpdatePanelData guards against
 * overlapping runs. DoWork reads each feed, parses it, stamps its DownloadSince and saves the feed
 * list. The completion handler fills the list on the dispatcher, raises NewDownloadTasks for items
 * flagged for immediate download, then clears the busy state through SetState. Explorer and
 * context-menu actions are re-raised as this panel's Play, Download and Browse events, and a combo
 * box filters the list by feed.
 */
#region using

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Xml;
using System.Xml.Linq;
using NLog;
using VD.Core;
using VD.Core.Common;
using VD.Core.ErrorManagement;
using VD.Core.Feeds;
using VD.Core.Settings;
using VD.Core.Video;
using WPFLocalization;
using LogManager = VD.Core.ErrorManagement.LogManager;

#endregion using

namespace TelmeLin.UI
{
    /// <summary>
    /// Interaction logic for RssPanel.xaml
    /// </summary>
    public partial class RssPanel : UserControl
    {
        #region Private fields

        /// <summary>
        /// Shared trace logger for the panel; it is separate from LogManager.Instance, which
        /// records the user-visible info and error entries.
        /// </summary>
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        #endregion Private fields

        #region Constructor

        /// <summary>
        /// The order matters here. InitializeComponent must run before UpdateFeedFilterOptions
        /// touches cbMyLists. InitWorker must run before the timer starts, because the timer
        /// handler locks on backgroundWorker and a null lock target would throw.
        /// </summary>
        public RssPanel()
        {
            logger.Trace("Init RssPanel");
            this.InitializeComponent();

            InitWorker();

            UpdateFeedFilterOptions();
            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(RssPanel_IsVisibleChanged);
            ApplicationSettings.Instance.Saved += new EventHandler(Instance_Saved);

            // The setting is in minutes and the timer takes milliseconds, so a value of 30 gives
            // 30 * 60 * 1000 = 1,800,000 ms. The value must be positive, since a timer interval of
            // zero is rejected. Elapsed fires on a thread-pool thread.
            updateTimer = new System.Timers.Timer(ApplicationSettings.Instance.FeedsUpdateRegularity * 60 * 1000);
            updateTimer.Elapsed += new System.Timers.ElapsedEventHandler(updateTimer_Elapsed);
            updateTimer.Start();
            InitWarningMessage();

            // Sorts newest first, so freshly published items appear at the top after each Fill.
            itemsExplorer.SetSortOrder("Published", ListSortDirection.Descending);
            itemsExplorer.Download += new EventHandler<DownloadEventArgs>(OnDownload);
            itemsExplorer.Play += new EventHandler<UrlEventArgs>(itemsExplorer_Play);
            itemsExplorer.Browse += new EventHandler<UrlEventArgs>(itemsExplorer_Browse);
            itemsExplorer.AskMore += new EventHandler<EventArgs>(itemsExplorer_AskMore);

        }

        /// <summary>
        /// Shows the "no feeds" warning only while the feed collection is empty. It also subscribes
        /// to collection changes so that the warning, the filter list and the data stay in step
        /// with edits.
        /// </summary>
        private void InitWarningMessage()
        {
            txtWarning.Visibility = FeedsManager.Instance.FeedDescriptions.Count > 0 ? Visibility.Hidden : Visibility.Visible;
            FeedsManager.Instance.FeedDescriptions.CollectionChanged += new NotifyCollectionChangedEventHandler(Instance_CollectionChanged);
        }

        #endregion Constructor

        /// <summary>
        /// Periodic refresh timer; its interval is set in the constructor and updated whenever
        /// settings are saved.
        /// </summary>
        private System.Timers.Timer updateTimer;
        /// <summary>
        /// Set to true the first time a refresh actually starts, from any trigger. After that,
        /// becoming visible no longer starts a refresh.
        /// </summary>
        private bool IsFirstTimeUpdated = false;

        #region BackgroundWorker
        /// <summary>
        /// The worker also serves as the lock object in UpdatePanelData, so it must be assigned
        /// before any refresh can be requested.
        /// </summary>
        private BackgroundWorker backgroundWorker;
        private void InitWorker()
        {
            backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWork);
            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_RunWorkerCompleted);
        }

        /// <summary>
        /// BackgroundWorker raises this on the context of the thread that called RunWorkerAsync.
        /// When the timer started the run, that is a pool thread, which is why the UI work below is
        /// sent through the dispatcher.
        /// </summary>
        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // The result is unset when DoWork's outer catch handled a failure, such as a
                // failing Save. In that case the list is left unchanged and only the state reset
                // in the finally block runs.
                if (e.Result is IList<FeedItemInfo>)
                {
                    IList<FeedItemInfo> res = (IList<FeedItemInfo>)e.Result;

                    // Each FeedItemInfo is cast to MovieInfo. A failed cast throws, and the outer
                    // catch here logs it as a processing error.
                    IList<MovieInfo> resMovies = res.Cast<MovieInfo>().ToList();
                    IList<MovieInfo> resDownloadMovies = new List<MovieInfo>();
                    // Collects only the items whose DownloadImmediately flag survived the parser's
                    // rule: the feed allows auto-download and the item is new enough.
                    foreach (MovieInfo movieInfo in resMovies) {
                        if (movieInfo.DownloadImmediately)
                        {
                            resDownloadMovies.Add(movieInfo);
                        }
                    }

                    Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            itemsExplorer.Fill(resMovies, false);
                            if (resDownloadMovies.Count > 0)
                            {
                                try
                                {
                                    // A failure in a NewDownloadTasks subscriber is logged at
                                    // debug level only. The list has already been filled by then.
                                    OnNewDownloadTasks(resDownloadMovies);
                                }
                                catch (Exception ex)
                                {
                                    logger.DebugException("RSS Download Notification fail", ex);
                                }
                            }
                        }));
                }

                // The "updated" info entry is written whenever at least one feed is configured,
                // even if some feeds failed and logged their own errors.
                IList<FeedDescription> feeds = FeedsManager.Instance.FeedDescriptions;
                if (feeds.Count > 0)
                {
                    LogManager.Instance.Add(
                        new LogItem()
                        {
                            Description = LocExtension.GetString("RSSUpdatedNotification"),
                            Occured = DateTime.Now,
                            Exception = null,
                            Type = LogItemType.Info
                        });
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Add(new LogItem()
                {
                    Type = LogItemType.Error,
                    Description = LocExtension.GetString("RssProcessingError"),
                    Occured = DateTime.Now,
                    Exception = ex
                });
            }
            finally
            {
                // Runs on success and on failure alike. Without it, IsActive would stay true and
                // UpdatePanelData would refuse every later refresh.
                SetState(false);
            }
        }

        /// <summary>
        /// Runs on a worker thread. The feed list is copied with ToArray so that additions or
        /// removals during the run do not break the loop.
        /// </summary>
        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                FeedDescription[] feeds = FeedsManager.Instance.FeedDescriptions.ToArray();
                IList<FeedItemInfo> results = new List<FeedItemInfo>();

                foreach (FeedDescription feedDescription in feeds)
                {
                    // Each feed has its own try block, so one bad feed is logged and skipped. That
                    // feed's DownloadSince is not advanced, so its items are judged against the
                    // old time on the next run.
                    try
                    {
                        // The provider chosen for the URL is asked for the location's data first.
                        // The XML is then read separately from the same URL.
                        IProtocolProvider protocolProvider = ProtocolProviderFactory.GetProvider(feedDescription.Location.URL);
                        protocolProvider.GetData(feedDescription.Location);

                        // DTDs are allowed so that feeds declaring one still load. The null
                        // resolver stops external references from being resolved.
                        XmlReaderSettings settings = new XmlReaderSettings();
                        settings.ProhibitDtd = false;
                        settings.XmlResolver = null;
                        XDocument infoXML;
                        using (XmlReader reader = XmlReader.Create(feedDescription.Location.URL, settings))
                        {
                            infoXML = XDocument.Load(reader);
                        }

            // Both parsers run on every document. RSS items and Atom entries from the same feed
            // all go into the shared results list.
            ParseRss(feedDescription, infoXML, results, feedDescription.ConversionProfileIdentity , feedDescription.AutoDownload);
                        // Stamped only after a successful parse. On the next run, an item is
                        // flagged for immediate download only if its published date is at or after
                        // this time.
                        feedDescription.DownloadSince = DateTime.Now;
                    }
                    catch (Exception ex)
                    {
                        LogManager.Instance.Add(new LogItem()
                        {
                            Type = LogItemType.Error,
                            Description = LocExtension.GetString("RssProcessingError"),
                            Occured = DateTime.Now,
                            Exception = ex
                        });
                    }
                }
                // Saves the feed list, including the new DownloadSince stamps. If saving throws,
                // the outer catch logs it and no result is set.
                FeedsManager.Instance.Save();
                e.Result = results;
            }
            catch (Exception ex)
            {
                LogManager.Instance.Add(new LogItem()
                {
                    Type = LogItemType.Error,
                    Description = LocExtension.GetString("RssProcessingError"),
                    Occured = DateTime.Now,
                    Exception = ex
                });
            }
        }

        #endregion BackgroundWorker

        #region Event handling

        /// <summary>
        /// Raised on whichever thread changed the collection. It rebuilds the filter choices,
        /// updates the warning and requests a refresh, which UpdatePanelData ignores while a run is
        /// active.
        /// </summary>
        private void Instance_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            UpdateFeedFilterOptions();
            txtWarning.Visibility = FeedsManager.Instance.FeedDescriptions.Count > 0 ? Visibility.Hidden : Visibility.Visible;
            UpdatePanelData();
        }

        /// <summary>
        /// Picks up a changed update frequency without restarting the panel, using the same
        /// minutes-to-milliseconds conversion as the constructor.
        /// </summary>
        private void Instance_Saved(object sender, EventArgs e)
        {
            updateTimer.Interval = ApplicationSettings.Instance.FeedsUpdateRegularity * 60 * 1000;
        }

        /// <summary>
        /// Called on a pool thread. UpdatePanelData does its own locking, so no dispatching is
        /// needed here.
        /// </summary>
        private void updateTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            UpdatePanelData();
        }

        /// <summary>
        /// Fires only on a hidden-to-visible change, and only before any refresh has started.
        /// Showing the panel again later does not refetch.
        /// </summary>
        private void RssPanel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsFirstTimeUpdated && (bool)e.NewValue && !(bool)e.OldValue)
            {
                UpdatePanelData();
            }
        }

        public void UpdatePanelData()
        {
            // Guards against overlapping runs: the timer, the button and the visibility handler
            // can all call this, the timer from a pool thread, so the check and the start are
            // locked together. IsActive is set only through a dispatched SetState, so the IsBusy
            // check is what covers the gap before that lands.
            lock (backgroundWorker)
            {
                if (!IsActive && !backgroundWorker.IsBusy)
                {
                    // Set on any trigger, so a button or timer refresh also suppresses the
                    // visibility-triggered first update.
                    IsFirstTimeUpdated = true;
                    SetState(true);
                    backgroundWorker.RunWorkerAsync();
                }
            }
        }
        /// <summary>
        /// Tries both formats on the same document. A plain RSS document has no Atom entries and an
        /// Atom document has no unqualified item elements, so normally only one parser adds
        /// results.
        /// </summary>
        private void ParseRss(FeedDescription feed, XDocument infoXML, IList<FeedItemInfo> results, string preferedProfileIdentity, bool downloadImmediately)
        {
            ParseRssFeed(feed, infoXML, results, preferedProfileIdentity, downloadImmediately);
            ParseAtomFeed(feed, infoXML, results, preferedProfileIdentity, downloadImmediately);
        }
        /// <summary>
        /// Reads Atom entries. For each one it picks a thumbnail, a playable link and a published
        /// date, and adds an item only when a link with a known download handler was found.
        /// </summary>
        private void ParseAtomFeed(FeedDescription feed, XDocument infoXML, IList<FeedItemInfo> results, string preferedProfileIdentity, bool downloadImmediately) 
        {
            foreach (var item in infoXML.Descendants(XName.Get("entry","http://www.w3.org/2005/Atom")))
            {
                try
                {
                    XElement itemTitle = item.Element(XName.Get("title", "http://www.w3.org/2005/Atom"));
                    XElement itemImage = item.Element(XName.Get("logo", "http://www.w3.org/2005/Atom"));
                    XElement itemContent = item.Element(XName.Get("content", "http://www.w3.org/2005/Atom"));
                    XElement itemDate = item.Element(XName.Get("published", "http://www.w3.org/2005/Atom"));
                    
          		    // Media RSS group and thumbnail elements, plus a fallback upload date from the
          		    // gdata namespace when the Atom published date is missing.
          		    XElement groupEl = item.Element(XName.Get("group","http://search.yahoo.com/mrss/"));
                    XElement thumbnailEl = item.Element(XName.Get("thumbnail", "http://search.yahoo.com/mrss/"));
                    if (null == itemDate)  {
                        itemDate = item.Element(XName.Get("uploaded", "http://gdata.youtube.com/schemas/2007"));
                    }
                    
                    string imgUrl = null;
                    // The thumbnail source is chosen in this order: Atom logo (its url attribute,
                    // else its text), then a direct media thumbnail, then a thumbnail inside the
                    // media group, then the first image src found in the content.
                    if (itemImage != null) {
                        XAttribute itemImageURL = itemImage.Attribute(XName.Get("url", "http://www.w3.org/2005/Atom"));
                        if (itemImageURL != null)
                        {
                            imgUrl = itemImage.Attribute(XName.Get("url", "http://www.w3.org/2005/Atom")).Value;
                        }
                        else if(itemImage.Value != null){
                            imgUrl = itemImage.Value;
                        }else{
                            imgUrl = null;
                        }
                    } else if (thumbnailEl != null) {
                        // The url attribute is accepted either unqualified or in the media
                        // namespace.
                        XAttribute thumbnailUrl = thumbnailEl.Attribute("url") ?? thumbnailEl.Attribute(XName.Get("url", "http://search.yahoo.com/mrss/"));
                        imgUrl = thumbnailUrl != null ? thumbnailUrl.Value : null;
                    }
                    else if (groupEl != null){
                        // For grouped media the upload date inside the group is used when no date
                        // was found on the entry.
                        if (itemDate == null) {
                            itemDate = groupEl.Element(XName.Get("uploaded", "http://gdata.youtube.com/schemas/2007"));
                        }
                        thumbnailEl = groupEl.Element(XName.Get("thumbnail", "http://search.yahoo.com/mrss/"));
                        if (thumbnailEl != null) {
                            imgUrl = thumbnailEl.Attribute("url").Value;
                        }else{
                            imgUrl = null;
                        }
                    }else{
                        imgUrl = (null != itemContent) ? GetImgUrlSubstr(itemContent.Value) : null; 
                    }

                    string itemURL = null;
                    // Each link's text is tried first, then its href. Every candidate is tested
                    // with GetHandlerByURL, and the last link with a handler wins. For example, if
                    // both an alternate link and a self link have handlers, the later one is used.
                    foreach(var link in item.Elements(XName.Get("link", "http://www.w3.org/2005/Atom"))){
                        string theURL = (null != link) ? (!string.IsNullOrEmpty(link.Value) ? link.Value : ((null != link.Attribute(XName.Get("href"))) ? link.Attribute(XName.Get("href")).Value : string.Empty)) : string.Empty ;
                        VideoDownloadHandler handler = theURL.GetHandlerByURL();
                        if (handler != null)
						{
                            itemURL = theURL;
						}
					} 
                         
                    // Dates are parsed with the invariant culture. Unparsable text leaves the
                    // published date null instead of throwing.
                    DateTime publishedDate = DateTime.Now;
                    DateTime? published = (null != itemDate && !string.IsNullOrEmpty(itemDate.Value) && DateTime.TryParse(itemDate.Value, CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.None, out publishedDate )) ?
                        (DateTime?)publishedDate : null;
            
               	    // If DownloadSince is null(doesn't have download history), or the publish date is null(doesn't have published date property), then it should be downloaded
                     // otherwise, only download videos that publish date is larger than DownloadSince property
                    bool download = (feed.DownloadSince != null && null != itemDate && !string.IsNullOrEmpty(itemDate.Value)) ? ((feed.DownloadSince != null && published!=null) ? (published >= feed.DownloadSince) : false) : true;
                    
                    
                    // Entries with no recognised video link are dropped entirely, even if they
                    // have a title and thumbnail.
                    if (!String.IsNullOrEmpty(itemURL)) {
                        results.Add(new FeedItemInfo()
                            {
                                Feed = feed,
                                #region rss item element
                                VideoName = (null != itemTitle) ? itemTitle.Value.Replace("\n", " ").Trim() : string.Empty,

                                LinkUrl = itemURL.Replace("http://youtube.com/?v=", "http://www.youtube.com/watch?v="),

                                ThumnailUrl = imgUrl,

                                PreferedConversionProfileIdentity = preferedProfileIdentity,

                                DownloadImmediately = downloadImmediately && download,

                                DefaultDownloadLocation = feed.DefaultLocation,
                                Published = published,
                                #endregion
                            });
                    }
                }
                catch (Exception ex)
                {
                    // A malformed entry is logged at trace level and skipped. The rest of the feed
                    // still parses.
                    logger.TraceException("Rss item parse exception", ex);
                }
            }
        }
        
        /// <summary>
        /// Reads RSS items by their unqualified names. The item's link alone decides whether it is
        /// kept, and its description supplies the thumbnail.
        /// </summary>
        private void ParseRssFeed(FeedDescription feed, XDocument infoXML, IList<FeedItemInfo> results, string preferedProfileIdentity, bool downloadImmediately)
        {
            foreach (var item in infoXML.Descendants("item"))
            {
                try
                {
                    XElement itemLink = item.Element(XName.Get("link"));
                    XElement itemTitle = item.Element(XName.Get("title"));
                    XElement itemDescription = item.Element(XName.Get("description"));
                    XElement itemDate = item.Element(XName.Get("pubDate")); 

                    // A missing link becomes an empty string, which the check below drops.
                    string url = itemLink != null ? itemLink.Value : string.Empty;

                    DateTime dateTime = DateTime.Now;
                    // Same date rule as the Atom parser: a missing, empty or unparsable pubDate
                    // gives a null published date.
                    DateTime? published = null != itemDate && !string.IsNullOrEmpty(itemDate.Value) && DateTime.TryParse(itemDate.Value, CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.None, out dateTime) ? (DateTime?)dateTime : null;

                    // If DownloadSince is null(doesn't have download history), or the publish date is null(doesn't have published date property), then it should be downloaded
                    // otherwise, only download videos that publish date is larger than DownloadSince property
                    bool download = (feed.DownloadSince != null && null != itemDate && !string.IsNullOrEmpty(itemDate.Value)) ? ((feed.DownloadSince != null && published != null) ? (published >= feed.DownloadSince) : false) : true;

                    // Only items whose link has a download handler are kept.
                    if (!string.IsNullOrEmpty(url))
                    {
                        VideoDownloadHandler handler = url.GetHandlerByURL();
                        if (handler != null)
                        {
                            results.Add(new FeedItemInfo()
                            {
                                Feed = feed, 
                                #region rss item element 
                                VideoName = itemTitle != null ? itemTitle.Value.Replace("\n", " ").Trim() : string.Empty, 
                                LinkUrl = url.Replace("http://youtube.com/?v=", "http://www.youtube.com/watch?v="),
                                ThumnailUrl = itemDescription != null ? GetImgUrlSubstr(itemDescription.Value) : string.Empty,
                                PreferedConversionProfileIdentity = preferedProfileIdentity, 
                                DownloadImmediately = downloadImmediately && download,
                                DefaultDownloadLocation = feed.DefaultLocation,
                                Published = published,

                                #endregion rss item element 
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.TraceException("Rss item parse exception", ex);
                }
            }
        }

        /// <summary>
        /// Scans the HTML text for src=" attributes. It returns the first value containing .jpg,
        /// .gif or .png, or null when none is found.
        /// </summary>
        private string GetImgUrlSubstr(string text)
        {
            string imgUrlWordStart = "src=\"";
            do
            {
                // Takes the value between the next src=" marker and the closing quote, as returned
                // by JustAfter. A null means no further marker exists.
                string imgURL = TextUtil.JustAfter(text, imgUrlWordStart, "\"");

                if (imgURL == null) {
                    return null;
                }
	            // For example, given text with src="a.php" followed by src="b.png", the first
	            // candidate fails this test. The text is then cut just past the start of a.php,
	            // the next pass finds b.png and returns it.
	            if (imgURL.Contains(".jpg") || imgURL.Contains(".gif") || imgURL.Contains(".png"))
	            {
		            return imgURL;	
	            }
	            else
	            {
                    // Cuts the text one character into the rejected candidate, so that the marker
                    // just used is consumed and the next search moves forward. If the candidate is
                    // as long as the text, nothing is left to scan.
                    if (text.Length > imgURL.Length)
                    {
                        text = text.Substring(text.IndexOf(imgURL) + 1);
                    }
                    else
                    {
                        text = string.Empty;
                    }
	            }
            } while (text.Length > imgUrlWordStart.Length);
            return null;
        }

        #endregion Functions

        #region Progress Reporting

        /// <summary>
        /// Raised on every IsActive assignment. Because SetState assigns it through the dispatcher,
        /// subscribers are called on the UI thread.
        /// </summary>
        public event EventHandler ActivityChange;

        private bool isActive = false;

        /// <summary>
        /// True from the dispatched SetState(true) until the completion handler's SetState(false).
        /// UpdatePanelData reads it to refuse overlapping refreshes.
        /// </summary>
        public bool IsActive
        {
            get
            {
                logger.Trace(string.Format("IsActive={0}", isActive));

                return isActive;
            }
            set
            {
                logger.Trace(string.Format("set IsActive={0}", value));
                isActive = value;
                OnActivityChanged();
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
        /// Sends the change to the UI thread, so both the worker completion and the pool-thread
        /// timer can call it. The flag is captured by the lambda, and a wait cursor shows while a
        /// run is active.
        /// </summary>
        private void SetState(bool isActive)
        {
            logger.Trace(string.Format("SetState isActive={0}", isActive));

            this.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        if (isActive)
                        {
                            IsActive = true;
                            this.Cursor = Cursors.Wait;
                        }
                        else
                        {
                            IsActive = false;
                            this.Cursor = Cursors.Arrow;
                        }
                    }));
        }

        #endregion Progress Reporting

        #region video items explorer methods

        /// <summary>
        /// Only logs; asking for more items has no effect in this panel.
        /// </summary>
        private void itemsExplorer_AskMore(object sender, EventArgs e)
        {
            logger.Trace("itemsExplorer_AskMore");
        }

        /// <summary>
        /// Re-raised as this panel's Play event with the explorer's URL.
        /// </summary>
        private void itemsExplorer_Play(object sender, UrlEventArgs e)
        {
            logger.Trace("itemsExplorer_Play");
            OnPlay(e.Url);
        }

        private void itemsExplorer_Browse(object sender, UrlEventArgs e)
        {
            logger.Trace("itemsExplorer_Browse");
            OnBrowse(e.Url);
        }

        #endregion video items explorer methods

        #region Events

        public event EventHandler<UrlEventArgs> Play;
        public event EventHandler<DownloadEventArgs> Download;
        public event EventHandler<UrlEventArgs> Browse;
        public event EventHandler<EventArgs<string>> OpenSettings;
        /// <summary>
        /// Carries the items from a refresh that were flagged for immediate download. It is raised
        /// only when there is at least one such item.
        /// </summary>
        public event EventHandler<EventArgs<IList<MovieInfo>>> NewDownloadTasks;
        #endregion Events

        #region Callbacks

        /// <summary>
        /// Passes the explorer's download request on unchanged, with this panel as sender.
        /// </summary>
        private void OnDownload(object sender, DownloadEventArgs e)
        {
            logger.Trace("OnDownload");
            if (Download != null)
            {
                Download(this, e);
            }
        }

        private void OnPlay(string url)
        {
            logger.Trace("OnPlay");
            if (Play != null)
            {
                Play(this, new UrlEventArgs() { Url = url });
            }
        }

        private void OnBrowse(string url)
        {
            if (Browse != null)
            {
                Browse(this, new UrlEventArgs() { Url = url });
            }
        }
        /// <summary>
        /// Called on the dispatcher from the completion handler. Exceptions from subscribers are
        /// caught there.
        /// </summary>
        private void OnNewDownloadTasks(IList<MovieInfo> movieInfos)
        {
            if (NewDownloadTasks != null)
            {
                NewDownloadTasks(this, new EventArgs<IList<MovieInfo>>(movieInfos));
            }
        }
        #endregion Callbacks

        #region Context menu callbacks

        /// <summary>
        /// Copies the link of the single selected item. It does nothing when nothing is selected.
        /// </summary>
        private void MenuContextItemCopyURL_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItemCopyURL_Click");
            if (itemsExplorer.SelectedItem != null)
            {
                Clipboard.SetText(itemsExplorer.SelectedItem.LinkUrl);
            }
        }

        /// <summary>
        /// Opens the selected video through the Browse event, not Play.
        /// </summary>
        private void MenuContextItemOpenVideo_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItemOpenVideo_Click");
            if (itemsExplorer.SelectedItem != null)
            {
                OnBrowse(itemsExplorer.SelectedItem.LinkUrl);
            }
        }

        /// <summary>
        /// Starts a download for every selected item, not just the focused one.
        /// </summary>
        private void MenuContextItemDownloadVideo_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItemDownloadVideo_Click");
            foreach (MovieInfo info in itemsExplorer.SelectedItems)
            {
                itemsExplorer.InitDownload(info.LinkUrl, false, false);
            }
        }

        #endregion Context menu callbacks

        #region Feed's filter selector

        /// <summary>
        /// The first entry is a placeholder FeedDescription named with the localised "all feeds"
        /// text. Selection handling recognises it by that name.
        /// </summary>
        public void UpdateFeedFilterOptions()
        {
            cbMyLists.Items.Clear();
            cbMyLists.Items.Add(new FeedDescription() { Name = LocExtension.GetString("AllFeeds") });
            foreach (FeedDescription feedDescription in FeedsManager.Instance.FeedDescriptions)
            {
                cbMyLists.Items.Add(feedDescription);
            }
        }

       

        /// <summary>
        /// Filters by reference equality on the item's Feed, so only items produced from this exact
        /// FeedDescription object match. A null argument clears the filter. Nothing happens before
        /// the explorer is initialised.
        /// </summary>
        private void SetFilter(FeedDescription feedDescription)
        {
            if (itemsExplorer != null && itemsExplorer.IsInitialized)
            {
                if (feedDescription != null)
                {
                    itemsExplorer.Filter = (object obj) =>
                    {
                        return obj is FeedItemInfo && ((FeedItemInfo)obj).Feed == feedDescription;
                    };
                }
                else
                {
                    itemsExplorer.Filter = null;
                }
            }
        }

        /// <summary>
        /// The placeholder is detected by name. A real feed whose name equals the localised "all
        /// feeds" text would therefore also clear the filter.
        /// </summary>
        private void cbMyLists_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender != null && e.AddedItems.Count > 0)
            {
               FeedDescription feedDescription = (FeedDescription)e.AddedItems[0];

                if (feedDescription.Name != LocExtension.GetString("AllFeeds"))
                {
                    SetFilter(feedDescription);
                }
                else
                {
                    SetFilter(null);
                }
            }
        }

        #endregion Feed's filter selector

        /// <summary>
        /// Asks the host to open settings at the tab named tabRss.
        /// </summary>
        private void OnOpenSettings()
        {
            if (OpenSettings != null)
            {
                OpenSettings(this, new EventArgs<string>("tabRss"));
            }
        }

        /// <summary>
        /// The warning is shown when no feeds exist, so clicking it leads straight to the feed
        /// settings.
        /// </summary>
        private void txtWarning_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            OnOpenSettings();
        }

        /// <summary>
        /// Manual refresh. It is ignored while a run is active or the worker is busy.
        /// </summary>
        private void btnUpdateFeed_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            UpdatePanelData();
        }
    }
}
