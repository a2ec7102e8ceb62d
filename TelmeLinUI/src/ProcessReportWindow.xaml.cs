/*
 * Event data for a redownload request, carrying the download task and the conversion profile to
 * apply.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using VD.Core.Tasks;

namespace TelmeLin.UI
{
    public class RedownloadEventArgs : EventArgs
    {
        public  DownloadTask Task { get; set; }
        public VD.Core.VideoConversionProfile ConversionProfile { get; set; }
    }
}
