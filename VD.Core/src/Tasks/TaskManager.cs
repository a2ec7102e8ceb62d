using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using NLog;
using VD.Core.Common;
using VD.Core.ErrorManagement;
using VD.Core.Settings;
using VD.Core.Video;

namespace VD.Core.Tasks
{
    /// <summary>
    /// The task list and its scheduler: it queues downloads, conversions, merges and burnings,
    /// runs them in priority order within the limits and windows of the settings, and keeps
    /// the list in tasks.xml in the data folder. Its events are raised on the context that
    /// created it (the UI thread).
    /// </summary>
    public partial class TaskManager
    {
        /// <summary>How a task moves in the queue.</summary>
        public enum TaskPriorityChange
        {
            /// <summary>To the front.</summary>
            Top,
            /// <summary>One place forward.</summary>
            Up,
            /// <summary>One place back.</summary>
            Down,
            /// <summary>To the end.</summary>
            Bottom
        }

        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private static readonly object instanceLock = new object();
        private static TaskManager instance;

        private readonly object sync = new object();
        private readonly object saveLock = new object();
        private readonly SynchronizationContext context;
        private readonly Thread contextThread = Thread.CurrentThread;
        private readonly string tasksFile;
        private bool isActive;
        private bool persisCompletedTasks;
        private int suspendCount;

