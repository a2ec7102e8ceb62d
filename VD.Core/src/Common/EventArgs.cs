using System;

namespace VD.Core.Common
{
    /// <summary>
    /// Event data carrying one value.
    /// </summary>
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        /// <summary>
        /// The value passed with the event.
        /// </summary>
        public T Value { get; private set; }
    }

    /// <summary>
    /// Event data naming a file.
    /// </summary>
    public class FileEventArgs : EventArgs
    {
        /// <summary>
        /// Full path of the file.
        /// </summary>
        public string FileName { get; set; }
    }
}
