/*
 * Holds the metadata of one cached item: caption, referring page, source locations, size, saved
 * flag, view times and count, file name, preview images and duration. Every setter raises
 * PropertyChanged so listeners see each change. Name and PageURL are computed by falling back from
 * caption to referrer to the first location, so the setters of their inputs announce them as well.
 * Properties marked XmlIgnore are persisted through string or tick-count twins
 * (ItemLocationsString, LongLength), so XML serialization still round-trips them.
 */
namespace Proxy
{
    #region

    using System;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Xml.Serialization;

    using VD.Core.Common;

    #endregion

    public class CacheItem :INotifyPropertyChanged
    {
        private string caption;

        private string refererURL;

        private long size;

        private bool saved;

        private DateTime? firstViewed;

        private DateTime? lastViewed;

        private long viewsCount;

        /// <summary>
        /// Created here so the constructor can subscribe to it; the PreviewImages setter moves that
        /// subscription to any replacement list.
        /// </summary>
        private SerializableList<byte[]> previewImages = new SerializableList<byte[]>();

        private SerializableList<string> itemLocations = new SerializableList<string>();

        private string fileName;

        public CacheItem()
        {
            this.saved = false;
            // Any add or remove inside the preview list is reported as a PreviewImages change, not
            // only replacing the list.
            this.previewImages.CollectionChanged += this.previewImages_CollectionChanged;
        }

        protected void previewImages_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.NotifyPropertyChanged("PreviewImages");
        }

        /// <summary>
        /// Excluded from XML; the locations are saved and restored through ItemLocationsString
        /// instead.
        /// </summary>
        [XmlIgnore]
        public SerializableList<string> ItemLocations
        {
            get
            {
                return this.itemLocations;
            }

            set
            {
                this.itemLocations = value;
            }
        }

        public string ItemLocationsString
        {
            get
            {
                var items = new System.Text.StringBuilder();
                // Appends each non-empty location followed by one space, so ["a", "", "b"] gives
                // "a b ".
                foreach (var item in this.itemLocations)
                {
                    if (!string.IsNullOrEmpty(item))
                    {
                        items.AppendFormat("{0} ", item);
                    }
                }

                return items.ToString();
            }

            set
            {
                // Clears the list first, then adds each non-empty space-separated piece: "a  b "
                // gives ["a", "b"]. A null value throws at Split after the list is already
                // cleared.
                this.ItemLocations.Clear();
                var locations = value.Split(new char[] { ' ' });
                foreach (var location in locations)
                {
                    if (!string.IsNullOrEmpty(location))
                    {
                        this.itemLocations.Add(location);
                    }
                }
            }
        }

        public string Caption
        {
            get
            {
                return this.caption;
            }

            set
            {
                this.caption = value;
                // Name is derived from Caption, so it is announced too.
                this.NotifyPropertyChanged("Caption");
                this.NotifyPropertyChanged("Name");
            }
        }

        public string RefererURL
        {
            get
            {
                return this.refererURL;
            }

            set
            {
                this.refererURL = value;
                // PageURL and Name both fall back on RefererURL, so all three are announced.
                this.NotifyPropertyChanged("RefererURL");
                this.NotifyPropertyChanged("PageURL");
                this.NotifyPropertyChanged("Name");
            }
        }

        [XmlIgnore]
        public string Name
        {
            get
            {
                // The caption when it has text, otherwise whatever PageURL yields.
                if (string.IsNullOrEmpty(this.Caption))
                {
                    return this.PageURL;
                }

                return this.Caption;
            }
        }

        [XmlIgnore]
        public string PageURL
        {
            get
            {
                // The referrer when set, otherwise the first stored location, otherwise an empty
                // string.
                if (string.IsNullOrEmpty(this.RefererURL))
                {
                    if (this.itemLocations.Count > 0)
                    {
                        return this.itemLocations[0];
                    }

                    return string.Empty;
                }

                return this.RefererURL;
            }
        }

        public long Size
        {
            get
            {
                return this.size;
            }

            set
            {
                this.size = value;
                this.NotifyPropertyChanged("Size");
            }
        }

        public bool Saved
        {
            get
            {
                return this.saved;
            }

            set
            {
                this.saved = value;
                this.NotifyPropertyChanged("Saved");
            }
        }

        public DateTime? FirstViewed
        {
            get
            {
                return this.firstViewed;
            }

            set
            {
                this.firstViewed = value;
                this.NotifyPropertyChanged("FirstViewed");
            }
        }

        public DateTime? LastViewed
        {
            get
            {
                return this.lastViewed;
            }

            set
            {
                // While FirstViewed has no value, the first view time also fills it directly,
                // without a FirstViewed notification; later calls leave it unchanged.
                if (!this.firstViewed.HasValue)
                {
                    this.firstViewed = value;
                }

                this.lastViewed = value;
                this.NotifyPropertyChanged("LastViewed");
            }
        }

        public long ViewsCount
        {
            get
            {
                return this.viewsCount;
            }

            set
            {
                this.viewsCount = value;
                this.NotifyPropertyChanged("ViewsCount");
            }
        }

        public string FileName
        {
            get
            {
                return this.fileName;
            }

            set
            {
                this.fileName = value;
                this.NotifyPropertyChanged("FileName");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String info)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        public SerializableList<byte[]> PreviewImages
        {
            get
            {
                return this.previewImages;
            }

            set
            {
                // Unsubscribes from the old list before swapping, so edits to the discarded list
                // stop raising notifications and edits to the new one start.
                this.previewImages.CollectionChanged -= this.previewImages_CollectionChanged;
                this.previewImages = value;
                this.previewImages.CollectionChanged += this.previewImages_CollectionChanged;
                this.NotifyPropertyChanged("PreviewImages");
            }
        }

        private TimeSpan length = new TimeSpan(0);

        /// <summary>
        /// Excluded from XML; persisted as ticks through LongLength.
        /// </summary>
        [XmlIgnore]
        public TimeSpan Length
        {
            get
            {
                return this.length;
            }

            set
            {
                // Drops fractional seconds: 1:02:03.750 is stored as 1:02:03.
                this.length = new TimeSpan(value.Days, value.Hours, value.Minutes, value.Seconds);
                this.NotifyPropertyChanged("Length");
            }
        }

        public long LongLength
        {
            get
            {
                // Always a whole number of seconds in ticks, because the field is written only by
                // the Length setter, which truncates.
                return this.length.Ticks;
            }

            set
            {
                // Goes through Length so truncation and notification apply: 12,345,678,901 ticks
                // (20 min 34.57 s) becomes 20 min 34 s.
                this.Length = new TimeSpan(value);
            }
        }
    }
}
