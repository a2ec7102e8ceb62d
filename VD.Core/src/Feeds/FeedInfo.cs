namespace VD.Core.Feeds
{
    /// <summary>
    /// The feed of a search on one site: the program turns it into a <see cref="FeedDescription"/>
    /// when the user subscribes (<see cref="FeedsManager.AddFeeds"/>).
    /// </summary>
    public class FeedInfo
    {
        /// <summary>
        /// Name of the site or list the feed comes from, e.g. "YouTube".
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Address of the feed.
        /// </summary>
        public string Url { get; set; }
    }
}
