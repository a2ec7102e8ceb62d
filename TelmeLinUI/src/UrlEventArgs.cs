/*
 * Event data holding one URL string, used as the base for download event data.
 */
using System;

namespace TelmeLin.UI
{
    public class UrlEventArgs : EventArgs
    {
        public string Url { get; set; }
    }
}
