using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using NLog;
using VD.Core.Feeds;
using VD.Core.Integration;

namespace VD.Core.Video.Search
{
    /// <summary>
    /// Searches the video sites. Each site answers a search as a feed (YouTube in Atom, the
    /// others in RSS) that is read page by page; the same feed is offered for subscription.
    /// </summary>
    public static class VideoSearchManager
    {
        private const string YouTubeApi = "http://gdata.youtube.com/feeds/api/";
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace Media = "http://search.yahoo.com/mrss/";
        private static readonly XNamespace Yt = "http://gdata.youtube.com/schemas/2007";
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Keyword search of each site of SearchPanel's menu: shown name, feed address ({0} = the
        /// keywords), and the names of its start (from 1) and count parameters.
        /// </summary>
        private static readonly Dictionary<string, string[]> KeywordSearches = new Dictionary<string, string[]>
        {
            { "youtube.com", new[] { "YouTube", YouTubeApi + "videos?q={0}", "start-index", "max-results" } },
            { "video.google.com", new[] { "Google Video", "http://video.google.com/videosearch?output=rss&q={0}", "start", "num" } },
            { "video.yahoo.com", new[] { "Yahoo! Video", "http://video.yahoo.com/search/rss?p={0}", "b", "n" } },
            { "www.dailymotion.com", new[] { "Dailymotion", "http://www.dailymotion.com/rss/search/{0}", "start", "limit" } }
        };

        /// <summary>
        /// One page of a search. Blocks; SearchPanel calls it on a worker thread.
        /// </summary>
        /// <param name="type">What to look for.</param>
        /// <param name="keywords">Keywords; the playlist ID for <see cref="SearchType.Playlists"/>; unused for the user's lists.</param>
        /// <param name="startIndex">Number of the first result, from 1 (0 is read as 1).</param>
        /// <param name="pageSize">Most results to return.</param>
        /// <param name="sites">Sites of a keyword search ("youtube.com", "video.google.com",
        /// "video.yahoo.com", "www.dailymotion.com"); the other searches are YouTube's. Results
        /// of several sites are interleaved, one of each site in turn.</param>
        /// <exception cref="VD.Core.ErrorManagement.TelmeLinException">the YouTube sign-in is missing or refused, or a site answered with an error</exception>
        public static VideoSearchResult SearchVideos(SearchType type, string keywords, int startIndex, int pageSize, IList<string> sites)
        {
            logger.Trace("SearchVideos " + type + " '" + keywords + "' from " + startIndex + ", " + pageSize);
            List<SiteFeed> feeds = new List<SiteFeed>();
            if (type == SearchType.Keyword)
            {
                foreach (string[] search in sites.Distinct().Where(KeywordSearches.ContainsKey).Select(site => KeywordSearches[site]))
                {
                    feeds.Add(new SiteFeed(search[0], string.Format(search[1], Uri.EscapeDataString(keywords ?? string.Empty)), search[2], search[3]));
                }
            }
            else if (type == SearchType.Playlists)
            {
                feeds.Add(new SiteFeed("YouTube", YouTubeApi + "playlists/" + Uri.EscapeDataString(keywords ?? string.Empty), "start-index", "max-results"));
            }
            else
            {
                IntegrationSettings account = IntegrationAccount.SignedIn(YouTubeAccount.OptionKey, "YouTube");
                string list = type == SearchType.Favorites ? "favorites" : "uploads";
                feeds.Add(new SiteFeed("YouTube " + list, YouTubeApi + "users/default/" + list, "start-index", "max-results")
                {
                    FeedUrl = YouTubeApi + "users/" + Uri.EscapeDataString(account.UserName) + "/" + list,
                    Authorization = "GoogleLogin auth=" + account.AuthToken
                });
            }

            // One site is asked for the page itself; several are each asked for everything up to
            // the page's end, interleaved, and the page is cut from that.
            int first = Math.Max(startIndex, 1);
            List<List<MovieInfo>> found = feeds.Select(feed => feeds.Count == 1 ? feed.Read(first, pageSize) : feed.Read(1, first + pageSize - 1)).ToList();
            List<MovieInfo> merged = new List<MovieInfo>();
            for (int i = 0; found.Any(list => i < list.Count); i++)
            {
                merged.AddRange(found.Where(list => i < list.Count).Select(list => list[i]));
            }
            VideoSearchResult result = new VideoSearchResult();
            result.Results = merged.Skip(feeds.Count == 1 ? 0 : first - 1).Take(pageSize).ToList();
            result.Feeds = feeds.Select(feed => new FeedInfo { Name = feed.Name, Url = feed.FeedUrl }).ToList();
            return result;
        }

        /// <summary>
        /// The search feed of one site.
        /// </summary>
        private class SiteFeed
        {
            private readonly string startParameter;
            private readonly string countParameter;

            public SiteFeed(string name, string url, string startParameter, string countParameter)
            {
                Name = name;
                Url = url;
                FeedUrl = url;
                this.startParameter = startParameter;
                this.countParameter = countParameter;
            }

            public string Name { get; private set; }

            /// <summary>
            /// Address the search reads.
            /// </summary>
            public string Url { get; private set; }

            /// <summary>
            /// Address offered for subscription (public, so a feed reader can fetch it).
            /// </summary>
            public string FeedUrl { get; set; }

            /// <summary>
            /// Authorization header value, or null.
            /// </summary>
            public string Authorization { get; set; }

            /// <summary>
            /// Reads <paramref name="count"/> items from number <paramref name="first"/> on; each
            /// RSS item or Atom entry with a link becomes a MovieInfo (a playlist entry gets its
            /// playlist ID as GroupID).
            /// </summary>
            public List<MovieInfo> Read(int first, int count)
            {
                string url = string.Format("{0}{1}{2}={3}&{4}={5}", Url, Url.Contains("?") ? "&" : "?", startParameter, first, countParameter, count);
                XDocument answer = XDocument.Parse(IntegrationAccount.Send(url, null, Authorization, Name));
                return answer.Descendants("item").Concat(answer.Descendants(Atom + "entry")).Select(item =>
                {
                    XElement media = item.Element(Media + "group") ?? item;
                    return new MovieInfo
                    {
                        VideoName = (string)item.Element("title") ?? (string)item.Element(Atom + "title"),
                        LinkUrl = (string)item.Element("link") ?? item.Elements(Atom + "link").Where(link => (string)link.Attribute("rel") == "alternate").Select(link => (string)link.Attribute("href")).FirstOrDefault(),
                        Description = (string)media.Element(Media + "description"),
                        ThumnailUrl = media.Elements(Media + "thumbnail").Select(thumbnail => (string)thumbnail.Attribute("url")).FirstOrDefault(),
                        EmbedUrl = media.Elements(Media + "player").Select(player => (string)player.Attribute("url")).FirstOrDefault(),
                        GroupID = (string)item.Element(Yt + "playlistId")
                    };
                }).Where(movie => !string.IsNullOrEmpty(movie.LinkUrl)).ToList();
            }
        }
    }
}
