using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using NLog;
using VD.Core.Settings;

namespace VD.Core.Feeds
{
    /// <summary>
    /// Keeps the user's feeds: an observable list, loaded from feeds.xml in the data folder when
    /// the manager is first used and written back by <see cref="Save"/>. The list is changed on
    /// the UI thread only, so CollectionChanged reaches its handlers there; Save may be called
    /// from any thread.
    /// </summary>
    public class FeedsManager
    {
        /// <summary>
        /// Profile given to feeds added from a search (the simple profile WindowSettings preselects).
        /// </summary>
        public const string DefaultConversionProfileIdentity = "VideoFHD";

        private const string FEEDS_FILENAME = "feeds.xml";
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly object instanceLock = new object();
        private static FeedsManager instance;
        private readonly object fileLock = new object();

        private FeedsManager()
        {
            FeedDescriptions = new ObservableCollection<FeedDescription>(Load());
        }

        /// <summary>
        /// The one manager.
        /// </summary>
        public static FeedsManager Instance
        {
            get
            {
                lock (instanceLock)
                {
                    return instance ?? (instance = new FeedsManager());
                }
            }
        }

        /// <summary>
        /// The feeds, in the order the user sees them.
        /// </summary>
        public ObservableCollection<FeedDescription> FeedDescriptions { get; private set; }

        private static string FileName
        {
            get { return Path.Combine(ApplicationSettings.DataFolder, FEEDS_FILENAME); }
        }

        /// <summary>
        /// Writes the feeds to feeds.xml.
        /// </summary>
        public void Save()
        {
            lock (fileLock)
            {
                FeedDescription[] feeds = FeedDescriptions.ToArray();
                Directory.CreateDirectory(ApplicationSettings.DataFolder);
                using (StreamWriter writer = new StreamWriter(FileName))
                {
                    new XmlSerializer(typeof(FeedDescription[])).Serialize(writer, feeds);
                }
                logger.Trace("Saved " + feeds.Length + " feeds");
            }
        }

        /// <summary>
        /// Subscribes to the feeds of a search (SearchPanel.AddFeeds): one feed per entry, named
        /// after the search and the site, skipping entries that are null or already kept. Items
        /// published from now on are new; auto-download feeds save into the automatic folder with
        /// the default profile. Saves the list.
        /// </summary>
        /// <returns>The feeds added.</returns>
        public IList<FeedDescription> AddFeeds(IEnumerable<FeedInfo> feedInfos, string searchName, bool autoDownload)
        {
            ApplicationSettings settings = ApplicationSettings.Instance;
            List<FeedDescription> added = new List<FeedDescription>();
            foreach (FeedInfo info in feedInfos.Where(fi => fi != null && !FeedDescriptions.Any(fd => fd.Location != null && fd.Location.URL == fi.Url)))
            {
                FeedDescription feed = new FeedDescription
                {
                    Name = string.IsNullOrEmpty(searchName) ? info.Name : searchName + " (" + info.Name + ")",
                    Location = new ResourceLocation(info.Url),
                    AutoDownload = autoDownload,
                    DownloadSince = DateTime.Now,
                    DefaultLocation = string.IsNullOrEmpty(settings.AutomaticDirectory) ? settings.DefaultDirectory : settings.AutomaticDirectory,
                    ConversionProfileIdentity = DefaultConversionProfileIdentity
                };
                FeedDescriptions.Add(feed);
                added.Add(feed);
            }
            Save();
            return added;
        }

        private FeedDescription[] Load()
        {
            try
            {
                if (File.Exists(FileName))
                {
                    using (StreamReader reader = new StreamReader(FileName))
                    {
                        return (FeedDescription[])new XmlSerializer(typeof(FeedDescription[])).Deserialize(reader);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.DebugException("Unable to load the feeds", ex);
            }
            return new FeedDescription[0];
        }
    }
}
