// Stand-in for the video sites' search services: YouTube's data API (Atom: video search,
// playlists, users' uploads and favourites) and the RSS searches of Google Video, Yahoo! Video
// and Dailymotion, computed from catalog/search/videos.xml (part of the stand-in web server in
// stubs/WebServer).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace WebServer
{
    /// <summary>
    /// Answers searches from the catalog: the videos of the site whose title, description or
    /// tags hold every keyword, paged by a start number (from 1) and a count. YouTube's answers
    /// are Atom feeds (a keyword search also finds playlists by title; "users/default" needs the
    /// client login token), the others RSS.
    /// </summary>
    public class SearchHandler : IStandInHandler
    {
        private const string YouTubeApi = "/feeds/api/";
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace Media = "http://search.yahoo.com/mrss/";
        private static readonly XNamespace Yt = "http://gdata.youtube.com/schemas/2007";
        private static readonly XNamespace OpenSearch = "http://a9.com/-/spec/opensearch/1.1/";

        /// <summary>
        /// RSS search of each host: path (a prefix when the keywords end the path), keyword
        /// parameter (null: in the path), start parameter, count parameter.
        /// </summary>
        private static readonly Dictionary<string, string[]> rssSearches = new Dictionary<string, string[]>
        {
            { "video.google.com", new[] { "/videosearch", "q", "start", "num" } },
            { "video.yahoo.com", new[] { "/search/rss", "p", "b", "n" } },
            { "www.dailymotion.com", new[] { "/rss/search/", null, "start", "limit" } }
        };

        public bool Handle(StandInRequest request, StandInResponse response)
        {
            string[] search;
            if (request.Host == "gdata.youtube.com" && request.Path.StartsWith(YouTubeApi))
            {
                return AnswerYouTube(request, response);
            }
            if (!rssSearches.TryGetValue(request.Host, out search) || !(search[1] == null ? request.Path.StartsWith(search[0]) : request.Path == search[0]))
            {
                return false;
            }
            XElement catalog = SearchCatalog.LoadVideos(request.CatalogFolder);
            string keywords = search[1] == null ? request.Path.Substring(search[0].Length) : request.GetQueryValue(search[1]);
            IEnumerable<XElement> page = Page(request, Match(catalog.Elements("video").Where(video => (string)video.Attribute("site") == request.Host), keywords), search[2], search[3]);
            XElement site = Site(catalog, request.Host);
            response.SetText(new XDocument(new XElement("rss", new XAttribute("version", "2.0"), new XAttribute(XNamespace.Xmlns + "media", Media),
                new XElement("channel", new XElement("title", keywords), new XElement("link", request.Url),
                    page.Select(video => new XElement("item",
                        new XElement("title", (string)video.Attribute("title")),
                        new XElement("link", Address(site, "watch", video)),
                        new XElement("guid", Address(site, "watch", video)),
                        new XElement("description", "<img src=\"" + Address(site, "thumbnail", video) + "\"/> " + (string)video.Attribute("description")),
                        new XElement("pubDate", DateTime.Parse((string)video.Attribute("published"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal).ToString("r")),
                        new XElement(Media + "description", (string)video.Attribute("description")),
                        new XElement(Media + "thumbnail", new XAttribute("url", Address(site, "thumbnail", video))),
                        new XElement(Media + "player", new XAttribute("url", Address(site, "player", video)))))))).ToString(), "application/rss+xml");
            return true;
        }

        private static bool AnswerYouTube(StandInRequest request, StandInResponse response)
        {
            XElement catalog = SearchCatalog.LoadVideos(request.CatalogFolder);
            XElement site = Site(catalog, "youtube.com");
            List<XElement> videos = catalog.Elements("video").Where(video => (string)video.Attribute("site") == "youtube.com").ToList();
            string[] path = request.Path.Substring(YouTubeApi.Length).Split('/');
            IEnumerable<XElement> found;
            if (path.Length == 1 && path[0] == "videos")
            {
                string keywords = request.GetQueryValue("q");
                found = Match(videos, keywords).Concat(Match(catalog.Elements("playlist"), keywords));
            }
            else if (path.Length == 2 && path[0] == "playlists")
            {
                found = InList(videos, catalog.Elements("playlist").FirstOrDefault(list => (string)list.Attribute("id") == path[1]));
            }
            else if (path.Length == 3 && path[0] == "users" && (path[2] == "uploads" || path[2] == "favorites"))
            {
                string user = path[1];
                if (user == "default")
                {
                    string authorization;
                    request.Headers.TryGetValue("Authorization", out authorization);
                    user = SearchCatalog.FindUser(request.CatalogFolder, "youtube", (authorization ?? string.Empty).Replace("GoogleLogin auth=", string.Empty));
                    if (user == null)
                    {
                        response.StatusCode = 401;
                        response.SetText("Token invalid");
                        return true;
                    }
                }
                found = path[2] == "uploads" ? videos.Where(video => (string)video.Attribute("user") == user)
                    : InList(videos, catalog.Elements("favorites").FirstOrDefault(list => (string)list.Attribute("user") == user) ?? new XElement("favorites"));
            }
            else
            {
                return false;
            }
            if (found == null)
            {
                response.StatusCode = 404;
                response.SetText("Playlist not found");
                return true;
            }
            List<XElement> all = found.ToList();
            response.SetText(new XDocument(new XElement(Atom + "feed",
                new XAttribute(XNamespace.Xmlns + "media", Media), new XAttribute(XNamespace.Xmlns + "yt", Yt), new XAttribute(XNamespace.Xmlns + "openSearch", OpenSearch),
                new XElement(Atom + "title", request.Path), new XElement(OpenSearch + "totalResults", all.Count),
                Page(request, all, "start-index", "max-results").Select(item => item.Name == "playlist" ? PlaylistEntry(item, videos, site) : VideoEntry(item, site))
                )).ToString(), "application/atom+xml");
            return true;
        }

        private static XElement VideoEntry(XElement video, XElement site)
        {
            return new XElement(Atom + "entry",
                new XElement(Atom + "id", "tag:youtube.com,2008:video:" + (string)video.Attribute("id")),
                new XElement(Atom + "published", (string)video.Attribute("published")),
                new XElement(Atom + "title", (string)video.Attribute("title")),
                new XElement(Atom + "link", new XAttribute("rel", "alternate"), new XAttribute("href", Address(site, "watch", video))),
                new XElement(Media + "group",
                    new XElement(Media + "description", (string)video.Attribute("description")),
                    new XElement(Media + "thumbnail", new XAttribute("url", Address(site, "thumbnail", video))),
                    new XElement(Media + "player", new XAttribute("url", Address(site, "player", video))),
                    new XElement(Yt + "videoid", (string)video.Attribute("id")),
                    new XElement(Yt + "uploaded", (string)video.Attribute("published"))));
        }

        private static XElement PlaylistEntry(XElement playlist, List<XElement> videos, XElement site)
        {
            XElement first = InList(videos, playlist).FirstOrDefault();
            return new XElement(Atom + "entry",
                new XElement(Atom + "id", "tag:youtube.com,2008:playlist:" + (string)playlist.Attribute("id")),
                new XElement(Atom + "title", (string)playlist.Attribute("title")),
                new XElement(Atom + "link", new XAttribute("rel", "alternate"), new XAttribute("href", "http://www.youtube.com/view_play_list?p=" + (string)playlist.Attribute("id"))),
                new XElement(Yt + "playlistId", (string)playlist.Attribute("id")),
                new XElement(Media + "group",
                    new XElement(Media + "description", (string)playlist.Attribute("title")),
                    first == null ? null : new XElement(Media + "thumbnail", new XAttribute("url", Address(site, "thumbnail", first)))));
        }

        /// <summary>
        /// Items whose title, description or tags hold every keyword (case ignored).
        /// </summary>
        private static IEnumerable<XElement> Match(IEnumerable<XElement> items, string keywords)
        {
            string[] words = (keywords ?? string.Empty).ToLowerInvariant().Split(new[] { ' ', '+', ',' }, StringSplitOptions.RemoveEmptyEntries);
            return items.Where(item => words.Length > 0 && words.All(word =>
                string.Join(" ", new[] { "title", "description", "tags" }.Select(name => (string)item.Attribute(name))).ToLowerInvariant().Contains(word)));
        }

        /// <summary>
        /// The videos a playlist or favourites list names, in its order; null for no list.
        /// </summary>
        private static IEnumerable<XElement> InList(List<XElement> videos, XElement list)
        {
            return list == null ? null : ((string)list.Attribute("videos") ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(id => videos.FirstOrDefault(video => (string)video.Attribute("id") == id)).Where(video => video != null);
        }

        /// <summary>
        /// The items from number start (from 1, default 1) on, at most count (default 25).
        /// </summary>
        private static IEnumerable<XElement> Page(StandInRequest request, IEnumerable<XElement> items, string startParameter, string countParameter)
        {
            int start, count;
            start = int.TryParse(request.GetQueryValue(startParameter), out start) ? Math.Max(start, 1) : 1;
            count = int.TryParse(request.GetQueryValue(countParameter), out count) ? count : 25;
            return items.Skip(start - 1).Take(count);
        }

        private static XElement Site(XElement catalog, string name)
        {
            return catalog.Elements("site").First(site => (string)site.Attribute("name") == name);
        }

        /// <summary>
        /// A video's address of one kind (watch, thumbnail, player) on its site.
        /// </summary>
        private static string Address(XElement site, string kind, XElement video)
        {
            return string.Format((string)site.Attribute(kind), (string)video.Attribute("id"));
        }
    }
}
