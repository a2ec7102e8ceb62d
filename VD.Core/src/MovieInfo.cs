using System.ComponentModel;

namespace VD.Core
{
    /// <summary>
    /// One video found on a site (a search result or a feed item): its page, title, thumbnail,
    /// player address and description. Items of a group (a playlist) carry the group's id.
    /// </summary>
    public class MovieInfo : INotifyPropertyChanged
    {
        private bool? successfullyDownloaded;

        /// <summary>Raised when SuccessfullyDownloaded changes, so a view can mark the item.</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The address of the video's watch page (what the downloaders take).</summary>
        public string LinkUrl { get; set; }

        /// <summary>The video's title.</summary>
        public string VideoName { get; set; }

        /// <summary>The address of the thumbnail image.</summary>
        public string ThumnailUrl { get; set; }

        /// <summary>The address of the embeddable player.</summary>
        public string EmbedUrl { get; set; }

        /// <summary>The video's description.</summary>
        public string Description { get; set; }

        /// <summary>The id of the group (playlist) this item stands for; empty for a single video.</summary>
        public string GroupID { get; set; }

        /// <summary>True when the item stands for a group (playlist) rather than one video.</summary>
        public bool IsGoup
        {
            get { return !string.IsNullOrEmpty(GroupID); }
        }

        /// <summary>True when the item is to be downloaded as soon as it is listed.</summary>
        public bool DownloadImmediately { get; set; }

        /// <summary>The Identity of the conversion profile to download the item with.</summary>
        public string PreferedConversionProfileIdentity { get; set; }

        /// <summary>The order in which the item was listed; the views' secondary sort key.</summary>
        public int PriorityIndex { get; set; }

        /// <summary>Whether the download of this item started (true), failed (false) or was never asked (null).</summary>
        public bool? SuccessfullyDownloaded
        {
            get { return successfullyDownloaded; }
            set
            {
                successfullyDownloaded = value;
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null)
                    handler(this, new PropertyChangedEventArgs("SuccessfullyDownloaded"));
            }
        }
    }
}
