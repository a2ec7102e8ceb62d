/*
 * Runs video searches on a background thread and shows the results in one of two explorers: the
 * main result list or the contents of an expanded playlist group. The search button, Enter in the
 * text box, and a group expansion build a SearchParameters object and start a thread running
 * Search. Search marshals busy state to the dispatcher, calls VideoSearchManager.SearchVideos, and
 * fills or appends the results. Its finally block then stores the parameters in the explorer's
 * Tag, shows that explorer and clears the busy state. An AskMore request later resumes from that
 * Tag. Play, browse, download and batch-download requests from either explorer are raised again as
 * the panel's own events, and any feeds found in the results can be passed on through AddFeeds.
 */
using System;
using System.Linq;
using VD.Core.Video;
using System.Windows;
using System.Collections;
using VD.Core;
using System.Windows.Controls;
using VD.Core.Integration;
using System.Windows.Input;
using VD.Core.Settings;
using VD.Core.Video.Search;
using VD.Core.ErrorManagement;
using WPFLocalization;
using System.Threading;
using System.Collections.Generic;
using VD.Core.Feeds;
using System.ComponentModel;
using NLog;

using Label = System.Windows.Controls.Label;
using LogManager = VD.Core.ErrorManagement.LogManager;

namespace TelmeLin.UI
{
	/// <summary>
	/// Interaction logic for SearchPanel.xaml
	/// </summary>
	public partial class SearchPanel : UserControl, INotifyPropertyChanged
	{
		/// <summary>
		/// Base page unit. A new search requests four times this (40) results, and a returned page
		/// of at least this many (10) tells the explorer that more results may exist.
		/// </summary>
		private const int DEFAULT_PAGESIZE = 10;
		/// <summary>
		/// Running count of results for the current search. It is written on the search thread and
		/// reset by InitSearch and by Search whenever a search starts at index 0.
		/// </summary>
		private int items_count = 0;
		/// <summary>
		/// Holds only the most recently started search thread; StopSearch aborts this one.
		/// </summary>
		private Thread videoSearchThread;
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();       
		public event EventHandler<UrlEventArgs> Play;
		public event EventHandler<DownloadEventArgs> Download;
		public event EventHandler<UrlEventArgs> Browse;
		public event EventHandler<BatchDownloadEventArgs> BatchDownload;
        public event EventHandler<AddFeedsEventArgs> AddFeeds;

		/// <summary>
		/// The DataContext is the panel itself, so XAML bindings reach SearchName, FeedsAvailable
		/// and ShowFeedCaption. Both explorers get identical handlers, so a request from either one
		/// takes the same path.
		/// </summary>
		public SearchPanel()
		{
			this.DataContext = this;
			InitializeComponent();

			this.itemsExplorer.GoBack += new EventHandler<EventArgs>(itemsExplorer_GoBack);
			this.itemsExplorer.BatchDownload += new EventHandler<BatchDownloadEventArgs>(itemsExplorer_BatchDownload);
			this.playlistExplorer.GoBack += new EventHandler<EventArgs>(itemsExplorer_GoBack);
			this.playlistExplorer.BatchDownload += new EventHandler<BatchDownloadEventArgs>(this.itemsExplorer_BatchDownload);
			foreach (VideoItemsExplorer explorer in new[] { this.itemsExplorer, this.playlistExplorer })
			{
				explorer.Download += new EventHandler<DownloadEventArgs>(OnDownload);
				explorer.Play += new EventHandler<UrlEventArgs>(itemsExplorer_Play);
				explorer.Browse += new EventHandler<UrlEventArgs>(itemsExplorer_Browse);
				explorer.AskMore += new EventHandler<EventArgs>(itemsExplorer_AskMore);
				explorer.ExpandGroup += new EventHandler<VideoItemGoupEventArgs>(itemsExplorer_ExpandGroup);
			}
		}

