using System;

namespace VD.Core
{
    /// <summary>
    /// Tells the caller of a download request whether the download task was started
    /// (successful true) or not, with the error when there is one.
    /// </summary>
    public delegate void DownloadStartNotification(bool successful, Exception error);
}
