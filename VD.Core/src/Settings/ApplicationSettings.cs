using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using NLog;
using VD.Core.Common;
using VD.Core.Integration;

namespace VD.Core.Settings
{
    /// <summary>
    /// The program's settings. Loaded on first use from settings.xml in <see cref="DataFolder"/>
    /// (XmlSerializer), written back by <see cref="Save"/>. Every property raises PropertyChanged;
    /// events are posted to the context (UI thread) current when the settings were created, or
    /// raised directly when there was none.
    /// </summary>
    [XmlRoot("Settings")]
    public class ApplicationSettings : INotifyPropertyChanged
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Environment variable that moves the data folder (tests, tries).
        /// </summary>
        public const string DataDirVariable = "TELMELIN_DATA_DIR";

        private const string SETTINGS_FILENAME = "settings.xml";
        private static readonly object instanceLock = new object();
        private static ApplicationSettings instance;

        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly SynchronizationContext context;
        private readonly Thread contextThread = Thread.CurrentThread;
        private readonly Dictionary<string, IIntegrationOption> integrationOptions = new Dictionary<string, IIntegrationOption>();
        private List<IntegrationOptionEntry> pendingIntegrationOptions = new List<IntegrationOptionEntry>();
        private SerializableList<string> favoriteConversionProfiles = new SerializableList<string>();

        /// <summary>
        /// What the close button of the main window does.
        /// </summary>
        public enum CloseActions
        {
            Ask = 0,
            Minimize = 1,
            Exit = 2
        }

        /// <summary>
        /// Defaults; used by XmlSerializer, which then sets the stored values.
        /// </summary>
        public ApplicationSettings()
        {
            context = SynchronizationContext.Current;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised after <see cref="Save"/> wrote the settings.
        /// </summary>
        public event EventHandler Saved;

        /// <summary>
        /// Raised by <see cref="NotifyProxySettingsChanged"/>.
        /// </summary>
        public event EventHandler ProxyCredentialsChanged;

        /// <summary>
        /// The settings of the program, loaded on first use.
        /// </summary>
        public static ApplicationSettings Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = Load();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Folder of every persisted file: %TELMELIN_DATA_DIR% when set, else
        /// %APPDATA%\TelmeLin. Created on demand.
        /// </summary>
        public static string DataFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable(DataDirVariable);
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelmeLin");
                }
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        private static string SettingsFile
        {
            get { return Path.Combine(DataFolder, SETTINGS_FILENAME); }
        }

        #region General

        public bool MonitorClipboard { get => Get(true); set => Set(value); }