		string _searchName;
		/// <summary>
		/// Equal values are ignored. SetAddFeedMessageText invokes its callback directly, so
		/// passing back the same message text still re-formats the TextBlock against its Tag.
		/// </summary>
		public string SearchName
		{get { return _searchName; }
		set
			{
				if (_searchName == value)
					return;

				_searchName = value;
				NotifyPropertyChanged("SearchName");
				SetAddFeedMessageText(txtBlockRssFeedText, GetAddFeedMessageText(txtBlockRssFeedText));

			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
		private void NotifyPropertyChanged(String info)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(info));
			}
		}

		void itemsExplorer_BatchDownload(object sender, BatchDownloadEventArgs e)
		{
			OnBatchDownload(e);
		}

       
		/// <summary>
		/// Either explorer's back action cancels a running search and then returns to the main
		/// result list, hiding the playlist contents.
		/// </summary>
		void itemsExplorer_GoBack(object sender, EventArgs e)
		{
			if (IsActive)
				StopSearch();
			this.playlistExplorer.Visibility = Visibility.Hidden;
			this.itemsExplorer.Visibility = Visibility.Visible;
		}


		/// <summary>
		/// Enter behaves exactly like the button, so it cancels a search that is already running.
		/// </summary>
		private void txtSearchTop_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == System.Windows.Input.Key.Return)
			{
				btnSearchTop_Click(sender, new RoutedEventArgs());
			}

		}

		/// <summary>
		/// The button toggles. It starts a search when idle and cancels when busy, and SetState
		/// swaps its caption between Search and Cancel to match.
		/// </summary>
		private void btnSearchTop_Click(object sender, RoutedEventArgs e)
		{
			if (!IsActive)
			{
				InitNewSearch();
			}
			else
			{
				StopSearch();
			}
		}

		private void InitNewSearch()
		{
			// A keyword is required unless the my-lists combo is showing, which is the MyVideos
			// mode where the text box is collapsed.
			if (txtSearchTop.Text != string.Empty || this.cbMyLists.Visibility == Visibility.Visible)
			{
				this.InitSearch();
			}
			else
			{
				System.Windows.MessageBox.Show(LocExtension.GetString("EnterKeyword"), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Asterisk);

			}

		}

		void StopSearch()
		{

			// A search thread still alive, running or waiting, is aborted; the UI state is reset.
			if (this.videoSearchThread != null && this.videoSearchThread.IsAlive)
				this.videoSearchThread.Abort();

			// The panel is marked idle immediately instead of waiting for the aborted thread's
			// finally block.
			this.SetState(false);

		}

		/// <summary>
		/// Every call goes through the IsActive setter, which raises ActivityChange even when the
		/// value does not change. The caption cast assumes the button's Content is a TextBlock.
		/// </summary>
		private void SetState(bool isActive)
		{
			if (isActive)
			{
				this.IsActive = true;
				this.Cursor = Cursors.Wait;
				DropDownButton.IsEnabled = false;
				((System.Windows.Controls.TextBlock)btnSearchTop.Content).Text = LocExtension.GetString("Cancel");
				btnSearchTop.Cursor = System.Windows.Input.Cursors.Arrow;

			}
			else
			{
				this.IsActive = false;
				this.Cursor = Cursors.Arrow;
				btnSearchTop.Cursor = System.Windows.Input.Cursors.Arrow;
				DropDownButton.IsEnabled = true;
				((System.Windows.Controls.TextBlock)btnSearchTop.Content).Text = LocExtension.GetString("Search");

			}

		}

		/// <summary>
		/// Enum.Parse throws if the selected value is not a SearchType name. MyVideos is replaced
		/// by the list type chosen in cbMyLists, so the parameters never carry MyVideos.
		/// ResultBrowser stays null, so the results go to itemsExplorer, and start index 0 makes
		/// Search call Fill rather than Append.
		/// </summary>
		private void InitSearch()
		{
			SearchType searchType = (SearchType)Enum.Parse(typeof(SearchType), cbSearchType.SelectedValue.ToString());
			if (searchType == SearchType.MyVideos)
			{
				searchType = (SearchType)Enum.Parse(typeof(SearchType), cbMyLists.SelectedValue.ToString());
			}
			SearchParameters searchParams = new SearchParameters { Keywords = this.txtSearchTop.Text, Type = searchType };
			searchParams.Sites = this.SelectedSites;
			searchParams.SearchStartIndex = 0;
			SearchName = txtSearchTop.Text;
			items_count = 0;
			this.videoSearchThread = new Thread(new ParameterizedThreadStart(Search));
			this.videoSearchThread.Start(searchParams);
				
		}


		/// <summary>
		/// The same parameters object stored by Search is mutated and reused, so a playlist keeps
		/// its ResultBrowser. With 40 items shown, the next start index is 41. If the Tag holds no
		/// parameters, a fresh search from the text box runs instead.
		/// </summary>
		private void ContinueSearch(VideoItemsExplorer objectBrowser)
		{
			var searchParams = objectBrowser.Tag as SearchParameters;
			if (searchParams != null)
			{
				this.videoSearchThread = new Thread(new ParameterizedThreadStart(Search));
				searchParams.SearchStartIndex = objectBrowser.ItemCount + 1;
				this.videoSearchThread.Start(searchParams);
			}
			else
			{
				InitSearch();
			}
		}
		

		

		/// <summary>
		/// Runs on the worker thread. The first Invoke is synchronous, so the busy state and the
		/// cleared feed flag are visible before the request goes out.
		/// </summary>
		private void Search(object criterion)
		{

			this.Dispatcher.Invoke(new ThreadStart(
				() =>
				{
					SetState(true);
					FeedsAvailable = false;
				}), null);
			VideoSearchResult infos = new VideoSearchResult();
			SearchParameters searchParams = criterion as SearchParameters;
			var itemsBrowser = searchParams.ResultBrowser != null ? searchParams.ResultBrowser : itemsExplorer; 

			try
			{
				int pageSize;
				if (this.items_count > 0)
					pageSize = this.items_count * 2;
				else
					pageSize = DEFAULT_PAGESIZE * 4;


				// ExpandGroup does not reset items_count, so this reset is what starts a playlist
				// search cleanly. A new search then requests 4 × 10 = 40 results, continuations
				// also request 40, and the size is capped at 50.
				if (searchParams.SearchStartIndex == 0)
				{
					this.items_count = 0;
					if (this.items_count > 0)
						pageSize = this.items_count * 2;
					else
						pageSize = DEFAULT_PAGESIZE * 4;
				}
				else
				{
					pageSize = DEFAULT_PAGESIZE * 4;
				}
				if (pageSize > 50)
				{
					pageSize = 50;
				}
				// This blocking call runs off the UI thread. Any failure goes to the catch blocks
				// below, and the finally block still updates the UI.
				infos = VideoSearchManager.SearchVideos(searchParams.Type, searchParams.Keywords, searchParams.SearchStartIndex, pageSize, searchParams.Sites);
				LogManager.Instance.Add(new LogItem { Type = LogItemType.Info, Description = LocExtension.GetString("SearchCompleted"), Occured = DateTime.Now });

				// The explorers and the warning are only touched through the dispatcher, because
				// this code runs on the worker thread.
				this.Dispatcher.BeginInvoke(new ThreadStart(() =>
				{
					if (searchParams.SearchStartIndex == 0)
					{
						FeedsAvailable = false;
						SearchResultFeeds = null;
					}
					int resultsCount = infos.Results.Count;
					// Playlist buttons are shown only for a Playlists search.
					itemsBrowser.DisplayPlaylistButtons = searchParams.Type == SearchType.Playlists;
					if (searchParams.SearchStartIndex == 0)
					{
						// Fill replaces the shown items and Append adds to them. The flag is true
						// when the page had at least 10 results: 40 results give true, 7 give
						// false. After an append, the warning uses the explorer's total, so an
						// empty extra page does not show it while earlier results remain.
						itemsBrowser.Fill(infos.Results, resultsCount >= DEFAULT_PAGESIZE);
						txtWarning.Visibility = resultsCount > 0 ? Visibility.Hidden : Visibility.Visible;
					}
					else
					{
						itemsBrowser.Append(infos.Results, resultsCount >= DEFAULT_PAGESIZE);
						txtWarning.Visibility = itemsBrowser.ItemCount > 0 ? Visibility.Hidden : Visibility.Visible;
					}
				}));
				// Running total of this search. ContinueSearch starts from the list's own count,
				// e.g. at 41 after a first page of 40.
				items_count += infos.Results.Count;
				
			}
			catch (ThreadAbortException)
			{
			
			}
			catch (TelmeLinException ex)
			{

				// Library errors of type TelmeLinException go only to the application log.
				LogManager.Instance.Add(new LogItem { Type = LogItemType.Error, Description = ex.Message, Occured = DateTime.Now, Exception = ex });

			}
			catch (Exception ex)
			{
				// Any other failure is also written to NLog at debug level before being logged for
				// the user. An abort from StopSearch is swallowed by the empty catch above, and
				// this finally block still runs.
				logger.DebugException("Search failed", ex);
				LogManager.Instance.Add(new LogItem { Type = LogItemType.Error, Description = ex.Message, Occured = DateTime.Now, Exception = ex });
			}
			finally
			{

				this.Dispatcher.Invoke(
					new ThreadStart(() =>
					{
						// FeedsAvailable becomes true only when at least one non-null feed came
						// back.
						if (searchParams != null && infos != null && infos.Feeds !=null)
						{
							FeedsAvailable = infos.Feeds.Count(feed => feed != null) > 0;
							
							SearchResultFeeds = infos.Feeds;

						}

						// Saving the parameters on the explorer is what lets AskMore continue this
						// search. The explorer that received the results is the one made visible.
						itemsBrowser.Tag = searchParams;
						if (itemsBrowser == this.itemsExplorer)
						{
							this.itemsExplorer.Visibility = Visibility.Visible;
							this.playlistExplorer.Visibility = Visibility.Hidden;
						}
						else if (itemsBrowser == this.playlistExplorer)
						{
							this.itemsExplorer.Visibility = Visibility.Hidden;
							this.playlistExplorer.Visibility = Visibility.Visible;
						}
						this.SetState(false);
					}

				));
			}
				

			
		}

		/// <summary>
		/// Exposes the text box content to other code, writing a trace entry on every read and
		/// write.
		/// </summary>
		public string SearchCriterion 
		{ 
			get 
			{
				logger.Trace($"SearchCriterion={this.txtSearchTop.Text}");
				return this.txtSearchTop.Text;
			}
			set 
			{
				logger.Trace($"set SearchCriterion={value}");
				this.txtSearchTop.Text = value;
			
			}
		}

		public event EventHandler ActivityChange;
		/// <summary>
		/// Every assignment raises ActivityChange, whether or not the value changed.
		/// </summary>
		public bool IsActive
		{
			get
			{
				return isActive;
			}
			set
			{
				isActive = value;
				this.OnActivityChanged();
			}
		}

		private void OnActivityChanged()
		{
			if (this.ActivityChange != null)
				this.ActivityChange(this, new EventArgs());
		}

		

		bool isActive;

	



		/// <summary>
		/// The event is always marked handled, suppressing the default opening, and the menu is
		/// opened manually below the button.
		/// </summary>
		void btnSearchTop_ContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
			if(this.btnSearchTop.ContextMenu!=null)
			{
				this.btnSearchTop.ContextMenu.PlacementTarget=this.btnSearchTop;
				this.btnSearchTop.ContextMenu.Placement=System.Windows.Controls.Primitives.PlacementMode.Bottom;
				System.Windows.Controls.ContextMenuService.SetPlacement(this.btnSearchTop, System.Windows.Controls.Primitives.PlacementMode.Bottom);
				this.btnSearchTop.ContextMenu.IsOpen = true;
			}
			e.Handled=true;

		}

		/// <summary>
		/// Opens the same menu below the search button when the drop-down part is clicked.
		/// </summary>
		protected void DropDownButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if(this.btnSearchTop.ContextMenu!=null)
			{
				this.btnSearchTop.ContextMenu.PlacementTarget=this.btnSearchTop;
				this.btnSearchTop.ContextMenu.Placement=System.Windows.Controls.Primitives.PlacementMode.Bottom;
				System.Windows.Controls.ContextMenuService.SetPlacement(this.btnSearchTop, System.Windows.Controls.Primitives.PlacementMode.Bottom);
				this.btnSearchTop.ContextMenu.IsOpen = true;
			}

		}

		/// <summary>
		/// Copying uses only the single SelectedItem, while downloading and sharing act on every
		/// selected item.
		/// </summary>
		private void MenuContextItemCopyURL_Click(object sender, RoutedEventArgs e)
		{
			if(this.itemsExplorer.SelectedItem !=null)
			{
				Clipboard.SetText(this.itemsExplorer.SelectedItem.LinkUrl);
			}

		}

		private void MenuContextItemOpenVideo_Click(object sender, RoutedEventArgs e)
		{
			if(this.itemsExplorer.SelectedItem !=null)
			{
				this.OnBrowse(this.itemsExplorer.SelectedItem.LinkUrl);
			}
		}

		private void MenuContextItemDownloadVideo_Click(object sender, RoutedEventArgs e)
		{
			foreach(MovieInfo mi in this.itemsExplorer.SelectedItems) {
				this.itemsExplorer.InitDownload(mi.LinkUrl, false, false);
			}
		}

		

		private void OnPlay(string url)
		{
			if (this.Play != null)
				this.Play(this, new UrlEventArgs { Url = url });
		}

		private void OnBrowse(string url)
		{
			if (this.Browse != null)
				this.Browse(this, new UrlEventArgs { Url = url });
		}
		/// <summary>
		/// The explorer's own arguments are forwarded unchanged, with the panel as sender. Play and
		/// Browse build new UrlEventArgs instead.
		/// </summary>
		private void OnDownload(object sender,DownloadEventArgs e)
		{
			if (this.Download != null)
				this.Download(this, e);
		}

		private void itemsExplorer_Play(object sender, UrlEventArgs e)
		{
			this.OnPlay(e.Url);
		}
		private void itemsExplorer_Browse(object sender, UrlEventArgs e)
		{
			this.OnBrowse(e.Url);
		}
	
		private void itemsExplorer_AskMore(object sender, EventArgs e)
		{

			ContinueSearch(sender as VideoItemsExplorer);
		}
		/// <summary>
		/// Selecting MyVideos requires a YouTube integration option that is authorizable. Otherwise
		/// a message is shown and the previous item is reselected, which raises this event again.
		/// txtSearchTop is null-checked because selection events can fire during
		/// InitializeComponent, before later named elements are assigned.
		/// </summary>
		private void cbSearchType_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if ((string)((System.Windows.Controls.ComboBoxItem)e.AddedItems[0]).Tag == Enum.GetName(typeof(SearchType), SearchType.MyVideos))
			{
				var youTubeIntegrationOption = ApplicationSettings.Instance.IntegrationOptions.Values.FirstOrDefault(io => io is YouTubeIntegrationOption);
				if (youTubeIntegrationOption == null || (youTubeIntegrationOption != null && !((YouTubeIntegrationOption)youTubeIntegrationOption).IsAuthorizable))
				{
					System.Windows.MessageBox.Show(LocExtension.GetString("IntegrationLogInRequired"), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
					cbSearchType.SelectedItem = e.RemovedItems[0];
				}
				else
				{
					this.txtSearchTop.Visibility = Visibility.Collapsed;
					this.cbMyLists.Visibility = Visibility.Visible;
				}
			}
			else if (txtSearchTop != null && this.txtSearchTop.Visibility != Visibility.Visible)
			{
				this.txtSearchTop.Visibility = Visibility.Visible;
				this.cbMyLists.Visibility = Visibility.Collapsed;
			}
			SetSitesAvailability();
	
		}

		/// <summary>
		/// Only a Keyword search can use the Google, Yahoo and DailyMotion menu items. When all
		/// three are disabled, YouTube is checked so that at least one site stays usable.
		/// </summary>
		private void SetSitesAvailability()
		{
			bool keyWordsSearch = cbSearchType.SelectedItem != null && "Keyword" == (string)((FrameworkElement)cbSearchType.SelectedItem).Tag;

			if (mnuYouTube != null && mnuGoogle != null && mnuYahoo != null && mnuDailyMotion != null)
			{
				mnuYouTube.IsEnabled = true;
				this.mnuGoogle.IsEnabled = keyWordsSearch;
				this.mnuYahoo.IsEnabled = keyWordsSearch;
				this.mnuDailyMotion.IsEnabled = keyWordsSearch;
				if (!mnuGoogle.IsEnabled && !mnuYahoo.IsEnabled && !mnuDailyMotion.IsEnabled)
				{
					this.mnuYouTube.IsChecked = true;
				}
			}
		}

		/// <summary>
		/// A site counts only when its item is both checked and enabled. A new list is built on
		/// each read, and it may be empty.
		/// </summary>
		IList<string> SelectedSites
		{
			get
			{
				IList<string> sites = new List<string>();
				if (mnuYouTube.IsChecked && mnuYouTube.IsEnabled)
					sites.Add("youtube.com");
				if (mnuGoogle.IsChecked && mnuGoogle.IsEnabled)
					sites.Add("video.google.com");
				if (mnuYahoo.IsChecked && mnuYahoo.IsEnabled)
					sites.Add("video.yahoo.com");
				if (mnuDailyMotion.IsChecked && mnuDailyMotion.IsEnabled)
					sites.Add("www.dailymotion.com");
				return sites;

			}


		}

		/// <summary>
		/// The group ID is searched as a Playlists query whose results go to playlistExplorer,
		/// while SearchName shows the group's display name.
		/// </summary>
		private void itemsExplorer_ExpandGroup(object sender, VideoItemGoupEventArgs e)
		{
			SearchParameters groupParam = new SearchParameters { Keywords = e.GroupID, Type = SearchType.Playlists};
			groupParam.Sites = SelectedSites;
			groupParam.SearchStartIndex = 0;
			groupParam.ResultBrowser = playlistExplorer;
			SearchName = e.GroupName;
			this.videoSearchThread = new Thread(new ParameterizedThreadStart(Search));
			this.videoSearchThread.Start(groupParam);
		}

		/// <summary>
		/// When the selected item is a group, every menu item is disabled. With no selection, the
		/// items keep their previous state.
		/// </summary>
		private void ContextMenu_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{

			MovieInfo selItem = this.itemsExplorer.SelectedItem;
			ContextMenu cm = (ContextMenu)sender;

			if (selItem != null)
			{
				foreach (MenuItem mi in cm.Items)
				{
					mi.IsEnabled = !selItem.IsGoup;
				}
			}

		}

		/// <summary>
		/// IsChecked is nullable, so only an explicit true selects thumbnail mode, and any other
		/// value selects grid mode.
		/// </summary>
		private void ViewMode_Changed(object sender, RoutedEventArgs e)
		{
			if(this.itemsExplorer !=null)
			{
				this.itemsExplorer.DisplayMode=this.rbThumbnailsMode.IsChecked == true ? VideoItemsExplorer.ExplorerMode.Thumbnail : VideoItemsExplorer.ExplorerMode.Grid;
			}

		}



		void MenuContextItem_PublishToFaceBook(object sender, RoutedEventArgs e)
		{
			logger.Trace("MenuContextItem_PublishToFaceBook");
		
			foreach (MovieInfo mi in this.itemsExplorer.SelectedItems) {
				IntegrationHelper.ShareVideoOnFaceBook(UIHelper.GetParentWindow(this), mi.VideoName, mi.LinkUrl);
			}
			
		}

		public void OnBatchDownload(BatchDownloadEventArgs batchArgs)
		{

			if (this.BatchDownload != null)
			{
				this.BatchDownload(this, batchArgs);
			}
		}


		/// <summary>
		/// Cleared when a search starts at index 0 and set in Search's finally block. Only the
		/// add-feed button reads it.
		/// </summary>
		IList<FeedInfo> SearchResultFeeds
		{
			get;
			set;
		}

		public static readonly DependencyProperty FeedsAvailableProperty = DependencyProperty.Register("FeedsAvailable", typeof(bool), typeof(SearchPanel), new PropertyMetadata(false));

		/// <summary>
		/// The setter is private. It also raises PropertyChanged for ShowFeedCaption, because that
		/// property is computed from this one.
		/// </summary>
		public bool FeedsAvailable
		{
			get { return (bool)GetValue(FeedsAvailableProperty); }
			private set 
			{ 
				SetValue(FeedsAvailableProperty, value);
				NotifyPropertyChanged("ShowFeedCaption");
			}
		}

		/// <summary>
		/// True only when feeds exist and FunctionalityManagementCore reports PageSize50 as
		/// available.
		/// </summary>
		public bool ShowFeedCaption
		{
			get
			{
				return FeedsAvailable && FunctionalityManagementCore.Instance.CheckAvailability(
					FunctionalityManagementCore.LimitedFunctions.PageSize50  );
			}
		}

		public static readonly DependencyProperty AddFeedMessageTextProperty =
			DependencyProperty.RegisterAttached("AddFeedMessageText", typeof(string), typeof(SearchPanel),
			   new FrameworkPropertyMetadata(string.Empty, new PropertyChangedCallback(OnAddFeedMessageTextChanged)));

		/// <summary>
		/// SetValue does not raise the callback when the value is unchanged, so it is called
		/// explicitly here. A changed value therefore formats the text twice. The value is used as
		/// the format string with the TextBlock's Tag as {0}, so "Add {0}" with Tag "cats" gives
		/// "Add cats".
		/// </summary>
		public static void SetAddFeedMessageText(UIElement element, string value)
		{
			element.SetValue(AddFeedMessageTextProperty, value);
			OnAddFeedMessageTextChanged(element, new DependencyPropertyChangedEventArgs(AddFeedMessageTextProperty, null, value));
		}

		public static string GetAddFeedMessageText(UIElement element)
		{
			return (string)element.GetValue(AddFeedMessageTextProperty);
		}

		private static void OnAddFeedMessageTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			TextBlock tb = d as TextBlock;
			if (tb != null)
			{
				tb.Text = string.Format((string)e.NewValue, tb.Tag);
			}

		}

		private void btnAddFeed_Click(object sender, RoutedEventArgs e)
		{
			OnAddFeeds(this.SearchResultFeeds);
		}

		/// <summary>
		/// AddFeeds is raised only when there are subscribers and a non-empty feed list.
		/// AutoDownload is true when the first option in comboBoxFeedDownloadOptions is selected.
		/// </summary>
		private void OnAddFeeds(IList<FeedInfo> feedInfos)
		{
			if ( feedInfos != null && feedInfos.Count > 0 && AddFeeds!=null)
			{
				AddFeeds(this, new AddFeedsEventArgs { FeedInfos = feedInfos, SearchName = this.SearchName, AutoDownload = comboBoxFeedDownloadOptions.SelectedIndex == 0 });
			}

		}
	}
}
