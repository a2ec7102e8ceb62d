/*
 * Plays a video by building an HTML page in memory that embeds an ActiveX movie object, with the
 * video URL as its movie parameter, and loading that page into the browser control. Setting
 * VideoUrl triggers the navigation and starts the OnMouseEnter storyboard. When the storyboard
 * completes, the browser is made visible. Once the page has loaded, the window becomes resizable.
 * A storyboard wired to sbLeave_Completed raises ClosedEvent, and closing the window disposes the
 * browser.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using WPFLocalization;
using System.Text;

namespace TelmeLin.UI
{
    public partial class Viewer : Window
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public event EventHandler ClosedEvent;
        /// <summary>
        /// Starts empty, so assigning an empty string first is skipped by the change check.
        /// </summary>
        private string videoUrl = string.Empty;
        /// <summary>
        /// The {0} placeholder is filled with string.Replace rather than string.Format, so it is
        /// the only token substituted and no other text in the template needs escaping.
        /// </summary>
        private const string HTML_PLAYER = @"<!DOCTYPE HTML PUBLIC ""-//W3C//DTD HTML Strict//EN""><META http-equiv=""Content-Type"" content=""text/html; charset=utf-8"">
            <HTML style=""overflow: hidden;"">
                <HEAD><title>Play Video</title></HEAD>
                <BODY style=""ZOOM: 100%; margin: 0px 0px 0px 0px; padding: 0px 0px 0px 0px; overflow: hidden;"">
    		        <OBJECT style=""margin: 0px 0px 0px 0px; padding: 0px 0px 0px 0px;"" id=""object_player_1""
                        codeBase=""http://download.macromedia.com/pub/shockwave/cabs/flash/swflash.cab#version=9,0,0,0""
                        classid=""clsid:D27CDB6E-AE6D-11cf-96B8-444553540000""
                        width=""100%"" height=""100%"">
    			        <PARAM name=""movie"" value=""{0}"" />
                        <PARAM NAME=""SCALE"" VALUE=""default"">
    			        <PARAM name=""allowfullscreen"" value=""true"" />
    			        <PARAM name=""allowScriptAccess"" value=""always"" />
    		        </OBJECT>
                </BODY>
            </HTML>";
        public Viewer()
        {
            logger.Trace("Init Viewer");
            InitializeComponent();
        }

        protected virtual void OnClosedEvent(EventArgs e)
        {
            logger.Trace("OnClosedEvent");
            if (ClosedEvent != null)
            {
                ClosedEvent(this, e);
            }
        }

        public string VideoUrl
        {
            set
            {
                logger.Trace(string.Format("set VideoUrl={0}", value));
                if (videoUrl != value)
                {
                    videoUrl = value;
                    // Null or empty URLs are stored but nothing is loaded, and the current page
                    // stays.
                    if (string.IsNullOrEmpty(videoUrl) == false)
                    {
                        // The page is encoded as UTF-8, as it declares.
                        MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(HTML_PLAYER.Replace("{0}", videoUrl)));
                        browser.Navigated += new NavigatedEventHandler(browser_Navigated);
                        browser.NavigateToStream(ms);

                        Storyboard sb = TryFindResource("OnMouseEnter") as Storyboard;
                        if (sb != null)
                        {
                            sb.Completed += sbEnter_Completed;
                            sb.Begin(this);
                        }
                    }
                }
            }
        }

        void browser_Navigated(object sender, NavigationEventArgs e)
        {
            // Resizing is allowed only after the page has loaded, and it is capped at 2048 by 2048
            // device-independent pixels.
            ResizeMode = System.Windows.ResizeMode.CanResize;
            MaxWidth = 2048d;
            MaxHeight = 2048d;
        }

        private void sbEnter_Completed(object sender, EventArgs e)
        {
            logger.Trace("sbEnter_Completed");
            // The browser becomes visible only when the entry animation has finished.
            browser.Visibility = System.Windows.Visibility.Visible;
        }

        private void sbLeave_Completed(object sender, EventArgs e)
        {
            logger.Trace("sbLeave_Completed");
            // ClosedEvent fires after the leave animation, not on Window_Closing.
            OnClosedEvent(new EventArgs());
        }

        /// <summary>
        /// Occurs when the window is about to close.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            logger.Trace("Window_Closing");
            if (browser != null)
            {
                browser.Dispose();
                // Nulling after Dispose keeps a repeated Closing from disposing the browser twice.
                browser = null;
            }
        }
    }
}
