using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Web;
using TelmeLin.UI.utils;
using EvvezoBackMessages;
using VD.Core;
using VD.Core.ErrorManagement;
using System.Diagnostics;
using VD.Core.Settings;
using WPFLocalization;
using Button = System.Windows.Controls.Button;

namespace TelmeLin.UI
{
    /// <summary>
    /// Interaction logic for BackMessageViewer.xaml
    /// </summary>
    public partial class BackMessageViewer : Window, IBackMessageBrowser
    {
        public delegate void DisplayBaloonTip(string message);

        public event EventHandler<MessageViewerCloseEventArgs> WindowClose;

        /// <summary>
        /// Compared against the lower-cased size string, so "FullScreen" or "FULLSCREEN" also
        /// maximises the window.
        /// </summary>
        private const string SIZE_FULLSCREEN = "fullscreen";
        /// <summary>
        /// Set only by the two-argument constructor and attached to buttons in CreateButton: the
        /// accept handler goes to an "accept" button, the broadcast handler to every other button.
        /// </summary>
        private readonly RoutedEventHandler _acceptButtonHandler;
        private readonly RoutedEventHandler _broadcastButtonHandler;
        private string RunOnExit { get; set; }
        private bool _isTabHeaderVisible = true;
        /// <summary>
        /// The setter replaces tcMain's ItemContainerStyle with a new style holding one Visibility
        /// setter. Local Visibility values set on tabEula and tabPrivacyPolicy take precedence over
        /// a style setter, so the style governs only items without a local value.
        /// </summary>
        private bool IsTabHeaderVisible
        {
            get
            {
                return _isTabHeaderVisible;
            }
            set
            {
                _isTabHeaderVisible = value;
                var style = new Style();
                style.Setters.Add(new Setter(UIElement.VisibilityProperty, _isTabHeaderVisible ? Visibility.Visible : Visibility.Collapsed));
                this.tcMain.ItemContainerStyle = style;
            }
        }

