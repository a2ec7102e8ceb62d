/*
 * Event-argument types that carry data between UI parts: a search name with feed entries and an
 * auto-download flag, or URLs with download, conversion and folder settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using VD;
using VD.Core;
using VD.Core.Feeds;

namespace TelmeLin.UI
{
    public class AddFeedsEventArgs : EventArgs
    {
        public String SearchName { get; set; }

        public System.Collections.Generic.IList<FeedInfo> FeedInfos { get; set; }

        public bool AutoDownload { get; set; }
    }

    public class BatchDownloadEventArgs : EventArgs
    {
        /// <summary>
        /// Nothing here initializes the lists, so they stay null until the sender assigns them.
        /// </summary>
        public System.Collections.Generic.IList<string> Urls { get; set; }
        public DownloadStartNotification DownloadStartNotification { get; set; }
        public VideoConversionProfile ConversionProfile { get; set; }
        public bool SilentDownload { get; set; }
        public string DefaultFolder { get; set; }
    }
}
