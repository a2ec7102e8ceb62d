using System;

namespace VD.Core.Video.Impl
{
    /// <summary>
    /// video.yahoo.com pages (/watch/ID): the title is the "video-title" heading, the video file
    /// the URL-encoded "file" value of the player's flashvars.
    /// </summary>
    public class YahooVideoDownloader : BaseVideoDownloader
    {
        /// <summary>The site serves MPEG-4 video.</summary>
        public override string DefaultVideoExtension
        {
            get { return ".mp4"; }
        }

        /// <summary>Reads the "video-title" heading.</summary>
        protected override string ReadTitle(string page)
        {
            return Find(page, "<h1\\s+id=\"video-title\">([^<]*)</h1>");
        }

        /// <summary>Reads and decodes "file" from the player's flashvars.</summary>
        protected override string ReadVideoFileLink(string page)
        {
            string file = Find(page, "flashvars=\"[^\"]*?\\bfile=([^&\"]*)");
            return file == null ? null : Uri.UnescapeDataString(file);
        }
    }
}