        public BackMessageViewer()
        {
            InitializeComponent();
            // The handler is attached to the settings singleton, so proxy changes reach this
            // window for as long as it is subscribed.
            ApplicationSettings.Instance.ProxyCredentialsChanged += ProxyCredentialsChanged;
            if (ApplicationSettings.Instance.HttpProxyUse)
            {
                // One InternetProxy instance is shared by all three hosts; for example HttpProxy
                // "host" and HttpPort 8080 give the address "host:8080". When the proxy is off,
                // the hosts keep whatever proxy they had.
                this.browserHost.Proxy = this.browserHostEula.Proxy = this.browserHostPrivacyPolicy.Proxy = new CSWebBrowserWithProxy.InternetProxy
                {
                    Address = ApplicationSettings.Instance.HttpProxy + ":" + ApplicationSettings.Instance.HttpPort,
                    UserName = ApplicationSettings.Instance.ProxyUser,
                    Password = ApplicationSettings.Instance.ProxyPassword
                };
            }
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so the browser proxy set-up also runs
        /// here.
        /// </summary>
        public BackMessageViewer(RoutedEventHandler acceptButtonHandler, RoutedEventHandler broadcastButtonHandler)
            : this()
        {
            _acceptButtonHandler = acceptButtonHandler;
            _broadcastButtonHandler = broadcastButtonHandler;

        }

        void ProxyCredentialsChanged(object sender, EventArgs e)
        {
            if (ApplicationSettings.Instance.HttpProxyUse)
            {
                this.browserHost.Proxy = this.browserHostEula.Proxy = this.browserHostPrivacyPolicy.Proxy = new CSWebBrowserWithProxy.InternetProxy
                {
                    Address = ApplicationSettings.Instance.HttpProxy + ":" + ApplicationSettings.Instance.HttpPort,
                    UserName = ApplicationSettings.Instance.ProxyUser,
                    Password = ApplicationSettings.Instance.ProxyPassword
                };
            }
            else
            {
                // Unlike the constructor, this branch also clears a proxy that was set earlier.
                this.browserHost.Proxy = this.browserHostEula.Proxy = this.browserHostPrivacyPolicy.Proxy = null;
            }
        }

        /// <summary>
        /// Rebuilds the whole window for the message. HandleMessageTags rewrites fields of the
        /// passed message in place, so the caller's object holds the tag-replaced values
        /// afterwards. A null message still shows the window, cleared and with the default title.
        /// </summary>
        public void Show(Broadcast message)
        {
            ClearContent();
            if (message != null)
            {
                // check Legal
                bool isLegalSet = false;

                // replace tags
                HandleMessageTags(message);

                // check content
                if (!string.IsNullOrEmpty(message.Content))
                {
                    // Content that TextUtil.IsURL accepts is navigated to; anything else is
                    // HTML-decoded and written into the browser as a document.
                    if (TextUtil.IsURL(message.Content))
                    {
                        this.browserHost.Goto(message.Content);
                    }
                    else
                    {
                        string htmlContent = message.Content == null ? "<html></html>\0" : HttpUtility.HtmlDecode(message.Content);
                        // A fragment that does not start with "<html>" (checked
                        // case-insensitively) is wrapped in a full page with the notification
                        // stylesheet; the content is then given a trailing NUL character if it has
                        // none.
                        if (!htmlContent.ToLower().StartsWith("<html>"))
                            htmlContent = string.Format("<html><head><title></title><link href=\"http://content.example/css/notification.css\" rel=\"Stylesheet\" type=\"text/css\" /></head><body>{0}</body></html>", htmlContent);
                        if (!htmlContent.EndsWith("\0"))
                            htmlContent += "\0";
                        // When the browser already has a document, it is reopened and written to
                        // directly; otherwise the text is assigned through DocumentText.
                        if (this.browserHost.Document != null)
                        {
                            this.browserHost.Document.OpenNew(true);
                            this.browserHost.Document.Write(htmlContent);
                        }
                        else
                        {
                            this.browserHost.DocumentText = htmlContent;
                        }
                    }
                }

                // check title
                if (!string.IsNullOrEmpty(message.Title))
                    this.Title = message.Title;

                // check legals
                if (message.Legal != null)
                {
                    // check EULA
                    if (message.Legal.Eula != null && !string.IsNullOrEmpty(message.Legal.Eula.Link))
                    {
                        // Only an EULA link sets this flag. A privacy link alone adds its link and
                        // tab but leaves the buttons enabled and the tab headers hidden.
                        isLegalSet = true;

                        string strIAgree = LocExtension.GetString("IAgree");
                        int idxBrace = strIAgree.IndexOf("{0}", StringComparison.Ordinal);
                        // add link to EULA
                        var txtEula = new TextBlock
                            {
                                Text = (string.IsNullOrEmpty(message.Legal.Eula.Name) ? LocExtension.GetString("EULA") : message.Legal.Eula.Name),
                                TextDecorations = System.Windows.TextDecorations.Underline,
                                Foreground = Brushes.Blue,
                                Tag = 1,
                                Cursor = Cursors.Hand,
                                Margin = new Thickness(2, 0, 2, 0)
                            };
                        // The EULA page is loaded into its own tab while the clickable link goes
                        // into the agreement line; Tag 1 makes a click select the tab at index 1.
                        this.browserHostEula.Goto(TextUtil.EmbedLang(TextUtil.EmbedCountry(message.Legal.Eula.Link)));
                        // add tab header
                        tabEula.Header = txtEula.Text;
                        // add link click event handler
                        txtEula.MouseUp += txtEula_MouseUp;
                        // add "I Agree" checkbox
                        var chk = new CheckBox();
                        // The checkbox controls whether the non-cancel buttons are enabled; see
                        // chkAgree_Click.
                        chk.Click += new RoutedEventHandler(chkAgree_Click);
                        spAgree.Children.Add(chk);

                        // "I Agree" text
                        spAgree.Children.Add(new TextBlock { Text = strIAgree.Substring(0, idxBrace), Margin = new Thickness(5, 0, 0, 0) });
                        // link
                        spAgree.Children.Add(txtEula);
                        // continue text
                        spAgree.Children.Add(new TextBlock { Text = strIAgree.Substring(idxBrace + "{0}".Length) });

                        // make tab visible
                        tabEula.Visibility = Visibility.Visible;
                    }
                    // check Privacy
                    if (message.Legal.Privacy != null && !string.IsNullOrEmpty(message.Legal.Privacy.Link))
                    {
                        // Same split as for the EULA, but around "{1}" in "IAgree_Continue", so
                        // the privacy text continues the agreement line.
                        string strIAgreeContinue = LocExtension.GetString("IAgree_Continue");
                        int idxBraceContinue = strIAgreeContinue.IndexOf("{1}", StringComparison.Ordinal);
                        // add link to privacy policy
                        var txtPrivacy = new TextBlock
                            {
                                Text = (string.IsNullOrEmpty(message.Legal.Privacy.Name) ? LocExtension.GetString("PrivacyPolicy") : message.Legal.Privacy.Name),
                                TextDecorations = System.Windows.TextDecorations.Underline,
                                Foreground = Brushes.Blue,
                                Tag = 2,
                                Cursor = Cursors.Hand,
                                Margin = new Thickness(2, 0, 2, 0)
                            };
                        // Tag 2 on this link makes the shared MouseUp handler select the tab at
                        // index 2.
                        this.browserHostPrivacyPolicy.Goto(TextUtil.EmbedLang(TextUtil.EmbedCountry(message.Legal.Privacy.Link)));
                        // add tab header
                        tabPrivacyPolicy.Header = txtPrivacy.Text;
                        // add link click event handler
                        txtPrivacy.MouseUp += new System.Windows.Input.MouseButtonEventHandler(txtEula_MouseUp);
                        // "I Agree" text
                        spAgree.Children.Add(new TextBlock { Text = strIAgreeContinue.Substring(0, idxBraceContinue) });
                        // link
                        spAgree.Children.Add(txtPrivacy);
                        // continue text
                        spAgree.Children.Add(new TextBlock { Text = strIAgreeContinue.Substring(idxBraceContinue + "{1}".Length) });

                        // make tab visible
                        tabPrivacyPolicy.Visibility = Visibility.Visible;
                    }
                }
                // Tab headers are shown only when an EULA was added.
                IsTabHeaderVisible = isLegalSet;

                // check buttons
                if (message.Buttons != null)
                {
                    Button lastBtn = null;
                    foreach (EvvezoBackMessages.Button broadcastButton in message.Buttons)
                    {
                        lastBtn = CreateButton(broadcastButton);
                        // With an EULA present, every button whose text is not "decline" or
                        // "cancel" starts disabled until the checkbox is ticked. Buttons without
                        // text start disabled too.
                        string btnTxt = broadcastButton.Text != null ? broadcastButton.Text.ToLower() : null;
                        if (isLegalSet && (btnTxt != "decline") && (btnTxt != "cancel"))// Decline and Cancel must be available always
                            lastBtn.IsEnabled = false;
                        this.buttonsStack.Children.Add(lastBtn);
                    }
                    // leave space between last button and window's right border
                    if (lastBtn != null)
                        lastBtn.Margin = new Thickness(5, 0, 0, 0);
                }

                // check scrollbars
                this.browserHost.ScrollBarsEnabled = message.ScrollbarsEnabled;

                // check size
                HandleSizeProperty(message.Size);
            }
            // Called on every path, so the window opens even when the message is null.
            base.Show();
        }

        /// <summary>
        /// Applies the checkbox state to every button in buttonsStack. The Tag check relies on
        /// CreateButton storing the raw text as Tag for Cancel and Decline; every other button's
        /// Tag is "link;param", so it never matches those words.
        /// </summary>
        void chkAgree_Click(object sender, RoutedEventArgs e)
        {
            var isEnabled = ((sender as CheckBox).IsChecked == true);
            foreach (UIElement button in this.buttonsStack.Children)
            {
                Button curButton = button as Button;
                if (curButton != null)
                {
                    if (curButton.Tag != null)
                    {
                        string curTag = ((string)curButton.Tag).ToLower();
                        if ((curTag != "decline") && (curTag != "cancel"))
                        {
                            curButton.IsEnabled = isEnabled;
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Shared by the EULA and privacy links. A string Tag is opened as a link with country and
        /// language embedded; an int Tag selects that tab index. The links built in Show carry int
        /// tags.
        /// </summary>
        void txtEula_MouseUp(object sender, MouseButtonEventArgs e)
        {
            TextBlock txt = (TextBlock)sender;
            if (txt.Tag != null && txt.Tag is string)
                Process.Start(TextUtil.EmbedLang(TextUtil.EmbedCountry((string)txt.Tag)));
            else if (txt.Tag != null && txt.Tag is int)
                tcMain.SelectedIndex = (int)txt.Tag;
        }

        /// <summary>
        /// Accepts "fullscreen" or "W x H" with "*" or "x" as separator. For example "800x600"
        /// gives width 800 and height 600, converted through DpiUtil. Values such as "800x600x2" or
        /// "large" leave the window unchanged.
        /// </summary>
        private void HandleSizeProperty(string windowSize)
        {
            if (string.IsNullOrEmpty(windowSize)) return;
            string size = windowSize.ToLower();

            if (SIZE_FULLSCREEN == size)
            {
                this.WindowState = WindowState.Maximized;
                return;
            }

            // "*" wins when both separators appear, and '\0' marks that neither was found.
            char separator = size.Contains("*") ? '*' : (size.Contains("x") ? 'x' : default(char));
            if (separator != default(char))
            {
                var sizes = size.Split(separator);
                int width;
                int height;
                if (sizes.Length == 2 && !string.IsNullOrEmpty(sizes[0])
                    && !string.IsNullOrEmpty(sizes[1]) && int.TryParse(sizes[0], out width) && int.TryParse(sizes[1], out height))
                {
                    this.WindowState = WindowState.Normal;
                    this.Width = DpiUtil.GetDpiRelatedWidht(width);
                    this.Height = DpiUtil.GetDpiRelatedHeight(height);
                    // The window is maximised only when both the requested width and the requested
                    // height exceed the primary monitor; one oversized dimension keeps the scaled
                    // size in Normal state.
                    if (width > System.Windows.Forms.SystemInformation.PrimaryMonitorSize.Width)
                    {
                        if (height > System.Windows.Forms.SystemInformation.PrimaryMonitorSize.Height)
                            this.WindowState = WindowState.Maximized;
                    }
                }
            }
        }

        /// <summary>
        /// Runs EmbedCountry and then EmbedLang over the content, countries, title and each
        /// button's link and text. Empty or null fields are left as they are.
        /// </summary>
        private void HandleMessageTags(Broadcast message)
        {
            if (!string.IsNullOrEmpty(message.Content))
                message.Content = TextUtil.EmbedLang(TextUtil.EmbedCountry(message.Content));

            if (!string.IsNullOrEmpty(message.Countries))
                message.Countries = TextUtil.EmbedLang(TextUtil.EmbedCountry(message.Countries));

            if (!string.IsNullOrEmpty(message.Title))
                message.Title = TextUtil.EmbedLang(TextUtil.EmbedCountry(message.Title));

            if (message.Buttons == null)
                return;

            foreach (EvvezoBackMessages.Button btn in message.Buttons)
            {
                if (!string.IsNullOrEmpty(btn.Link))
                    btn.Link = TextUtil.EmbedLang(TextUtil.EmbedCountry(btn.Link));
                if (!string.IsNullOrEmpty(btn.Text))
                    btn.Text = TextUtil.EmbedLang(TextUtil.EmbedCountry(btn.Text));
            }
        }

        /// <summary>
        /// Clamps each dimension to the virtual screen; for example a width of 3000 on a 1920-pixel
        /// virtual screen becomes 1920. A zero or negative value leaves that dimension unchanged.
        /// </summary>
        private void SetWindowSize(int width, int height)
        {
            if (width > 0)
            {
                var screenWidth = System.Windows.Forms.SystemInformation.VirtualScreen.Width;
                this.Width = width < screenWidth ? width : screenWidth;
            }
            if (height > 0)
            {
                var screenHeight = System.Windows.Forms.SystemInformation.VirtualScreen.Height;
                this.Height = height < screenHeight ? height : screenHeight;
            }
        }

        /// <summary>
        /// Resets everything Show builds so that a second Show does not append to the previous
        /// message's controls.
        /// </summary>
        private void ClearContent()
        {
            spAgree.Children.Clear();
            this.buttonsStack.Children.Clear();
            this.browserHost.DocumentText = null;
            this.Title = LocExtension.GetString("ApplicationName");
            // hide tabs
            this.tabPrivacyPolicy.Visibility = this.tabEula.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Sets button properties
        /// </summary>
        private Button CreateButton(EvvezoBackMessages.Button broadcastButton)
        {
            Button btn = new Button();
            // Embedding runs EmbedLang first and then EmbedCountry, the reverse of
            // HandleMessageTags.
            var text = !string.IsNullOrEmpty(broadcastButton.Text) ? TextUtil.EmbedCountry(TextUtil.EmbedLang(broadcastButton.Text)) : broadcastButton.Text;
            var link = !string.IsNullOrEmpty(broadcastButton.Link) ? TextUtil.EmbedCountry(TextUtil.EmbedLang(broadcastButton.Link)) : broadcastButton.Link;
            btn.Margin = new Thickness(5, 0, 5, 0);
            btn.Height = 23;
            btn.MinWidth = 80;
            btn.Content = new TextBlock { Text = text, Margin = new Thickness(5, 0, 5, 0) };
            btn.Tag = link + ';' + broadcastButton.Param;
            var textLowerInvariant = broadcastButton.Text != null ? broadcastButton.Text.ToLower() : null;
            // Cancel and Decline keep their raw text as Tag so that chkAgree_Click can recognise
            // them and leave them enabled.
            if (textLowerInvariant == "cancel" || textLowerInvariant == "decline")
                btn.Tag = broadcastButton.Text;
            // Matched case-insensitively, so "Accept" or "ACCEPT" also gets the accept handler.
            if (textLowerInvariant == "accept")
                btn.Click += _acceptButtonHandler;
            else
                btn.Click += _broadcastButtonHandler;
            // Added after the action handler, so the action runs before the window closes.
            btn.Click += ((sender, args) => Close());

            return btn;
        }

        /// <summary>
        /// Raises WindowClose with the current RunOnExit value before closing the window, so
        /// subscribers see the value while the window is still open.
        /// </summary>
        public void OnWindowClose()
        {
            if (this.WindowClose != null)
                WindowClose(this, new MessageViewerCloseEventArgs { RunOnExit = this.RunOnExit });
            Close();
        }
    }
}