        public string DefaultDirectory { get => Get(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "TelmeLin")); set => Set(value); }

        public string AutomaticDirectory { get => Get(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "TelmeLin", "Automatic")); set => Set(value); }

        /// <summary>
        /// Culture name of the user interface, e.g. "en-US".
        /// </summary>
        public string Language { get => Get("en-US"); set => Set(value); }

        /// <summary>
        /// 0 = no limit.
        /// </summary>
        public int MaxConcurentDownloads { get => Get(0); set => Set(value); }

        public int MaxConcurentConversions { get => Get(1); set => Set(value); }

        public long MaxCacheFolderSizeBytes { get => Get(500L * 1024 * 1024); set => Set(value); }

        /// <summary>
        /// 0 = no limit.
        /// </summary>
        public int MaxDownloadSpeedLimit { get => Get(0); set => Set(value); }

        public bool DownloadURLImmediately { get => Get(false); set => Set(value); }

        public bool ShowSaveConfirmation { get => Get(true); set => Set(value); }

        public CloseActions DefaultCloseAction { get => Get(CloseActions.Ask); set => Set(value); }

        public bool ProvideUsageInformation { get => Get(false); set => Set(value); }

        public bool EnableHistoryCatcher { get => Get(false); set => Set(value); }

        public bool RunOnLoad { get => Get(false); set => Set(value); }

        public bool RestoreDefaultPosition { get => Get(false); set => Set(value); }

        public bool ClearFinishedDownloadsOnRestart { get => Get(false); set => Set(value); }

        public bool DeletionConfirmation { get => Get(true); set => Set(value); }

        public bool IntegrateMenuFavoritesOnly { get => Get(false); set => Set(value); }

        /// <summary>
        /// Minutes between feed checks.
        /// </summary>
        public int FeedsUpdateRegularity { get => Get(60); set => Set(value); }

        /// <summary>
        /// Identities of the favourite conversion profiles.
        /// </summary>
        public SerializableList<string> FavoriteConversionProfiles
        {
            get => favoriteConversionProfiles;
            set
            {
                favoriteConversionProfiles = value;
                OnPropertyChanged();
            }
        }

        #endregion General

        #region Runtime state (not persisted)

        /// <summary>
        /// Whether the history catcher's capture started.
        /// </summary>
        [XmlIgnore]
        public bool WinPCapStartSuccess { get => Get(false); set => Set(value); }

        /// <summary>
        /// Number of network devices the history catcher listens on.
        /// </summary>
        [XmlIgnore]
        public int DeviceListened { get => Get(0); set => Set(value); }

        #endregion Runtime state (not persisted)

        #region Notifications

        public bool UsePlaySoundDownloadCompletion { get => Get(false); set => Set(value); }

        /// <summary>
        /// Index into SoundManager.SystemSounds.
        /// </summary>
        public int PlaySoundDownloadCompletion { get => Get(0); set => Set(value); }

        public bool UsePlaySoundError { get => Get(false); set => Set(value); }

        /// <summary>
        /// Index into SoundManager.SystemSounds.
        /// </summary>
        public int PlaySoundError { get => Get(3); set => Set(value); }

        public bool ShowNotificationDownloadCompletion { get => Get(true); set => Set(value); }

        public bool ShowNotificationError { get => Get(true); set => Set(value); }

        public bool ShowNotificationNewRSSDownloads { get => Get(true); set => Set(value); }

        #endregion Notifications

        #region Proxy

        public bool HttpProxyUse { get => Get(false); set => Set(value); }

        public string HttpProxy { get => Get<string>(null); set => Set(value); }

        /// <summary>
        /// Port as typed; null when it was not a number.
        /// </summary>
        public string HttpPort { get => Get<string>(null); set => Set(value); }

        public string ProxyUser { get => Get<string>(null); set => Set(value); }

        public string ProxyPassword { get => Get<string>(null); set => Set(value); }

        #endregion Proxy

        #region Scheduler

        public bool EnableDownloadScheduler { get => Get(false); set => Set(value); }

        public SchedulerTypes SchedulerType { get => Get(SchedulerTypes.Start); set => Set(value); }

        public bool DownloadOnWeekdays { get => Get(false); set => Set(value); }

        [XmlIgnore]
        public TimeSpan? ScheduledWeekdaysDownloadsFrom { get => Get<TimeSpan?>(null); set => Set(value); }

        [XmlIgnore]
        public TimeSpan? ScheduledWeekdaysDownloadsTo { get => Get<TimeSpan?>(null); set => Set(value); }

        public bool DownloadOnWeekends { get => Get(false); set => Set(value); }

        [XmlIgnore]
        public TimeSpan? ScheduledWeekendsDownloadsFrom { get => Get<TimeSpan?>(null); set => Set(value); }

        [XmlIgnore]
        public TimeSpan? ScheduledWeekendsDownloadsTo { get => Get<TimeSpan?>(null); set => Set(value); }

        public bool DownloadWhenPCIdle { get => Get(false); set => Set(value); }

        /// <summary>
        /// Minutes of idle time.
        /// </summary>
        public int? DownloadWhenPCIdleDelay { get => Get<int?>(null); set => Set(value); }

        public bool DownloadWhenACPluggedIn { get => Get(false); set => Set(value); }

        public bool EnableConversionScheduler { get => Get(false); set => Set(value); }

        public bool ConversionOnWeekdays { get => Get(false); set => Set(value); }

        [XmlIgnore]
        public TimeSpan? ScheduledWeekdaysConversionFrom { get => Get<TimeSpan?>(null); set => Set(value); }

        [XmlIgnore]
        public TimeSpan? ScheduledWeekdaysConversionTo { get => Get<TimeSpan?>(null); set => Set(value); }

        public bool ConversionOnWeekends { get => Get(false); set => Set(value); }

        [XmlIgnore]
        public TimeSpan? ScheduledWeekendsConversionFrom { get => Get<TimeSpan?>(null); set => Set(value); }

        [XmlIgnore]
        public TimeSpan? ScheduledWeekendsConversionTo { get => Get<TimeSpan?>(null); set => Set(value); }

        public bool ConversionWhenPCIdle { get => Get(false); set => Set(value); }

        /// <summary>
        /// Minutes of idle time.
        /// </summary>
        public int? ConversionWhenPCIdleDelay { get => Get<int?>(null); set => Set(value); }

        public bool ConversionWhenACPluggedIn { get => Get(false); set => Set(value); }

        public bool ShutdownWhenSchedulerFinished { get => Get(false); set => Set(value); }

        [XmlIgnore]
        public TimeSpan? ShutdownWhenSchedulerFinishedFrom { get => Get<TimeSpan?>(null); set => Set(value); }

        [XmlIgnore]
        public TimeSpan? ShutdownWhenSchedulerFinishedTo { get => Get<TimeSpan?>(null); set => Set(value); }

        public bool RunProgramWhenSchedulerFinished { get => Get(false); set => Set(value); }

        /// <summary>
        /// Path of the program run when the scheduler is done.
        /// </summary>
        public string ProgramWhenSchedulerFinished { get => Get<string>(null); set => Set(value); }

        #endregion Scheduler

        #region Download list columns

        public bool PriorityIndexColumnVisible { get => Get(true); set => Set(value); }

        public bool IconColumnVisible { get => Get(true); set => Set(value); }

        public bool VideoColumnVisible { get => Get(true); set => Set(value); }

        public bool ProgressColumnVisible { get => Get(true); set => Set(value); }

        public bool StatusInfoColumnVisible { get => Get(true); set => Set(value); }

        public bool SizeColumnVisible { get => Get(true); set => Set(value); }

        public bool OutputFormatColumnVisible { get => Get(true); set => Set(value); }

        public bool FileNameColumnVisible { get => Get(true); set => Set(value); }

        public bool FolderPathColumnVisible { get => Get(false); set => Set(value); }

        public bool FilePathColumnVisible { get => Get(false); set => Set(value); }

        public bool CreatedColumnVisible { get => Get(true); set => Set(value); }

        public bool VideoBitrateColumnVisible { get => Get(false); set => Set(value); }

        public bool AudioCodecColumnVisible { get => Get(false); set => Set(value); }

        public bool AudioBitrateColumnVisible { get => Get(false); set => Set(value); }

        public bool WidthColumnVisible { get => Get(false); set => Set(value); }

        public bool HeightColumnVisible { get => Get(false); set => Set(value); }

        public bool EtaColumnVisible { get => Get(true); set => Set(value); }

        public bool SampleRateColumnVisible { get => Get(false); set => Set(value); }

        #endregion Download list columns

        #region Integration

        /// <summary>
        /// Publishing-service options keyed by the option type's name. Saved options whose type
        /// is loaded are created again (constructor taking IntegrationSettings) on first access.
        /// </summary>
        [XmlIgnore]
        public IDictionary<string, IIntegrationOption> IntegrationOptions
        {
            get
            {
                lock (integrationOptions)
                {
                    foreach (IntegrationOptionEntry entry in pendingIntegrationOptions.ToList())
                    {
                        try
                        {
                            Type type = Type.GetType(entry.TypeName, true);
                            integrationOptions[entry.Key] = (IIntegrationOption)Activator.CreateInstance(type, entry.Settings);
                            pendingIntegrationOptions.Remove(entry);
                        }
                        catch (Exception e)
                        {
                            // Kept as it is, so that a later Save writes it back unchanged.
                            logger.DebugException("Cannot restore integration option " + entry.Key, e);
                        }
                    }
                    return integrationOptions;
                }
            }
        }

        /// <summary>
        /// The persisted form of <see cref="IntegrationOptions"/> (for XmlSerializer).
        /// </summary>
        [XmlArray("IntegrationOptions"), XmlArrayItem("Option"), EditorBrowsable(EditorBrowsableState.Never)]
        public IntegrationOptionEntry[] IntegrationOptionEntries
        {
            get
            {
                lock (integrationOptions)
                {
                    return integrationOptions.Where(pair => pair.Value != null)
                        .Select(pair => new IntegrationOptionEntry { Key = pair.Key, TypeName = pair.Value.GetType().AssemblyQualifiedName, Settings = pair.Value.ItegrationSettings })
                        .Concat(pendingIntegrationOptions.Where(entry => !integrationOptions.ContainsKey(entry.Key)))
                        .ToArray();
                }
            }
            set
            {
                lock (integrationOptions)
                {
                    pendingIntegrationOptions = value == null ? new List<IntegrationOptionEntry>() : value.Where(entry => entry != null && entry.Key != null && entry.TypeName != null).ToList();
                }
            }
        }

        #endregion Integration

        #region Persisted forms of the times (XmlSerializer cannot write TimeSpan)

        [XmlElement("ScheduledWeekdaysDownloadsFrom"), EditorBrowsable(EditorBrowsableState.Never)]
        public string ScheduledWeekdaysDownloadsFromXml { get => ToXml(ScheduledWeekdaysDownloadsFrom); set => ScheduledWeekdaysDownloadsFrom = FromXml(value); }

        [XmlElement("ScheduledWeekdaysDownloadsTo"), EditorBrowsable(EditorBrowsableState.Never)]
        public string ScheduledWeekdaysDownloadsToXml { get => ToXml(ScheduledWeekdaysDownloadsTo); set => ScheduledWeekdaysDownloadsTo = FromXml(value); }

        [XmlElement("ScheduledWeekendsDownloadsFrom"), EditorBrowsable(EditorBrowsableState.Never)]
        public string ScheduledWeekendsDownloadsFromXml { get => ToXml(ScheduledWeekendsDownloadsFrom); set => ScheduledWeekendsDownloadsFrom = FromXml(value); }

        [XmlElement("ScheduledWeekendsDownloadsTo"), EditorBrowsable(EditorBrowsableState.Never)]
        public string ScheduledWeekendsDownloadsToXml { get => ToXml(ScheduledWeekendsDownloadsTo); set => ScheduledWeekendsDownloadsTo = FromXml(value); }

        [XmlElement("ScheduledWeekdaysConversionFrom"), EditorBrowsable(EditorBrowsableState.Never)]
        public string ScheduledWeekdaysConversionFromXml { get => ToXml(ScheduledWeekdaysConversionFrom); set => ScheduledWeekdaysConversionFrom = FromXml(value); }

        [XmlElement("ScheduledWeekdaysConversionTo"), EditorBrowsable(EditorBrowsableState.Never)]
        public string ScheduledWeekdaysConversionToXml { get => ToXml(ScheduledWeekdaysConversionTo); set => ScheduledWeekdaysConversionTo = FromXml(value); }

        [XmlElement("ScheduledWeekendsConversionFrom"), EditorBrowsable(EditorBrowsableState.Never)]
        public string ScheduledWeekendsConversionFromXml { get => ToXml(ScheduledWeekendsConversionFrom); set => ScheduledWeekendsConversionFrom = FromXml(value); }

        [XmlElement("ScheduledWeekendsConversionTo"), EditorBrowsable(EditorBrowsableState.Never)]
        public string ScheduledWeekendsConversionToXml { get => ToXml(ScheduledWeekendsConversionTo); set => ScheduledWeekendsConversionTo = FromXml(value); }

        [XmlElement("ShutdownWhenSchedulerFinishedFrom"), EditorBrowsable(EditorBrowsableState.Never)]
        public string ShutdownWhenSchedulerFinishedFromXml { get => ToXml(ShutdownWhenSchedulerFinishedFrom); set => ShutdownWhenSchedulerFinishedFrom = FromXml(value); }

        [XmlElement("ShutdownWhenSchedulerFinishedTo"), EditorBrowsable(EditorBrowsableState.Never)]
        public string ShutdownWhenSchedulerFinishedToXml { get => ToXml(ShutdownWhenSchedulerFinishedTo); set => ShutdownWhenSchedulerFinishedTo = FromXml(value); }

        #endregion Persisted forms of the times (XmlSerializer cannot write TimeSpan)

        #region Operations

        /// <summary>
        /// Writes the settings to settings.xml in the data folder and raises Saved.
        /// </summary>
        public void Save()
        {
            string file = SettingsFile;
            logger.Trace("Save " + file);
            string temporary = file + ".tmp";
            using (FileStream stream = new FileStream(temporary, FileMode.Create, FileAccess.Write))
            {
                new XmlSerializer(typeof(ApplicationSettings)).Serialize(stream, this);
            }
            if (File.Exists(file))
            {
                File.Delete(file);
            }
            File.Move(temporary, file);
            Raise(() => Saved?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>
        /// Tells listeners (browsers, downloads) that the proxy settings changed.
        /// </summary>
        public void NotifyProxySettingsChanged()
        {
            Raise(() => ProxyCredentialsChanged?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>
        /// Reads settings.xml; defaults when it is missing or unreadable.
        /// </summary>
        private static ApplicationSettings Load()
        {
            string file = SettingsFile;
            if (File.Exists(file))
            {
                try
                {
                    using (FileStream stream = File.OpenRead(file))
                    {
                        return (ApplicationSettings)new XmlSerializer(typeof(ApplicationSettings)).Deserialize(stream);
                    }
                }
                catch (Exception e)
                {
                    logger.ErrorException("Settings file is unreadable, defaults are used: " + file, e);
                }
            }
            return new ApplicationSettings();
        }

        private T Get<T>(T defaultValue, [CallerMemberName] string name = null)
        {
            lock (values)
            {
                object value;
                return values.TryGetValue(name, out value) ? (T)value : defaultValue;
            }
        }

        private void Set<T>(T value, [CallerMemberName] string name = null)
        {
            lock (values)
            {
                object old;
                if (values.TryGetValue(name, out old) && Equals(old, value))
                {
                    return;
                }
                values[name] = value;
            }
            OnPropertyChanged(name);
        }

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            Raise(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)));
        }

        /// <summary>
        /// Runs the event on the creating context (posted from other threads).
        /// </summary>
        private void Raise(Action raise)
        {
            if (context != null && Thread.CurrentThread != contextThread)
            {
                context.Post(state => raise(), null);
            }
            else
            {
                raise();
            }
        }

        private static string ToXml(TimeSpan? time)
        {
            return time.HasValue ? XmlConvert.ToString(time.Value) : null;
        }

        private static TimeSpan? FromXml(string text)
        {
            return string.IsNullOrEmpty(text) ? (TimeSpan?)null : XmlConvert.ToTimeSpan(text);
        }

        #endregion Operations
    }
}
