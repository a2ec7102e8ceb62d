using System;
using System.Xml.Serialization;

namespace VD.Core.Feeds
{
    /// <summary>
    /// A feed the user keeps (RSS or Atom): where it is, how its new items are downloaded, and
    /// since when items count as new. Persisted by <see cref="FeedsManager"/>.
    /// </summary>
    public class FeedDescription
    {
        /// <summary>
        /// Shown name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Address of the feed.
        /// </summary>
        public ResourceLocation Location { get; set; }

        /// <summary>
        /// Identity of the conversion profile that the feed's downloads use.
        /// </summary>
        public string ConversionProfileIdentity { get; set; }

        /// <summary>
        /// True when new items are downloaded without asking.
        /// </summary>
        public bool AutoDownload { get; set; }

        /// <summary>
        /// Items published at or after this moment are new; null means every item is.
        /// </summary>
        public DateTime? DownloadSince { get; set; }

        /// <summary>
        /// Folder the feed's downloads go to.
        /// </summary>
        public string DefaultLocation { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
