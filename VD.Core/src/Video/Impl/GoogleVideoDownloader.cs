namespace VD.Core.Video.Impl
{
    /// <summary>
    /// video.google.com pages (/videoplay?docid=ID): the title is the page title, the video
    /// file the "download-link" anchor.
    /// </summary>
    public class GoogleVideoDownloader : BaseVideoDownloader
    {
        /// <summary>The site serves Flash video.</summary>
        public override string DefaultVideoExtension
        {
            get { return ".flv"; }
        }

        /// <summary>Reads the page title.</summary>
        protected override string ReadTitle(string page)
        {
            return Find(page, "<title>([^<]*)</title>");
        }

        /// <summary>Reads the "download-link" anchor.</summary>
        protected override string ReadVideoFileLink(string page)
        {
            return Find(page, "<a\\s+id=\"download-link\"\\s+href=\"([^\"]*)\"");
        }
    }
}
