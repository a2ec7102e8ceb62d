namespace VD.Core.VideoCaching
{
    #region

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Xml.Serialization;

    using NLog;
    using Proxy;
    using VD.Core.Settings;

    #endregion

    /// <summary>
    /// The video cache: keeps the history of captured videos and their bodies in the cache folder.
    /// </summary>
    public class VideoCache : ICache
    {
        /// <summary>
        /// The history file name (the same as HistoryPanel.HISTORY_FILENAME).
        /// </summary>
        private const string HISTORY_FILENAME = "history.xml";

        /// <summary>
        /// The cache folder name inside the data folder.
        /// </summary>
        private const string CACHE_FOLDERNAME = "Cache";

        /// <summary>
        /// Logger instance.
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Guards the creation of the instance.
        /// </summary>
        private static readonly object instanceLock = new object();

        /// <summary>
        /// The single instance.
        /// </summary>
        private static VideoCache instance;

        /// <summary>
        /// Guards the items, the open streams and the files.
        /// </summary>
        private readonly object syncRoot = new object();

        /// <summary>
        /// The history items (the collection that <see cref="History"/> follows on the UI context).
        /// </summary>
        private readonly List<CacheItem> items = new List<CacheItem>();

        /// <summary>
        /// The streams being written, by url.
        /// </summary>
        private readonly Dictionary<string, FileStream> openStreams = new Dictionary<string, FileStream>();

        /// <summary>
        /// The UI context the history changes are posted to (null: applied directly).
        /// </summary>
        private readonly SynchronizationContext context;

        /// <summary>
        /// The history file.
        /// </summary>
        private readonly string historyFile;

        /// <summary>
        /// The cache folder.
        /// </summary>
        private readonly string cacheFolder;

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoCache"/> class and loads the history.
        /// </summary>
        /// <param name="dataFolder">The folder holding the history file and the cache folder.</param>
        internal VideoCache(string dataFolder)
        {
            logger.Trace("VideoCache");
            this.context = SynchronizationContext.Current;
            this.historyFile = Path.Combine(Path.GetFullPath(dataFolder), HISTORY_FILENAME);
            this.cacheFolder = Path.Combine(Path.GetFullPath(dataFolder), CACHE_FOLDERNAME);
            Directory.CreateDirectory(this.cacheFolder);
            this.Load();
            this.History = new ObservableCollection<CacheItem>(this.items);
            this.History.CollectionChanged += this.History_CollectionChanged;
        }

        /// <summary>
        /// Gets the instance, which uses <see cref="ApplicationSettings.DataFolder"/>.
        /// </summary>
        public static VideoCache Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new VideoCache(ApplicationSettings.DataFolder);
                    }

                    return instance;
                }
            }
        }

        /// <summary>
        /// Gets the history for the UI; it changes on the UI context. Items removed from it leave the history.
        /// </summary>
        public ObservableCollection<CacheItem> History { get; private set; }

        /// <summary>
        /// Tells whether the video at the url is saved in the cache; if so, the url counts as viewed again.
        /// </summary>
        /// <param name="url">The video url.</param>
        /// <returns><c>true</c> when its body is cached.</returns>
        public bool IsCached(string url)
        {
            lock (this.syncRoot)
            {
                var item = this.Find(url);
                if (item == null || !item.Saved || string.IsNullOrEmpty(item.FileName) || !File.Exists(item.FileName))
                {
                    return false;
                }

                item.ViewsCount++;
                item.LastViewed = DateTime.Now;
                this.Save();
                return true;
            }
        }

        /// <summary>
        /// Adds or updates the history item of the url and opens a new cache file for its body.
        /// </summary>
        /// <param name="url">The video url.</param>
        /// <returns>The cache file stream, or <c>null</c> when the url is unknown or being written already.</returns>
        public Stream GetCacheItemTargetStream(string url)
        {
            logger.Trace("GetCacheItemTargetStream " + url);
            FileStream stream;
            lock (this.syncRoot)
            {
                if (string.IsNullOrEmpty(url) || this.openStreams.ContainsKey(url))
                {
                    return null;
                }

                var item = this.Find(url);
                if (item == null)
                {
                    item = new CacheItem();
                    item.ItemLocations.Add(url);
                    this.items.Add(item);
                }
                else
                {
                    this.DeleteFile(item.FileName);
                }

                item.ViewsCount++;
                item.LastViewed = DateTime.Now;
                item.Saved = false;
                item.Size = 0;
                item.FileName = Path.Combine(this.cacheFolder, Guid.NewGuid().ToString("N") + GetExtension(url));
                stream = new FileStream(item.FileName, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                this.openStreams.Add(url, stream);
                this.Save();
            }

            this.PostHistoryUpdate();
            return stream;
        }

        /// <summary>
        /// Closes the stream of the url and completes its item: size, saved. Then keeps the folder under the size limit.
        /// </summary>
        /// <param name="url">The video url.</param>
        public void CloseStream(string url)
        {
            logger.Trace("CloseStream " + url);
            lock (this.syncRoot)
            {
                FileStream stream;
                if (!this.openStreams.TryGetValue(url, out stream))
                {
                    return;
                }

                this.openStreams.Remove(url);
                stream.Dispose();

                var item = this.Find(url);
                if (item != null && File.Exists(item.FileName))
                {
                    item.Size = new FileInfo(item.FileName).Length;
                    item.Saved = item.Size > 0;
                }

                this.LimitCacheSize();
                this.Save();
            }
        }

        /// <summary>
        /// Empties the cache folder and the history.
        /// </summary>
        public void ClearCache()
        {
            logger.Trace("ClearCache");
            lock (this.syncRoot)
            {
                foreach (var stream in this.openStreams.Values)
                {
                    stream.Dispose();
                }

                this.openStreams.Clear();
                foreach (var file in Directory.GetFiles(this.cacheFolder))
                {
                    this.DeleteFile(file);
                }

                this.items.Clear();
                this.Save();
            }

            this.PostHistoryUpdate();
        }

        /// <summary>
        /// The file extension for the url's body (that of its path, else .flv).
        /// </summary>
        /// <param name="url">The video url.</param>
        /// <returns>The extension with its dot.</returns>
        private static string GetExtension(string url)
        {
            Uri uri;
            var extension = Uri.TryCreate(url, UriKind.Absolute, out uri) ? Path.GetExtension(uri.AbsolutePath) : string.Empty;
            return extension.Length > 1 && extension.Length <= 5 ? extension : ".flv";
        }

        /// <summary>
        /// Finds the item of the url.
        /// </summary>
        /// <param name="url">The video url.</param>
        /// <returns>The item, or null.</returns>
        private CacheItem Find(string url)
        {
            return this.items.FirstOrDefault(i => i.ItemLocations.Contains(url));
        }

        /// <summary>
        /// Deletes the oldest cache files, except those being written, until the folder fits MaxCacheFolderSizeBytes.
        /// The items of deleted files stay in the history, no longer saved.
        /// </summary>
        private void LimitCacheSize()
        {
            var maxSize = ApplicationSettings.Instance.MaxCacheFolderSizeBytes;
            var files = new DirectoryInfo(this.cacheFolder).GetFiles();
            var size = files.Sum(f => f.Length);
            var writing = this.openStreams.Values.Select(s => s.Name).ToList();
            foreach (var file in files.Where(f => !writing.Contains(f.FullName)).OrderBy(f => f.LastWriteTimeUtc))
            {
                if (size <= maxSize)
                {
                    break;
                }

                logger.Trace("LimitCacheSize deletes " + file.FullName);
                size -= file.Length;
                this.DeleteFile(file.FullName);
                foreach (var item in this.items.Where(i => i.FileName == file.FullName))
                {
                    item.Saved = false;
                    item.FileName = null;
                }
            }
        }

        /// <summary>
        /// Deletes a cache file; a failure is logged.
        /// </summary>
        /// <param name="fileName">The file.</param>
        private void DeleteFile(string fileName)
        {
            try
            {
                if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
            catch (Exception ex)
            {
                logger.DebugException("Unable to delete cache file " + fileName, ex);
            }
        }

        /// <summary>
        /// Loads the history file.
        /// </summary>
        private void Load()
        {
            if (!File.Exists(this.historyFile))
            {
                return;
            }

            try
            {
                using (var reader = File.OpenRead(this.historyFile))
                {
                    this.items.AddRange((List<CacheItem>)new XmlSerializer(typeof(List<CacheItem>)).Deserialize(reader));
                }
            }
            catch (Exception ex)
            {
                logger.DebugException("Unable to load the history", ex);
            }
        }

        /// <summary>
        /// Saves the history file; called under the lock.
        /// </summary>
        private void Save()
        {
            try
            {
                using (var writer = File.Create(this.historyFile))
                {
                    new XmlSerializer(typeof(List<CacheItem>)).Serialize(writer, this.items);
                }
            }
            catch (Exception ex)
            {
                logger.DebugException("Unable to save the history", ex);
            }
        }

        /// <summary>
        /// Brings <see cref="History"/> up to date with the items on the UI context (directly when there is none).
        /// </summary>
        private void PostHistoryUpdate()
        {
            if (this.context == null)
            {
                this.UpdateHistory(null);
            }
            else
            {
                this.context.Post(this.UpdateHistory, null);
            }
        }

        /// <summary>
        /// Removes from and adds to <see cref="History"/> what differs from the items.
        /// </summary>
        /// <param name="state">Not used.</param>
        private void UpdateHistory(object state)
        {
            lock (this.History)
            {
                List<CacheItem> current;
                lock (this.syncRoot)
                {
                    current = this.items.ToList();
                }

                foreach (var item in this.History.Where(i => !current.Contains(i)).ToList())
                {
                    this.History.Remove(item);
                }

                foreach (var item in current.Where(i => !this.History.Contains(i)))
                {
                    this.History.Add(item);
                }
            }
        }

        /// <summary>
        /// Items removed from <see cref="History"/> by the UI leave the history, and their files are deleted.
        /// </summary>
        /// <param name="sender">The history.</param>
        /// <param name="e">The change.</param>
        private void History_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems == null)
            {
                return;
            }

            lock (this.syncRoot)
            {
                var removed = false;
                foreach (CacheItem item in e.OldItems)
                {
                    if (this.items.Remove(item))
                    {
                        removed = true;
                        if (!this.openStreams.Values.Any(s => s.Name == item.FileName))
                        {
                            this.DeleteFile(item.FileName);
                        }
                    }
                }

                if (removed)
                {
                    this.Save();
                }
            }
        }
    }
}
