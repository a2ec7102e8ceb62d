/*
 * Event data for closing a message viewer, carrying RunOnExit.
 */
using System;

namespace TelmeLin.UI.utils
{
    public class MessageViewerCloseEventArgs : EventArgs
    {
        public string RunOnExit { get; set; }
    }
}
