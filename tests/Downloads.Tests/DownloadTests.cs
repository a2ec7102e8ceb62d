/*
 * Runs the download jobs through TaskManager against StandInServer, which is reached through the
 * program's proxy setting. The static constructor runs once: it points the data folder at a
 * temporary root, starts the server and sets the proxy to its port. Each test gets a new videos
 * folder, resets the download limits and scheduler settings that other tests change, deletes the
 * saved task list and creates a new TaskManager; Dispose closes it. Results are compared byte for
 * byte with the server's catalog files. Tests run one at a time because
 * ApplicationSettings.Instance is shared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MachineState;
using VD.Core.Common;
using VD.Core.ErrorManagement;
using VD.Core.Settings;
using VD.Core.Tasks;
using VD.Core.Video;
using WebServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Downloads.Tests
{
    /// <summary>
    /// The download jobs through TaskManager, against the stand-in web server on loopback,
    /// reached through the program's proxy setting.
    /// </summary>
    public class DownloadTests : IDisposable
    {
        private static readonly string root = Path.Combine(Path.GetTempPath(), "telmelin-downloads-" + Guid.NewGuid().ToString("N"));
        private static readonly StandInServer server;

        private const string YouTube1 = "http://www.youtube.com/watch?v=Tst0001";
        private const string YouTube2 = "http://www.youtube.com/watch?v=Tst0002";
        private const string YouTube3 = "http://www.youtube.com/watch?v=Tst0003";
        private const string Google = "http://video.google.com/videoplay?docid=4711";
        private const string Yahoo = "http://video.yahoo.com/watch/1200345";
        private const string DailyMotion = "http://www.dailymotion.com/video/x7tst01_moving-pattern";

        private readonly string videos;
        /// <summary>
        /// Not read-only, because the restart test replaces the manager with a new one.
        /// </summary>
        private TaskManager manager;

        static DownloadTests()
        {
            Environment.SetEnvironmentVariable("TELMELIN_DATA_DIR", Path.Combine(root, "data"));
            server = new StandInServer(0, null);
            server.Start();
            ApplicationSettings s = ApplicationSettings.Instance;
            s.HttpProxyUse = true;
            s.HttpProxy = "127.0.0.1";
            s.HttpPort = server.Port.ToString();
        }

        public DownloadTests()
        {
            videos = Path.Combine(root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(videos);
            // These settings live on a shared instance and several tests change them, so each test
            // starts from no concurrency cap, no speed limit and no scheduler.
            ApplicationSettings s = ApplicationSettings.Instance;
            s.MaxConcurentDownloads = 0;
            s.MaxDownloadSpeedLimit = 0;
            s.EnableDownloadScheduler = false;
            s.ShutdownWhenSchedulerFinished = false;
            // Without the saved list, the new manager starts with no tasks.
            File.Delete(Path.Combine(ApplicationSettings.DataFolder, "tasks.xml"));
            manager = new TaskManager();
        }

        public void Dispose()
        {
            manager.Close();
        }

        private static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }

        private static byte[] CatalogFile(string host, string file)
        {
            // The server's copy of a video, which a finished download must match byte for byte.
            return File.ReadAllBytes(Path.Combine(server.CatalogFolder, host, "videos", file));
        }

        [Fact]
        public void EachSiteDownloadsUnderAFreeName()
        {
            var sites = new[]
            {
                new { Url = YouTube1, Host = "www.youtube.com", File = "yt1.flv" },
                new { Url = Google, Host = "video.google.com", File = "gv1.flv" },
                new { Url = Yahoo, Host = "video.yahoo.com", File = "yh1.mp4" },
                new { Url = DailyMotion, Host = "www.dailymotion.com", File = "dm1.flv" }
            };
            var tasks = new List<DownloadTask>();
            foreach (var site in sites)
            {
                // As DownloadPanel.DownloadURL: handler, title, file name, then the task.
                VideoDownloadHandler handler = site.Url.GetHandlerByURL();
                BaseVideoDownloader downloader = (BaseVideoDownloader)Activator.CreateInstance(handler.Type);
                // Builds the target from the video title, passed through FormatFileName, plus the
                // downloader's default extension.
                string target = Path.Combine(videos, downloader.GetVideoTitle(site.Url).FormatFileName() + downloader.DefaultVideoExtension);
                // Creating the target first forces the download to choose a free name and to leave
                // this file untouched.
                File.WriteAllText(target, "older file");
                tasks.Add(manager.AddDownloadTask(site.Url, target, 2, null, false));
            }
            WaitFor(() => tasks.All(t => t.Status == TaskStatus.Done));
            for (int i = 0; i < sites.Length; i++)
            {
                // The free name adds "(0)" to the taken base name. The extension follows the
                // served file, so yh1.mp4 gives ".mp4".
                string expected = Path.Combine(videos, Path.GetFileNameWithoutExtension(tasks[i].SpecifiedTargetFile) + "(0)" + Path.GetExtension(sites[i].File));
                Assert.Equal(expected, tasks[i].ResultFile);
                Assert.Equal(CatalogFile(sites[i].Host, sites[i].File), File.ReadAllBytes(tasks[i].ResultFile));
                Assert.Equal("older file", File.ReadAllText(tasks[i].SpecifiedTargetFile));
            }
            // Caption keeps the raw title with its colon; only the file name is changed.
            Assert.Equal("Test card: colour bars & tone", tasks[0].Caption);
        }

        [Fact]
        public void UnknownUrlFindsNoHandler()
        {
            Assert.Null("http://www.example.org/watch?v=Tst0001".GetHandlerByURL());
            // A search page on a known site gets no handler; only watch pages do.
            Assert.Null("http://www.youtube.com/results?q=bars".GetHandlerByURL());
            Assert.Null(string.Empty.GetHandlerByURL());
            // An address with no handler throws VideoServerException, and no task is added.
            Assert.Throws<VideoServerException>(() => manager.AddDownloadTask("www.example.org/video/1", videos, null, false));
            Assert.Empty(manager.Tasks);
        }

        [Fact]
        public void PauseResumeCancelDeleteAndPriority()
        {
            // One download at a time at a low speed limit keeps the first download running long
            // enough to be paused part way.
            ApplicationSettings.Instance.MaxConcurentDownloads = 1;
            ApplicationSettings.Instance.MaxDownloadSpeedLimit = 3;
            // While suspended nothing starts, so the priority changes act on three waiting tasks.
            manager.Suspend();
            DownloadTask a = manager.AddDownloadTask(YouTube1, Path.Combine(videos, "a.flv"), 2, null, false);
            DownloadTask b = manager.AddDownloadTask(YouTube2, Path.Combine(videos, "b.flv"), 2, null, false);
            DownloadTask c = manager.AddDownloadTask(Google, Path.Combine(videos, "c.flv"), 2, null, false);
            Func<string> order = () => string.Concat(manager.Tasks.OrderBy(t => t.PriorityIndex).Select(t => t.Caption));
            // Starting from a, b, c: Top moves c first (c, a, b); Up swaps b with a (c, b, a);
            // Bottom sends c last (b, a, c); Down moves b below a (a, b, c).
            manager.ChangeTaskPriority(c, TaskManager.TaskPriorityChange.Top);
            Assert.Equal("cab", order());
            manager.ChangeTaskPriority(b, TaskManager.TaskPriorityChange.Up);
            Assert.Equal("cba", order());
            manager.ChangeTaskPriority(c, TaskManager.TaskPriorityChange.Bottom);
            manager.ChangeTaskPriority(b, TaskManager.TaskPriorityChange.Down);
            Assert.Equal("abc", order());
            manager.Resume();

            WaitFor(() => a.Status == TaskStatus.Downloading && a.Progress > 0);
            manager.PauseTask(a);
            Assert.Equal(TaskStatus.Paused, a.Status);
            // A paused task keeps its part file, so it can resume from there.
            Assert.True(a.CanBeResumed && File.Exists(a.PartFile));
            // With one slot, b starts only after a is paused.
            WaitFor(() => b.Status == TaskStatus.Downloading);
            b.Cancel();
            Assert.Equal(TaskStatus.Canceled, b.Status);
            // Canceling deletes the part file, unlike pausing.
            Assert.False(File.Exists(b.PartFile));
            manager.DeleteTask(c);
            // After c is deleted, the remaining priorities are renumbered to 1 and 2 with no gap.
            Assert.Equal(new[] { 1, 2 }, manager.Tasks.Select(t => t.PriorityIndex).OrderBy(i => i));
            ApplicationSettings.Instance.MaxDownloadSpeedLimit = 0;
            manager.ResumeTask(a);
            WaitFor(() => a.Status == TaskStatus.Done);
            // The resumed file is identical to the catalog copy, so the resume went on from the
            // right place.
            Assert.Equal(CatalogFile("www.youtube.com", "yt1.flv"), File.ReadAllBytes(a.ResultFile));
            Assert.False(File.Exists(Path.Combine(videos, "c.flv")) || File.Exists(c.PartFile));
        }

        [Fact]
        public void OneDownloadAtATimeRunsThemInTurn()
        {
            ApplicationSettings.Instance.MaxConcurentDownloads = 1;
            ApplicationSettings.Instance.MaxDownloadSpeedLimit = 8;
            int mostWorking = 0;
            manager.Suspend();
            var tasks = new[] { YouTube1, DailyMotion }.Select((url, i) => manager.AddDownloadTask(url, Path.Combine(videos, i + ".flv"), 2, null, false)).ToList();
            foreach (DownloadTask task in tasks)
                task.PropertyChanged += (sender, e) => mostWorking = Math.Max(mostWorking, tasks.Count(t => t.IsWorking));
            manager.Resume();
            WaitFor(() => tasks[0].IsWorking);
            // The second task is still waiting while the first works.
            Assert.Equal(TaskStatus.Waiting, tasks[1].Status);
            WaitFor(() => tasks.All(t => t.Status == TaskStatus.Done));
            Assert.Equal(1, mostWorking);
        }

        [Fact]
        public void ScheduledDownloadWaitsForItsWindow()
        {
            ApplicationSettings s = ApplicationSettings.Instance;
            s.EnableDownloadScheduler = true;
            s.SchedulerType = SchedulerTypes.Start;
            s.DownloadOnWeekdays = true;
            s.ScheduledWeekdaysDownloadsFrom = new TimeSpan(10, 0, 0);
            s.ScheduledWeekdaysDownloadsTo = new TimeSpan(11, 0, 0);
            s.DownloadOnWeekends = false;
            s.DownloadWhenPCIdle = false;
            s.DownloadWhenACPluggedIn = true;
            s.ShutdownWhenSchedulerFinished = true;
            StandInMachineState machine = new StandInMachineState();
            // The machine state and the clock are both injected, so the test controls the time,
            // the power source and shutdown.
            manager.MachineState = machine;
            DateTime now = new DateTime(2026, 12, 14, 9, 0, 0); // a Monday
            manager.Clock = () => now;

            DownloadTask task = manager.AddDownloadTask(Google, Path.Combine(videos, "night.flv"), 2, null, false);
            // At 9:00, before the 10:00 to 11:00 weekday window, the task waits in the schedule.
            WaitFor(() => task.Status == TaskStatus.WaitingInSchedule);
            now = new DateTime(2026, 12, 14, 10, 30, 0);
            machine.IsOnACPower = false;
            // At 10:30 the time is inside the window, but on battery the task still waits, because
            // AC power is required.
            Thread.Sleep(1500);
            Assert.Equal(TaskStatus.WaitingInSchedule, task.Status);
            machine.IsOnACPower = true;
            WaitFor(() => task.Status == TaskStatus.Done);
            // With ShutdownWhenSchedulerFinished set, the scheduled run ends with one shutdown
            // request to the machine state.
            WaitFor(() => machine.ShutdownRequests == 1);
        }

        [Fact]
        public void BatchOfUrlsIsQueued()
        {
            // As BatchAddProcess.DownloadBatchList: suspended, one URL at a time, failures logged.
            string batch = YouTube1 + "\r\n" + "www.dailymotion.com/video/x7tst01_moving-pattern\r\n" + Yahoo + "\r\nhttp://unknown.example/v/1\r\n" + YouTube1;
            int failed = 0;
            manager.Suspend();
            foreach (string url in batch.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    // Passing a folder as the target makes the name come from the page title.
                    manager.AddDownloadTask(url, videos, null, false);
                }
                catch (VideoServerException)
                {
                    failed++;
                }
            }
            manager.Resume();
            Assert.Equal(1, failed);
            Assert.Equal(4, manager.Tasks.Count);
            WaitFor(() => manager.Tasks.All(t => t.Status == TaskStatus.Done));
            string[] names = manager.Tasks.Select(t => Path.GetFileName(t.ResultFile)).OrderBy(n => n).ToArray();
            // The repeated page gets the free name with "(0)".
            Assert.Equal(new[] { "A moving test pattern.flv", "PAL bars with a tone.mp4", "Test card_ colour bars & tone(0).flv", "Test card_ colour bars & tone.flv" }, names);
        }

        [Fact]
        public void SecondDownloadOfOneSiteFinishesWhileTheFirstRuns()
        {
            // At 1 KB/s the first download's two connections stay open for about 3.7 and 7.4 s; the
            // limit is then lifted, so that only those connections could hold the second back.
            ApplicationSettings.Instance.MaxDownloadSpeedLimit = 1;
            DownloadTask first = manager.AddDownloadTask(YouTube1, Path.Combine(videos, "first.flv"), 2, null, false);
            // Waits until both segments have received bytes, so both connections of the first
            // download are open.
            WaitFor(() => first.Size > 0 && first.Segments.All(s => s.Received > 0));
            ApplicationSettings.Instance.MaxDownloadSpeedLimit = 0;
            DownloadTask second = manager.AddDownloadTask(YouTube2, Path.Combine(videos, "second.flv"), 2, null, false);
            // The 2 s limit only passes if the second download does not wait for the first one's
            // slow connections.
            WaitFor(() => second.Status == TaskStatus.Done, 2);
            Assert.Equal(TaskStatus.Downloading, first.Status);
            Assert.Equal(CatalogFile("www.youtube.com", "yt2.flv"), File.ReadAllBytes(second.ResultFile));
        }

        [Fact]
        public void SamePageAddedTwiceGivesTwoWholeFiles()
        {
            // As DownloadPanel: both adds get the same free name while neither task has ended.
            string target = Path.Combine(videos, "twice.flv");
            // Both tasks get the same target before either has created a file.
            DownloadTask[] tasks = { manager.AddDownloadTask(YouTube1, target, 2, null, false), manager.AddDownloadTask(YouTube1, target, 2, null, false) };
            WaitFor(() => tasks.All(t => t.Status == TaskStatus.Done || t.Status == TaskStatus.Error));
            Assert.All(tasks, t => Assert.Equal(TaskStatus.Done, t.Status));
            // The tasks end in different files, and each holds the whole video.
            Assert.NotEqual(tasks[0].ResultFile, tasks[1].ResultFile);
            Assert.All(tasks, t => Assert.Equal(CatalogFile("www.youtube.com", "yt1.flv"), File.ReadAllBytes(t.ResultFile)));
        }

        [Fact]
        public void SpeedLimitHoldsOverBothSegments()
        {
            ApplicationSettings.Instance.MaxDownloadSpeedLimit = 8;
            Stopwatch clock = Stopwatch.StartNew();
            DownloadTask task = manager.AddDownloadTask(YouTube3, Path.Combine(videos, "limited.flv"), 2, null, false);
            WaitFor(() => task.Status == TaskStatus.Done);
            // The least time is the file size at 8 KB/s minus 0.25 s of slack. For a 40960-byte
            // file that is 5 - 0.25 = 4.75 s. The limit applies to both segments together; split
            // per segment, the download would finish in about half the time.
            double least = CatalogFile("www.youtube.com", "yt3.flv").Length / (8 * 1024.0) - 0.25;
            Assert.True(clock.Elapsed.TotalSeconds >= least, clock.Elapsed.TotalSeconds + " s, less than " + least);
        }

        [Fact]
        public void CompletedTasksComeBackAfterRestartWhenKept()
        {
            // Close saves finished tasks only while this flag is set.
            manager.PersisCompletedTasks = true;
            DownloadTask task = manager.AddDownloadTask(YouTube2, Path.Combine(videos, "kept.flv"), 2, null, false);
            WaitFor(() => task.Status == TaskStatus.Done);
            manager.Close();

            manager = new TaskManager();
            // The new manager reads the saved list back, with the finished task's status, result
            // file and page address.
            Task back = Assert.Single(manager.Tasks);
            Assert.Equal(TaskStatus.Done, back.Status);
            Assert.Equal(task.ResultFile, back.ResultFile);
            Assert.Equal(YouTube2, ((DownloadTask)back).VideoPageURL);

            // Clearing the flag before the next Close means that the finished task is not saved
            // again, so the next start has no tasks.
            manager.PersisCompletedTasks = false;
            manager.Close();
            manager = new TaskManager();
            Assert.Empty(manager.Tasks);
        }
    }
}
