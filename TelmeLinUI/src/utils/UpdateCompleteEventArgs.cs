/*
 * Event data reporting whether an update finished successfully.
 */
using System;

namespace TelmeLin.UI.utils
{
    public class UpdateCompleteEventArgs : EventArgs
    {
        public bool IsSuccessfull { get; set; }
    }
}
