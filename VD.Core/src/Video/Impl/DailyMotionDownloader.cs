namespace VD.Core.Video.Impl
{
    /// <summary>
    /// www.dailymotion.com pages (/video/ID): the title is the "og:title" meta property, the
    /// video file the player's &lt;source&gt; element.
    /// </summary>
    public class DailyMotionDownloader : BaseVideoDownloader
    {
        /// <summary>The site serves Flash video.</summary>
        public override string DefaultVideoExtension
        {
            get { return ".flv"; }
        }

        /// <summary>Reads the "og:title" meta property.</summary>
        protected override string ReadTitle(string page)
        {
            return Find(page, "<meta\\s+property=\"og:title\"\\s+content=\"([^\"]*)\"");
        }

        /// <summary>Reads the src of the player's source element.</summary>
        protected override string ReadVideoFileLink(string page)
        {
            return Find(page, "<source\\s+src=\"([^\"]*)\"");
        }
    }
}
