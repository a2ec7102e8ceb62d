namespace VD.Core.Video.Impl
{
    /// <summary>
    /// youtube.com watch pages (/watch?v=ID): the title is in the "title" meta tag, the video
    /// file in the "video_src" link.
    /// </summary>
    public class YouTubeDownloader : BaseVideoDownloader
    {
        /// <summary>The site serves Flash video.</summary>
        public override string DefaultVideoExtension
        {
            get { return ".flv"; }
        }

        /// <summary>Reads the "title" meta tag.</summary>
        protected override string ReadTitle(string page)
        {
            return Find(page, "<meta\\s+name=\"title\"\\s+content=\"([^\"]*)\"");
        }

        /// <summary>Reads the "video_src" link.</summary>
        protected override string ReadVideoFileLink(string page)
        {
            return Find(page, "<link\\s+rel=\"video_src\"\\s+href=\"([^\"]*)\"");
        }
    }
}
