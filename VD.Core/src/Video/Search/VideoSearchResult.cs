using System.Collections.Generic;
using VD.Core.Feeds;

namespace VD.Core.Video.Search
{
    /// <summary>
    /// One page of a search: the videos found and the feeds the user can subscribe to.
    /// </summary>
    public class VideoSearchResult
    {
        public VideoSearchResult()
        {
            Results = new List<MovieInfo>();
            Feeds = new List<FeedInfo>();
        }

        /// <summary>
        /// Videos and playlists found (a playlist has a GroupID).
        /// </summary>
        public IList<MovieInfo> Results { get; set; }

        /// <summary>
        /// The search's feed on each site searched.
        /// </summary>
        public IList<FeedInfo> Feeds { get; set; }
    }
}
