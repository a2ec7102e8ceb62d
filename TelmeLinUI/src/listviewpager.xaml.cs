/*
 * Pages an ICollectionView by installing a filter that passes only the items whose position in its
 * SourceCollection falls on the current page. It also shows numbered page buttons and buttons to
 * step back and forward. Setting FilterTarget, Page or PageSize refreshes the view and rebuilds
 * the buttons, and any change to the collection rebuilds them too. Each page button keeps its
 * zero-based page index in Tag, which converters compare with Page to grey out and disable the
 * current page's button.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows;
namespace TelmeLin.UI
{
    public partial class ListViewPager : UserControl, INotifyPropertyChanged
    {
        private ICollectionView collection;
        private int pageSize;
        /// <summary>
        /// Zero-based page index; not clamped when set, but FillPageCollection sends a page past
        /// the end back to 0.
        /// </summary>
        private int page;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public ListViewPager()
        {
            InitializeComponent();
            FillPageCollection();
        }
        public ICollectionView FilterTarget
        {
            get { return collection; }
            set
            {
                // Detaches from the view being replaced, so its changes no longer rebuild the
                // buttons.
                if (this.collection != value && this.collection != null)
                {
                    collection.CollectionChanged -= collection_CollectionChanged;
                }
                this.collection = value;
                if (collection != null)
                {
                    // Any Filter already on the view is overwritten; other filtering has to go
                    // through ExternalFilter.
                    collection.Filter = new Predicate<object>(this.Filter);
                    collection.CollectionChanged += collection_CollectionChanged;
                }
                FillPageCollection();
            }
        }
        public Predicate<object> ExternalFilter { get; set; }
        /// <summary>
        /// Passes an item only if it is on the current page and, when ExternalFilter is set, passes
        /// that too; with PageSize 10 and page 2, source indexes 20 to 29 pass. IList.IndexOf scans
        /// the list, and equal items all share the first one's index.
        /// </summary>
        private bool Filter(object item)
        {
            IList list = (IList)collection.SourceCollection;
            int index = list.IndexOf(item);
            bool isCurrentPage = index >= this.PageSize * this.page
                                    && index < this.PageSize * (this.page + 1);
            if (ExternalFilter == null)
            {
                return isCurrentPage;
            }
            if (ExternalFilter(item))
                return isCurrentPage;
            return false;
        }

        void collection_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            FillPageCollection();
        }
        /// <summary>
        /// Shows the back and forward buttons only where there is a page to move to, and collapses
        /// their 60-unit grid columns when they are hidden.
        /// </summary>
        public void FillPageCollection()
        {
            foreach (Button button in spPages.Children)
            {
                button.Click -= button_Click;
            }
            spPages.Children.Clear();

            // A page past the last one goes back to the first; Page's setter then builds the
            // buttons.
            if (Page >= this.PageCount && Page > 0)
            {
                // Page's setter calls this method again, so returning avoids building the buttons
                // twice; the Page > 0 test stops the loop when there are no pages.
                Page = 0;
                return;
            }
            btnFirst.Visibility = Page > 0 ? Visibility.Visible : Visibility.Hidden;
            gdMain.ColumnDefinitions[0].Width = new GridLength(btnFirst.Visibility == Visibility.Hidden ? 0 : 60);
            btnLast.Visibility = Page < PageCount - 1 ? Visibility.Visible : Visibility.Hidden;
            gdMain.ColumnDefinitions[2].Width = new GridLength(btnLast.Visibility == Visibility.Hidden ? 0 : 60);
            if (FilterTarget == null)
                return;

            IList list = (IList)collection.SourceCollection;
            // Up to ten neighbouring page buttons, centred on Page where possible, plus shortcut
            // buttons for the first and last pages when those fall outside the window; start and
            // end are zero-based, end exclusive.
            int numButtons = 10;
            int firstHalf = numButtons / 2;
            {

                int start, end;
                //put neighbours pages from first to last button(index)
                if (Page >= firstHalf && (Page + firstHalf) <= PageCount)
                {
                    // Page 7 of 20 gives indexes 2..11, labelled 3 to 12, plus buttons for 1 and
                    // 20.
                    start = Page - firstHalf;
                    end = Page + firstHalf;
                }
                else
                    if (Page > firstHalf && (Page + firstHalf) > PageCount)
                    {
                        //left shift
                        int rightShift = (Page + firstHalf) - PageCount;
                        // Near the end the window shifts left to keep ten buttons: Page 18 of 20
                        // gives rightShift 3 and indexes 10..19, plus a button for page 1.
                        int sum = Page - firstHalf - rightShift;
                        if (sum > 0)
                            start = sum;
                        else
                            start = 0;
                        end = PageCount;
                    }
                    else
                        if (Page < firstHalf && (Page + firstHalf) < PageCount)
                        {
                            //right shift
                            int leftShift = firstHalf - Page;
                            start = 0;
                            // Near the start the window fills to the right: Page 2 of 20 gives
                            // leftShift 3 and end 10, so indexes 0..9, plus a button for page 20.
                            int temp = Page + firstHalf + leftShift;
                            if (temp < PageCount)
                                end = temp;
                            else
                                end = PageCount;
                        }
                        else
                        {
                            // Every other case shows all pages; Page 5 of 9, for example, shows
                            // all nine.
                            start = 0;
                            end = PageCount;
                        }
                if (start > 0)
                {
                    spPages.Children.Add((CreateButton("1", 0)));
                }
                if (PageCount > 1)
                {
                    for (int i = start; i < end; i++)
                    {
                        spPages.Children.Add(CreateButton((i + 1).ToString(), i));
                    }
                }
                if (end < PageCount)
                {
                    spPages.Children.Add((CreateButton(PageCount.ToString(), PageCount - 1)));
                }
            }
        }
        private Button CreateButton(string text, int pageIndex)
        {
            Button button = new Button();
            button.Template = (ControlTemplate)Resources["PageButton"];
            button.Margin = new Thickness(1, 0, 1, 0);
            button.Content = new TextBlock()
            {
                Text = text,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            button.MinWidth = 20.0;
            button.Click += new System.Windows.RoutedEventHandler(this.button_Click);
            // Tag holds the zero-based page index that the click handler and both converters read.
            button.Tag = pageIndex;
            button.VerticalContentAlignment = VerticalAlignment.Center;
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
            Style style = new Style(typeof(Button));
            Binding backgroundBinding = new Binding("Tag");
            backgroundBinding.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
            // The converters read Pager.Page only when the binding is evaluated; the highlight
            // stays right because every button is replaced whenever Page changes.
            backgroundBinding.Converter = new ButtonBackgroundConverter(this);

            style.Setters.Add(new Setter(Button.TagProperty, backgroundBinding));

            Binding enabledBinidng = new Binding("Tag");
            enabledBinidng.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
            enabledBinidng.Converter = new ButtonEnabledConverter(this);
            style.Setters.Add(new Setter(Button.IsEnabledProperty, enabledBinidng));

            BindingOperations.SetBinding(button, Button.BackgroundProperty, backgroundBinding);

            button.Style = style;
            return button;
        }
        private void button_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            int index = (int)button.Tag;
            this.Page = index;
        }
        /// <summary>
        /// Uses the same page test as Filter, for a FilterEventArgs filter event, and does not
        /// apply ExternalFilter.
        /// </summary>
        protected void collection_Filter(object sender, FilterEventArgs e)
        {
            IList list = (IList)collection.SourceCollection;
            int index = list.IndexOf(e.Item);
            e.Accepted = index >= this.PageSize * this.page
                        && index < this.PageSize * (this.page + 1);
        }
        public int PageSize
        {
            get { return this.pageSize; }
            set
            {
                // PageCount divides by this value, so it must be above zero before a view is
                // attached; PropertyChanged is raised even when the value is unchanged.
                bool needClear = this.pageSize != value;
                this.pageSize = value;
                if (needClear)
                {
                    FillPageCollection();
                    if (collection != null)
                        this.collection.Refresh();
                }
                OnPropertyChanged("PageSize");
            }
        }
        public int Page
        {
            get { return this.page; }
            set
            {
                // An unchanged value does nothing. The view is refreshed first so Filter sees the
                // new page. FillPageCollection may set Page back to 0 inside this setter, which
                // raises PropertyChanged twice.
                bool needClear = this.page != value;
                this.page = value;
                if (needClear)
                {
                    if (collection != null)
                        this.collection.Refresh();
                    FillPageCollection();
                    OnPropertyChanged("Page");
                }

            }
        }
        public int PageCount
        {
            get
            {
                if (collection == null)
                    return 0;
                IList list = (IList)collection.SourceCollection;
                // Rounds up: 23 items at 10 per page give 2 full pages plus 1, so 3.
                int pages = list.Count / this.PageSize;
                if (list.Count % this.PageSize > 0)
                    pages++;
                return pages;
            }
        }

        /// <summary>
        /// Gives the current page's button a light grey background and every other button white.
        /// </summary>
        protected class ButtonBackgroundConverter : IValueConverter
        {

            public ButtonBackgroundConverter(ListViewPager pager)
            {
                this.Pager = pager;
            }
            public ListViewPager Pager { get; set; }
            #region IValueConverter Members


            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (value != null && value is int && ((int)value) == Pager.Page)
                    return System.Windows.Media.Brushes.LightGray;
                return System.Windows.Media.Brushes.White;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return null;
            }

            #endregion
        }
        /// <summary>
        /// Disables the current page's button; a tag that is not an int also gives false.
        /// </summary>
        protected class ButtonEnabledConverter : IValueConverter
        {

            public ButtonEnabledConverter(ListViewPager pager)
            {
                this.Pager = pager;
            }
            public ListViewPager Pager { get; set; }
            #region IValueConverter Members


            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (value != null && value is int && ((int)value) != Pager.Page)
                    return true;
                return false;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return null;
            }

            #endregion
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private void btnLast_Click(object sender, RoutedEventArgs e)
        {
            // Steps forward one page; FillPageCollection hides this button on the last page.
            Page++;
        }

        private void btnFirst_Click(object sender, RoutedEventArgs e)
        {
            // Steps back one page; the button is hidden on page 0, so it never moves Page below
            // zero.
            Page--;
        }

    }
}
