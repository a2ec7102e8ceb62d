/*
 * Event data identifying a video item group by ID and name.
 */
using System;
using VD.Core.Video;

namespace TelmeLin.UI
{
    public class VideoItemGoupEventArgs : EventArgs
    {
        public string GroupID { get; set; }
        public string GroupName { get; set; }
    }
}
