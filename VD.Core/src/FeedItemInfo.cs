using System;
using VD.Core.Feeds;

namespace VD.Core
{
    /// <summary>
    /// A video read from a feed, with the feed's download choices.
    /// </summary>
    public class FeedItemInfo : MovieInfo
    {
        /// <summary>
        /// The feed the item came from.
        /// </summary>
        public FeedDescription Feed { get; set; }

        /// <summary>
        /// Folder the item is downloaded to (the feed's DefaultLocation).
        /// </summary>
        public string DefaultDownloadLocation { get; set; }

        /// <summary>
        /// When the item was published, if the feed says.
        /// </summary>
        public DateTime? Published { get; set; }
    }
}
