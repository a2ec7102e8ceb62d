// Stand-in for the video sites' watch pages (youtube.com, video.google.com, video.yahoo.com,
// www.dailymotion.com): part of the stand-in web server in stubs/WebServer. Each page is
// computed from catalog/<host>/videos.txt (id, title, file); the video files themselves are
// served from catalog/<host>/videos/ as static files.
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace WebServer
{
    /// <summary>
    /// Answers the watch pages of the four video sites, each in its own simple page shape.
    /// </summary>
    public class VideoSites : IStandInHandler
    {
        /// <summary>
        /// Answers a watch page when the request is one; an id the catalog lacks gets a 404 page.
        /// </summary>
        public bool Handle(StandInRequest request, StandInResponse response)
        {
            string host = request.Host == "youtube.com" || request.Host == "dailymotion.com" ? "www." + request.Host : request.Host;
            string id;
            switch (host)
            {
                case "www.youtube.com":
                    id = request.Path == "/watch" ? request.GetQueryValue("v") : null;
                    break;
                case "video.google.com":
                    id = request.Path == "/videoplay" ? request.GetQueryValue("docid") : null;
                    break;
                case "video.yahoo.com":
                case "www.dailymotion.com":
                    Match match = Regex.Match(request.Path, host == "video.yahoo.com" ? "^/watch/([^/]+)" : "^/video/([^/]+)");
                    id = match.Success ? match.Groups[1].Value : null;
                    break;
                default:
                    return false;
            }
            if (id == null)
                return false;

            string[] video = FindVideo(Path.Combine(request.CatalogFolder, host), id);
            if (video == null)
            {
                response.StatusCode = 404;
                response.SetText("<html><head><title>Video not found</title></head><body><p>This video is not available.</p></body></html>", "text/html");
                return true;
            }
            string title = WebUtility.HtmlEncode(video[1]);
            string file = "http://" + host + "/videos/" + video[2];
            string page;
            switch (host)
            {
                case "www.youtube.com":
                    page = "<html><head><title>" + title + " - YouTube</title>\n"
                        + "<meta name=\"title\" content=\"" + title + "\">\n"
                        + "<link rel=\"video_src\" href=\"" + file + "\">\n"
                        + "</head><body><h1>" + title + "</h1></body></html>";
                    break;
                case "video.google.com":
                    page = "<html><head><title>" + title + "</title></head><body>\n"
                        + "<div id=\"pvprogtitle\">" + title + "</div>\n"
                        + "<a id=\"download-link\" href=\"" + file + "\">Download</a>\n</body></html>";
                    break;
                case "video.yahoo.com":
                    page = "<html><head><title>" + title + " - Yahoo! Video</title></head><body>\n"
                        + "<h1 id=\"video-title\">" + title + "</h1>\n"
                        + "<embed src=\"/player.swf\" flashvars=\"id=" + Uri.EscapeDataString(id) + "&amp;file=" + Uri.EscapeDataString(file) + "\">\n</body></html>";
                    break;
                default:
                    page = "<html><head><title>" + title + " - Dailymotion</title>\n"
                        + "<meta property=\"og:title\" content=\"" + title + "\">\n"
                        + "</head><body><video><source src=\"/videos/" + video[2] + "\" type=\"video/x-flv\"></video></body></html>";
                    break;
            }
            response.SetText(page, "text/html");
            return true;
        }

        /// <summary>The catalog line (id, title, file) of the video id, or null.</summary>
        private static string[] FindVideo(string siteFolder, string id)
        {
            string list = Path.Combine(siteFolder, "videos.txt");
            if (!File.Exists(list))
                return null;
            foreach (string line in File.ReadAllLines(list))
            {
                string[] fields = line.Split('\t');
                if (!line.StartsWith("#") && fields.Length >= 3 && fields[0] == id)
                    return fields;
            }
            return null;
        }
    }
}
