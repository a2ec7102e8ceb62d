using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using VD.Core.Video.Impl;

namespace VD.Core.Video
{
    /// <summary>
    /// Ties a video site to the downloader class that reads its watch pages. A handler accepts
    /// the URLs of its site's watch pages only.
    /// </summary>
    public class VideoDownloadHandler
    {
        /// <summary>The handlers of the sites the program downloads from.</summary>
        public static readonly IList<VideoDownloadHandler> Handlers = new List<VideoDownloadHandler>
        {
            new VideoDownloadHandler("youtube", "youtube.com", @"^/watch\?(.*&)?v=[\w-]+", typeof(YouTubeDownloader)),
            new VideoDownloadHandler("google", "video.google.com", @"^/videoplay\?(.*&)?docid=[\w-]+", typeof(GoogleVideoDownloader)),
            new VideoDownloadHandler("yahoo", "video.yahoo.com", @"^/watch/[\w-]+", typeof(YahooVideoDownloader)),
            new VideoDownloadHandler("dailymotion", "dailymotion.com", @"^/video/[\w-]+", typeof(DailyMotionDownloader))
        };

        private readonly Regex pathPattern;

        /// <summary>
        /// Creates a handler for the site whose host is siteHost (or a sub-domain of it) and whose
        /// watch pages' path and query match pathPattern.
        /// </summary>
        public VideoDownloadHandler(string name, string siteHost, string pathPattern, Type type)
        {
            Name = name;
            SiteHost = siteHost;
            Type = type;
            this.pathPattern = new Regex(pathPattern, RegexOptions.IgnoreCase);
        }

        /// <summary>The site's short name, also the stem of its icon file.</summary>
        public string Name { get; private set; }

        /// <summary>The site's host name.</summary>
        public string SiteHost { get; private set; }

        /// <summary>The downloader class (a BaseVideoDownloader with a parameterless constructor).</summary>
        public Type Type { get; private set; }

        /// <summary>True when url is a watch page of this handler's site.</summary>
        public bool CanHandle(string url)
        {
            Uri uri;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return false;
            string host = uri.Host.ToLowerInvariant();
            return (host == SiteHost || host.EndsWith("." + SiteHost)) && pathPattern.IsMatch(uri.PathAndQuery);
        }
    }

    /// <summary>
    /// Finds the download handler for a URL.
    /// </summary>
    public static class VideoDownloadHandlerExtensions
    {
        /// <summary>The handler whose site serves the watch page url, or null when no site does.</summary>
        public static VideoDownloadHandler GetHandlerByURL(this string url)
        {
            foreach (VideoDownloadHandler handler in VideoDownloadHandler.Handlers)
                if (handler.CanHandle(url))
                    return handler;
            return null;
        }
    }
}
