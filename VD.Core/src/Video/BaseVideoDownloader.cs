using System;
using System.Net;
using System.Text.RegularExpressions;
using NLog;
using VD.Core.ErrorManagement;

namespace VD.Core.Video
{
    /// <summary>
    /// Reads a site's watch page: the video's title and the address of its video file. The page
    /// is fetched through ProtocolProviderFactory, so through the program's proxy setting.
    /// </summary>
    public abstract class BaseVideoDownloader
    {
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private string pageUrl;
        private string page;

        /// <summary>The extension (with the dot) of the site's video files.</summary>
        public abstract string DefaultVideoExtension { get; }

        /// <summary>The video's title, read from its watch page.</summary>
        public string GetVideoTitle(string url)
        {
            string title = ReadTitle(GetPage(url));
            if (string.IsNullOrEmpty(title))
                throw new VideoServerException("The page " + url + " names no video title.");
            return WebUtility.HtmlDecode(title).Trim();
        }

        /// <summary>The absolute address of the video file that the watch page links to.</summary>
        public string GetVideoFileUrl(string url)
        {
            string link = ReadVideoFileLink(GetPage(url));
            if (string.IsNullOrEmpty(link))
                throw new VideoServerException("The page " + url + " links to no video file.");
            return new Uri(new Uri(url), WebUtility.HtmlDecode(link)).AbsoluteUri;
        }

        /// <summary>The title as the page carries it (HTML-encoded), or null.</summary>
        protected abstract string ReadTitle(string page);

        /// <summary>The video file's address as the page carries it (HTML-encoded, maybe relative), or null.</summary>
        protected abstract string ReadVideoFileLink(string page);

        /// <summary>The first group of pattern's first match in page, or null.</summary>
        protected static string Find(string page, string pattern)
        {
            Match match = Regex.Match(page, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>The watch page; fetched once per URL and downloader.</summary>
        private string GetPage(string url)
        {
            if (page == null || pageUrl != url)
            {
                logger.Trace("GetPage " + url);
                page = ProtocolProviderFactory.GetProvider(url).GetData(new ResourceLocation(url));
                pageUrl = url;
            }
            return page;
        }
    }
}
