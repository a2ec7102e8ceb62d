using System.Xml.Serialization;

namespace EvvezoBackMessages
{
    /// <summary>
    /// One message sent by the broadcast server: HTML content or a URL, a title, optional legal
    /// documents to accept, and action buttons. Read from the server's XML with XmlSerializer.
    /// Text, links and Countries may hold "{lang}" and "{country}" placeholders, which the viewer
    /// fills in with TextUtil.EmbedLang and TextUtil.EmbedCountry.
    /// </summary>
    public class Broadcast
    {
        /// <summary>
        /// HTML (may be HTML-encoded) or the URL of a page to show.
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// Comma-separated two-letter codes of the countries the message is meant for; empty for all.
        /// </summary>
        public string Countries { get; set; }

        /// <summary>
        /// Window title; empty keeps the application name.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Documents the user must accept before the action buttons are enabled; may be null.
        /// </summary>
        public Legal Legal { get; set; }

        /// <summary>
        /// Action buttons, in display order; may be null.
        /// </summary>
        [XmlArrayItem("Button")]
        public Button[] Buttons { get; set; }

        /// <summary>
        /// Whether the content browser shows scroll bars.
        /// </summary>
        public bool ScrollbarsEnabled { get; set; }

        /// <summary>
        /// "fullscreen", "WxH" or "W*H"; empty keeps the window size.
        /// </summary>
        public string Size { get; set; }
    }
}
