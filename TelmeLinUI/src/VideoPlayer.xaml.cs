/*
 * Plays a video through an embedded ActiveX movie control (AxFlash inside winHost) by loading
 * player.swf from the application folder and passing the video URL to it as a flash variable.
 * Setting VideoUrl starts playback and begins the OnMouseEnter storyboard. When a storyboard wired
 * to sbLeave_Completed finishes, ClosedEvent is raised through OnClosedEvent. Closing the window
 * disposes the host. IsPlayerInstalled lets callers check the registry for the control before they
 * open this window.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using WPFLocalization;

namespace TelmeLin.UI
{
    public partial class VideoPlayer : Window
    {
        /// <summary>
        /// Raised only when the leave storyboard completes, not by Window_Closing, so subscribers
        /// see the end of the closing animation.
        /// </summary>
        public event EventHandler ClosedEvent;
        private const string FLASH_OCX_GUID = "{D27CDB6B-AE6D-11CF-96B8-444553540000}";
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Starts as null, so the first non-empty assignment always counts as a change.
        /// </summary>
        private string videoUrl;

        public VideoPlayer()
        {
            InitializeComponent();
        }

        public string VideoUrl
        {
            get
            {
                return videoUrl;
            }
            set
            {
                logger.Trace(string.Format("set VideoUrl={0}", value));
                // Assigning the same URL again does nothing, so playback is not restarted.
                // Assigning null or an empty string is stored but loads nothing, and the previous
                // movie keeps playing.
                if (videoUrl != value)
                {
                    videoUrl = value;
                    if (string.IsNullOrEmpty(videoUrl) == false)
                    {
                        // The URL is escaped, so an ampersand in it stays part of the file
                        // variable.
                        AxFlash.FlashVars = string.Format("file={0}&autostart=true&allowfullscreen=true", Uri.EscapeDataString(videoUrl));
                        // FlashVars is assigned first, before the movie is loaded and played, and
                        // player.swf must sit next to the executable.
                        AxFlash.Movie = System.Windows.Forms.Application.StartupPath + @"\player.swf";
                        AxFlash.Play();

                        // TryFindResource returns null when the resource is absent, so the entry
                        // animation is optional.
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

        private string FormatToWebPath(string src)
        {
            if (string.IsNullOrEmpty(src) == false)
            {
                return @"file:///" + src.Replace("\\", "/");
            }
            return src;
        }

        private void sbEnter_Completed(object sender, EventArgs e)
        {
            logger.Trace("sbEnter_Completed");
        }

        private void sbLeave_Completed(object sender, EventArgs e)
        {
            logger.Trace("sbLeave_Completed");
            OnClosedEvent(new EventArgs());
        }

        protected virtual void OnClosedEvent(EventArgs e)
        {
            logger.Trace("OnClosedEvent");
            // The delegate is null when nobody has subscribed.
            if (ClosedEvent != null)
            {
                ClosedEvent(this, e);
            }
        }

        /// <summary>
        /// Occurs when the window is about to close.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            logger.Trace("Window_Closing");
            if (winHost != null)
            {
                // Nulling after Dispose keeps a repeated Closing from disposing the host twice.
                winHost.Dispose();
                winHost = null;
            }
        }

        public static bool IsPlayerInstalled()
        {
            return checkComServerExists(FLASH_OCX_GUID);
        }

        /// <summary>
        /// Tries HKLM SOFTWARE\Classes\CLSID\{id}\InprocServer32 first. If that key is missing,
        /// OpenSubKey returns null and GetValue throws, which sends control to the catch. There the
        /// method falls back to HKCR TypeLib\{id} and returns true only if that key exists.
        /// </summary>
        private static bool checkComServerExists(string CLSID)
        {
            RegistryKey regKey = Registry.LocalMachine;
            try
            {
                regKey = regKey.OpenSubKey(@"SOFTWARE\Classes\CLSID\" + CLSID + @"\InprocServer32");
                regKey.GetValue(null);
                regKey.Close();

                return true;
            }
            catch
            {
                regKey = Registry.ClassesRoot;
                regKey = regKey.OpenSubKey(@"TypeLib\" + CLSID);
                if (regKey != null)
                {
                    regKey.Close();
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
    }
}
