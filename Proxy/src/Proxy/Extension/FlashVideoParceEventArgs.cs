namespace Proxy.Extension
{
    using System;

    /// <summary>
    /// Flash event args parameter
    /// </summary>
    public class FlashVideoParceEventArgs : EventArgs
    {
        /// <summary>
        /// FLV url
        /// </summary>
        public string URL { get; set; }

        /// <summary>
        /// Length of flash data that has been sent (by content-length header)
        /// </summary>
        public long ContentLength { get; set; }
    }
}
