/*
 * Carries a URL along with options for how a download is started, where it is saved and how the
 * result is converted.
 */
using VD.Core;

namespace TelmeLin.UI
{
    public class DownloadEventArgs : UrlEventArgs
    {
        public bool SilentDownload { get; set; }

        public bool IsAutomaicDownloadTask { get; set; }

        public string DefaultFolder { get; set; }

        public DownloadStartNotification DownloadStartNotification { get; set; }

        public VideoConversionProfile ConversionProfile { get; set; }
    }
}