        /// <summary>The one task manager, with the persisted tasks loaded.</summary>
        public static TaskManager Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                        instance = new TaskManager();
                    return instance;
                }
            }
        }

        /// <summary>Loads the persisted tasks and starts the scheduler.</summary>
        internal TaskManager()
        {
            context = SynchronizationContext.Current;
            tasksFile = Path.Combine(ApplicationSettings.DataFolder, "tasks.xml");
            persisCompletedTasks = !ApplicationSettings.Instance.ClearFinishedDownloadsOnRestart;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                MachineState = new WindowsMachineState();
            Tasks = new ObservableCollection<Task>();
            Load();
            Tasks.CollectionChanged += Tasks_CollectionChanged;
            StartScheduler();
        }

        /// <summary>Raised when IsActive changes.</summary>
        public event EventHandler ActiveStateChanged;

        /// <summary>Raised when tasks are added to or removed from the list.</summary>
        public event NotifyCollectionChangedEventHandler TaskListChanged;

        /// <summary>The tasks. Add and remove through the manager's methods only.</summary>
        public ObservableCollection<Task> Tasks { get; private set; }

        /// <summary>True while some task is working.</summary>
        public bool IsActive
        {
            get { return isActive; }
        }

        /// <summary>True when finished tasks are kept in the list across restarts.</summary>
        public bool PersisCompletedTasks
        {
            get { return persisCompletedTasks; }
            set
            {
                persisCompletedTasks = value;
                Save();
            }
        }

        /// <summary>
        /// Idle time, AC power and shutdown of this PC (Windows: the Windows API; elsewhere none,
        /// unless a caller such as a test sets one). Null: the idle and AC conditions of the
        /// schedulers are unmet.
        /// </summary>
        public IMachineState MachineState { get; set; }

        /// <summary>Holds back the start of tasks until the matching Resume (calls nest).</summary>
        public void Suspend()
        {
            Interlocked.Increment(ref suspendCount);
        }

        /// <summary>Ends a Suspend.</summary>
        public void Resume()
        {
            if (Interlocked.Decrement(ref suspendCount) < 0)
                Interlocked.Exchange(ref suspendCount, 0);
            Wake();
        }

        /// <summary>
        /// Queues the download of the video of page url into targetFile, fetched over segments
        /// connections; a name that a queued task or a .part file has gets the next free one.
        /// </summary>
        public DownloadTask AddDownloadTask(string url, string targetFile, int segments, VideoConversionProfile conversionProfile, bool isAutomaticTask)
        {
            url = NormalizeUrl(url);
            if (url.GetHandlerByURL() == null)
                throw new VideoServerException("No video site handles " + url);
            if (string.IsNullOrEmpty(targetFile))
                throw new ArgumentException("No target file given.", "targetFile");
            if (IsTakenByTask(targetFile))
                targetFile = GetUniqueFileName(targetFile, IsTakenByTask);
            DownloadTask task = new DownloadTask(url, targetFile, segments, conversionProfile, isAutomaticTask);
            Add(task);
            return task;
        }

        /// <summary>
        /// Queues the download of the video of page url into targetDir (else the profile's
        /// folder, else the default directory), named after the video's title, under a name
        /// that clashes with no file and no queued task.
        /// </summary>
        public DownloadTask AddDownloadTask(string url, string targetDir, VideoConversionProfile conversionProfile, bool isAutomaticTask)
        {
            url = NormalizeUrl(url);
            VideoDownloadHandler handler = url.GetHandlerByURL();
            if (handler == null)
                throw new VideoServerException("No video site handles " + url);
            BaseVideoDownloader downloader = (BaseVideoDownloader)Activator.CreateInstance(handler.Type);
            string title = downloader.GetVideoTitle(url);
            string extension = conversionProfile != null && !string.IsNullOrEmpty(conversionProfile.FileFormat)
                ? "." + conversionProfile.FileFormat : downloader.DefaultVideoExtension;
            string folder = targetDir;
            if (string.IsNullOrEmpty(folder))
                folder = conversionProfile != null && !string.IsNullOrEmpty(conversionProfile.FileLocation) && Directory.Exists(conversionProfile.FileLocation)
                    ? conversionProfile.FileLocation : ApplicationSettings.Instance.DefaultDirectory;
            string file = GetUniqueFileName(Path.Combine(folder, title.FormatFileName() + extension), IsTakenByTask);
            return AddDownloadTask(url, file, 2, conversionProfile, isAutomaticTask);
        }

        /// <summary>Queues the conversion of sourceFile into outputFile (null: the conversion names it) with profile.</summary>
        public ConversionTask AddConversionTask(string sourceFile, string outputFile, VideoConversionProfile profile)
        {
            ConversionTask task = new ConversionTask(sourceFile, outputFile, profile);
            Add(task);
            return task;
        }

        /// <summary>
        /// Queues the merge of the videos of urls into mergeFile; the parts download into
        /// targetDir. callback is called per part with (success, error); true from it cancels.
        /// </summary>
        public MergeTask AddMergeTask(IList<string> urls, string mergeFile, string targetDir, VideoConversionProfile profile,
            Func<bool, Exception, bool> callback)
        {
            MergeTask task = new MergeTask(urls, mergeFile, targetDir, profile, callback);
            Add(task);
            return task;
        }

        /// <summary>Removes a task; a running one is stopped first and its partial output removed.</summary>
        public void DeleteTask(Task task)
        {
            if (task == null) return;
            if (!task.Stop(TaskStatus.Canceled) && task.Status != TaskStatus.Done)
                task.Cancel();
            OnContext(() =>
            {
                lock (sync)
                {
                    task.StatusChanged -= Task_StatusChanged;
                    Tasks.Remove(task);
                    Renumber();
                }
            });
            Wake();
        }

        /// <summary>Pauses a task that can be paused; a running one stops and keeps what it has.</summary>
        public void PauseTask(Task task)
        {
            if (task == null || !task.CanBePaused) return;
            if (!task.Stop(TaskStatus.Paused))
                task.Status = TaskStatus.Paused;
        }

        /// <summary>Queues a paused task again.</summary>
        public void ResumeTask(Task task)
        {
            if (task == null || !task.CanBeResumed) return;
            task.Status = TaskStatus.Waiting;
            Wake();
        }

        /// <summary>Stops every running task; they wait in the queue again.</summary>
        public void StopAllActiveTasks()
        {
            foreach (Task task in Snapshot())
                task.Stop(TaskStatus.Waiting);
        }

        /// <summary>Moves a task in the queue; PriorityIndex is renumbered 1..n.</summary>
        public void ChangeTaskPriority(Task task, TaskPriorityChange change)
        {
            lock (sync)
            {
                List<Task> order = Tasks.OrderBy(t => t.PriorityIndex).ToList();
                int index = order.IndexOf(task);
                if (index < 0) return;
                order.RemoveAt(index);
                switch (change)
                {
                    case TaskPriorityChange.Top: index = 0; break;
                    case TaskPriorityChange.Up: index = Math.Max(0, index - 1); break;
                    case TaskPriorityChange.Down: index = Math.Min(order.Count, index + 1); break;
                    case TaskPriorityChange.Bottom: index = order.Count; break;
                }
                order.Insert(index, task);
                for (int i = 0; i < order.Count; i++)
                    order[i].PriorityIndex = i + 1;
            }
            Save();
            Wake();
        }

        /// <summary>
        /// path itself, or, when a file (or what taken says) has that name, "name(0).ext",
        /// "name(1).ext"... — the first free one.
        /// </summary>
        internal static string GetUniqueFileName(string path, Func<string, bool> taken = null)
        {
            string folder = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            string candidate = path;
            for (int i = 0; File.Exists(candidate) || (taken != null && taken(candidate)); i++)
                candidate = Path.Combine(folder, string.Format("{0}({1}){2}", name, i, extension));
            return candidate;
        }

        /// <summary>Stops the scheduler and the running tasks and saves the list (a program exit).</summary>
        internal void Close()
        {
            StopScheduler();
            StopAllActiveTasks();
            Save();
        }

        /// <summary>Adds a task at the end of the queue.</summary>
        protected void Add(Task task)
        {
            OnContext(() =>
            {
                lock (sync)
                {
                    task.PriorityIndex = Tasks.Count + 1;
                    task.Status = TaskStatus.Waiting;
                    task.StatusChanged += Task_StatusChanged;
                    Tasks.Add(task);
                }
            });
            Wake();
        }

        /// <summary>Whether a queued task or a .part file has the name.</summary>
        private bool IsTakenByTask(string name)
        {
            return File.Exists(name + ".part") || Snapshot().Any(t => string.Equals(t.SpecifiedTargetFile, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The tasks in priority order.</summary>
        private Task[] Snapshot()
        {
            lock (sync)
                return Tasks.OrderBy(t => t.PriorityIndex).ToArray();
        }

        private static string NormalizeUrl(string url)
        {
            url = (url ?? string.Empty).Trim();
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                url = "http://" + url;
            return url;
        }

        private void Renumber()
        {
            int i = 1;
            foreach (Task t in Tasks.OrderBy(t => t.PriorityIndex).ToList())
                t.PriorityIndex = i++;
        }

        private void Tasks_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Save();
            UpdateActiveState();
            Post(() =>
            {
                NotifyCollectionChangedEventHandler handler = TaskListChanged;
                if (handler != null) handler(this, e);
            });
        }

        private void Task_StatusChanged(object sender, EventArgs e)
        {
            UpdateActiveState();
            Task task = (Task)sender;
            if (!task.IsWorking)
                Save();
            Wake();
        }

        private void UpdateActiveState()
        {
            bool active = Snapshot().Any(t => t.IsWorking);
            if (active == isActive) return;
            isActive = active;
            Post(() =>
            {
                EventHandler handler = ActiveStateChanged;
                if (handler != null) handler(this, EventArgs.Empty);
            });
        }

        /// <summary>Raises an event: posted to the creating context from other threads, else at once.</summary>
        private void Post(Action action)
        {
            if (context != null && Thread.CurrentThread != contextThread)
                context.Post(state => action(), null);
            else
                action();
        }

        /// <summary>
        /// Changes the list on the creating context (a bound view accepts changes from its own
        /// thread only), waiting for it; at once on that thread or when there is none.
        /// </summary>
        private void OnContext(Action action)
        {
            if (context != null && Thread.CurrentThread != contextThread)
                context.Send(state => action(), null);
            else
                action();
        }

        /// <summary>Reads tasks.xml; tasks that were working wait again.</summary>
        private void Load()
        {
            if (!File.Exists(tasksFile)) return;
            try
            {
                List<Task> loaded;
                using (FileStream stream = File.OpenRead(tasksFile))
                    loaded = (List<Task>)new XmlSerializer(typeof(List<Task>)).Deserialize(stream);
                foreach (Task task in loaded.OrderBy(t => t.PriorityIndex))
                {
                    if (task.IsWorking || task.Status == TaskStatus.New || task.Status == TaskStatus.WaitingInSchedule)
                        task.Status = TaskStatus.Waiting;
                    task.StatusChanged += Task_StatusChanged;
                    Tasks.Add(task);
                }
                Renumber();
            }
            catch (Exception ex)
            {
                logger.DebugException("Unable to load " + tasksFile, ex);
            }
        }

        /// <summary>Writes tasks.xml; finished tasks only when PersisCompletedTasks.</summary>
        private void Save()
        {
            // The snapshot is taken before saveLock, so that a thread holding sync never waits
            // for a thread that holds saveLock and waits for sync.
            List<Task> kept = Snapshot().Where(t => persisCompletedTasks || t.Status != TaskStatus.Done).ToList();
            lock (saveLock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(tasksFile));
                    string temp = tasksFile + ".tmp";
                    using (FileStream stream = File.Create(temp))
                        new XmlSerializer(typeof(List<Task>)).Serialize(stream, kept);
                    if (File.Exists(tasksFile))
                        File.Delete(tasksFile);
                    File.Move(temp, tasksFile);
                }
                catch (Exception ex)
                {
                    logger.DebugException("Unable to save " + tasksFile, ex);
                }
            }
        }
    }
}
