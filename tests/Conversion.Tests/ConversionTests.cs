/*
 * Runs the program's conversion, merge and profile jobs from start to end. The static constructor
 * runs once: it points the data folder at a temporary root, starts StandInServer, sends HTTP
 * through it as the proxy and turns both schedulers off. Each test then gets its own folder and
 * new TaskManager and ConversionProfileManager instances, after the saved task list and profile
 * file are deleted so that nothing carries over. Test videos are made with ffmpeg, results are
 * checked with ffprobe through Tool, and WaitFor polls task status until a job ends. Tests run one
 * at a time because they share ApplicationSettings.Instance and the data folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using VD.Core;
using VD.Core.Common;
using VD.Core.Settings;
using VD.Core.Tasks;
using VD.Core.VideoConversion;
using WebServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Conversion.Tests
{
    /// <summary>
    /// The output-format jobs through TaskManager and ConversionProfileManager, on one-second
    /// 64x48 videos made with ffmpeg, and on the stand-in web server's videos for downloads.
    /// </summary>
    public class ConversionTests : IDisposable
    {
        /// <summary>
        /// Each run gets its own root, because the GUID in "N" form is 32 hex digits. Every test
        /// folder and the data folder sit below it.
        /// </summary>
        private static readonly string root = Path.Combine(Path.GetTempPath(), "telmelin-conversion-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// One server is shared by all tests in the class and started only once.
        /// </summary>
        private static readonly StandInServer server;
        /// <summary>
        /// These page addresses are what the downloads and merges ask for. The proxy settings in
        /// the static constructor send those requests to the local server.
        /// </summary>
        private const string YouTube1 = "http://www.youtube.com/watch?v=Tst0001";
        private const string YouTube2 = "http://www.youtube.com/watch?v=Tst0002";
        private const string Google = "http://video.google.com/videoplay?docid=4711";

        private readonly string folder;
        private readonly TaskManager manager;
        private readonly ConversionProfileManager profiles;

        /// <summary>
        /// The data directory variable is set before ApplicationSettings is first touched. The
        /// proxy port is read back from server.Port after Start, so the setting follows whatever
        /// port the server took.
        /// </summary>
        static ConversionTests()
        {
            Environment.SetEnvironmentVariable("TELMELIN_DATA_DIR", Path.Combine(root, "data"));
            server = new StandInServer(0, null);
            server.Start();
            ApplicationSettings s = ApplicationSettings.Instance;
            s.HttpProxyUse = true;
            s.HttpProxy = "127.0.0.1";
            s.HttpPort = server.Port.ToString();
            s.EnableDownloadScheduler = false;
            s.EnableConversionScheduler = false;
            s.MaxConcurentDownloads = 0;
            // Two conversions may run at once, which EachBuiltInProfileConverts relies on to get
            // through every profile within its time limit.
            s.MaxConcurentConversions = 2;
        }

        public ConversionTests()
        {
            folder = Path.Combine(root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // File.Delete does not throw when the file is missing. Removing both saved files makes
            // the new managers below start from their defaults, not from the previous test's saved
            // state.
            File.Delete(Path.Combine(ApplicationSettings.DataFolder, "tasks.xml"));
            File.Delete(Path.Combine(ApplicationSettings.DataFolder, ConversionProfileManager.ProfilesFileName));
            manager = new TaskManager();
            profiles = new ConversionProfileManager();
        }

        public void Dispose()
        {
            // The manager is closed before its folder is removed. Only this test's folder is
            // deleted; the root and the data folder stay.
            manager.Close();
            Directory.Delete(folder, true);
        }

        /// <summary>A one-second 64x48 video with a tone; ffmpeg picks the codecs by the extension.</summary>
        private string MakeVideo(string name)
        {
            string file = Path.Combine(folder, name);
            // With "-v error" ffmpeg prints only errors, so an empty combined output means
            // success. The two inputs both last one second, and -shortest ends the file at the
            // shorter of them.
            Assert.Equal(string.Empty, Tool("ffmpeg", "-v error -f lavfi -i testsrc=size=64x48:rate=25:duration=1 -f lavfi -i sine=duration=1 -shortest \"" + file + "\""));
            return file;
        }

        /// <summary>ffprobe's "key=value" lines for the format and the streams.</summary>
        private static string Probe(string file)
        {
            // "default=nw=1" drops the section wrappers, so each field comes out as a bare
            // key=value line.
            return Tool("ffprobe", "-v error -show_entries format=format_name,duration:stream=codec_name,width,height,sample_rate -of default=nw=1 \"" + file + "\"");
        }

        private static double Duration(string file)
        {
            // First throws when ffprobe printed no duration line, for example on a file it could
            // not read.
            string line = Probe(file).Split('\n').First(l => l.StartsWith("duration="));
            // Substring(9) skips "duration=". For example, "duration=1.024000" gives 1.024. The
            // invariant culture keeps the dot as the decimal point on any machine locale.
            return double.Parse(line.Substring(9), System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string Tool(string name, string arguments)
        {
            var info = new ProcessStartInfo(name, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(info))
            {
                // Standard output comes first, then standard error, in one string. Callers only
                // search it or compare it with empty.
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Checks the condition every 50 ms and fails the test with "timed out" once the deadline
        /// has passed. A condition that becomes true in the last poll still passes.
        /// </summary>
        private static void WaitFor(Func<bool> condition, int seconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Maps a profile's FileFormat to a name that ffprobe puts in format_name, for example wmv
        /// to asf. The check uses Contains because ffprobe can list several names, such as
        /// "mov,mp4,m4a,3gp,3g2,mj2".
        /// </summary>
        private static readonly Dictionary<string, string> formatNames = new Dictionary<string, string>
        {
            { "mp4", "mp4" }, { "3gp", "3gp" }, { "avi", "avi" }, { "wmv", "asf" }, { "mpg", "mpeg" }, { "mp3", "mp3" }, { "webm", "webm" }, { "flv", "flv" }
        };

        [Fact]
        public void EachBuiltInProfileConverts()
        {
            // Turns on the extra profiles so that they join the lists before the task list is
            // built.
            profiles.ActivateExtraProfiles();
            string source = MakeVideo("source.mp4");
            List<VideoConversionProfile> all = profiles.SimpleProfiles.Concat(profiles.DefaultProfiles).ToList();
            Assert.Contains(profiles.SimpleProfiles, p => p.Identity == "VideoFHD");
            // The count of distinct TargetDevice values among the default profiles must equal the
            // number of enum values, so every device is covered.
            Assert.Equal(Enum.GetValues(typeof(VideoConversionProfile.TargetDevices)).Length, profiles.DefaultProfiles.Select(p => p.TargetDevice).Distinct().Count());
            List<ConversionTask> tasks = all.Select(p => manager.AddConversionTask(source, null, p)).ToList();
            WaitFor(() => tasks.All(t => t.Status == TaskStatus.Done || t.Status == TaskStatus.Error), 180);
            foreach (ConversionTask task in tasks)
            {
                Assert.True(task.Status == TaskStatus.Done, task.OutputProfile.Name + ": " + task.StatusInfo);
                Assert.Equal(folder, Path.GetDirectoryName(task.ResultFile));
                Assert.Equal("." + task.OutputProfile.FileFormat, Path.GetExtension(task.ResultFile));
                string probe = Probe(task.ResultFile);
                Assert.Contains(formatNames[task.OutputProfile.FileFormat], probe.Split('\n').First(l => l.StartsWith("format_name=")));
                // Allows a little above one second for the padding a container may add.
                Assert.InRange(Duration(task.ResultFile), 0.9, 1.2);
                // A Width of 0 is not checked, so only profiles with a fixed width are held to it.
                if (task.OutputProfile.Width > 0)
                    Assert.Contains("width=" + task.OutputProfile.Width, probe);
            }
            // All tasks share one source and one folder. Distinct result files show that no two
            // profiles wrote to the same name.
            Assert.Equal(all.Count, tasks.Select(t => t.ResultFile).Distinct().Count());
        }

        [Fact]
        public void DownloadWithProfileEndsInConvertedFile()
        {
            VideoConversionProfile profile = profiles.SimpleProfiles.First(p => p.Identity == "VideoSD");
            DownloadTask task = manager.AddDownloadTask(YouTube1, folder, profile, false);
            WaitFor(() => task.Status == TaskStatus.Done || task.Status == TaskStatus.Error);
            Assert.Equal(TaskStatus.Done, task.Status);
            // The result name comes from the page title with ':' turned into '_'. The extension
            // comes from the profile, not from the downloaded file.
            Assert.Equal(Path.Combine(folder, "Test card_ colour bars & tone.mp4"), task.ResultFile);
            // Only the converted file is left in the folder; the downloaded original is not kept
            // beside it.
            Assert.Equal(new[] { task.ResultFile }, Directory.GetFiles(folder));
            string probe = Probe(task.ResultFile);
            Assert.Contains("codec_name=h264", probe);
            Assert.Contains("codec_name=aac", probe);
            Assert.Contains("height=480", probe);
            Assert.Equal(480, task.Height);
        }

        [Fact]
        public void SavedCaptureConvertsWithTheProfileSettings()
        {
            // As HistoryPanel: the saved capture into the file picked in the save dialog.
            string capture = MakeVideo("capture.flv");
            var profile = new VideoConversionProfile
            {
                Identity = "custom", FileFormat = "avi", VideoCodec = "mpeg4", VideoBitrate = 200, Width = 96, Height = 64,
                AudioCodec = "libmp3lame", AudioBitrate = 64, AudioSampleRate = 22050, VolumeLevel = -20, Deinterlace = true
            };
            string output = Path.Combine(folder, "picked name.avi");
            // With an explicit output path the task writes exactly there, whatever name the
            // profile would choose.
            ConversionTask task = manager.AddConversionTask(capture, output, profile);
            WaitFor(() => task.Status == TaskStatus.Done || task.Status == TaskStatus.Error);
            Assert.Equal(TaskStatus.Done, task.Status);
            Assert.Equal(output, task.ResultFile);
            string probe = Probe(output);
            // mp3 is the codec name ffprobe reports for libmp3lame, and 22050 is the profile's
            // AudioSampleRate.
            foreach (string value in new[] { "format_name=avi", "codec_name=mpeg4", "width=96", "height=64", "codec_name=mp3", "sample_rate=22050" })
                Assert.Contains(value, probe);
            string volume = Tool("ffmpeg", "-i \"" + output + "\" -af volumedetect -f null -");
            string source = Tool("ffmpeg", "-i \"" + capture + "\" -af volumedetect -f null -");
            // Parses ffmpeg's volumedetect report: it takes the text after "mean_volume:" (12
            // characters) up to the 'd' of "dB". For example, "mean_volume: -21.3 dB" gives -21.3.
            Func<string, double> mean = text => double.Parse(text.Substring(text.IndexOf("mean_volume:") + 12).Split('d')[0].Trim(), System.Globalization.CultureInfo.InvariantCulture);
            // VolumeLevel -20 should lower the mean level by about 20 dB; a 2 dB margin either way
            // allows for encoding.
            Assert.InRange(mean(source) - mean(volume), 18, 22);
        }

        [Fact]
        public void ChangeOfFormatAppliesToWaitingAndFinishedTasks()
        {
            string source = MakeVideo("clip.mp4");
            VideoConversionProfile avi = profiles.DefaultProfiles.First(p => p.FileFormat == "avi" && p.VideoCodec == "mpeg4");
            VideoConversionProfile mp3 = profiles.SimpleProfiles.First(p => p.Identity == "AudioMP3");
            // Suspending keeps the task waiting, so its profile can still be swapped before any
            // conversion starts.
            manager.Suspend();
            ConversionTask waiting = manager.AddConversionTask(source, Path.Combine(folder, "chosen.avi"), avi);
            // As DownloadPanel.newItem_Click for a waiting task: only its profile changes.
            waiting.OutputProfile = mp3;
            manager.Resume();
            WaitFor(() => waiting.Status == TaskStatus.Done || waiting.Status == TaskStatus.Error);
            // The chosen name keeps its folder and base name, but the extension follows the new
            // profile: chosen.avi becomes chosen.mp3.
            Assert.Equal(Path.Combine(folder, "chosen.mp3"), waiting.ResultFile);
            Assert.Contains("format_name=mp3", Probe(waiting.ResultFile));

            // For a finished conversion: queued again from its original file.
            ConversionTask again = manager.AddConversionTask(waiting.OriginalFile, null, avi);
            WaitFor(() => again.Status == TaskStatus.Done || again.Status == TaskStatus.Error);
            // With a null output the name comes from the original file: clip.mp4 becomes clip.avi
            // in the same folder.
            Assert.Equal(Path.Combine(folder, "clip.avi"), again.ResultFile);
            Assert.Contains("codec_name=mpeg4", Probe(again.ResultFile));
        }

        [Fact]
        public void MergeJoinsThePartsAndStopsWhenAsked()
        {
            // As BatchAddProcess.MergeBatchList.
            var outcomes = new List<bool>();
            VideoConversionProfile profile = profiles.SimpleProfiles.First(p => p.Identity == "VideoSD");
            MergeTask task = manager.AddMergeTask(new List<string> { YouTube1, "http://unknown.example/v/1", Google },
                Path.Combine(folder, "merged.avi"), folder, profile, (ok, e) => { outcomes.Add(ok); return false; });
            WaitFor(() => task.Status == TaskStatus.Done || task.Status == TaskStatus.Error);
            Assert.Equal(TaskStatus.Done, task.Status);
            // The unknown middle address fails and is reported as false, but the merge still ends
            // as Done.
            Assert.Equal(new[] { true, false, true }, outcomes);
            // The requested merged.avi ends up as merged.mp4, so the extension follows the
            // profile.
            Assert.Equal(Path.Combine(folder, "merged.mp4"), task.ResultFile);
            Assert.InRange(Duration(task.ResultFile), 3.0, 3.5);
            Assert.Contains("height=480", Probe(task.ResultFile));

            int calls = 0;
            MergeTask stopped = manager.AddMergeTask(new List<string> { YouTube2, Google }, Path.Combine(folder, "stopped.mp4"), folder, null,
                (ok, e) => ++calls == 1);
            WaitFor(() => stopped.Status == TaskStatus.Canceled || stopped.Status == TaskStatus.Done);
            Assert.Equal(TaskStatus.Canceled, stopped.Status);
            Assert.Equal(1, calls);
            // A canceled merge leaves no output file behind.
            Assert.False(File.Exists(Path.Combine(folder, "stopped.mp4")));
        }

        [Fact]
        public void FailedConversionReportsFfmpegsError()
        {
            string notVideo = Path.Combine(folder, "notes.flv");
            File.WriteAllText(notVideo, "not a video");
            ConversionTask task = manager.AddConversionTask(notVideo, null, profiles.SimpleProfiles[0]);
            WaitFor(() => task.Status == TaskStatus.Error || task.Status == TaskStatus.Done);
            Assert.Equal(TaskStatus.Error, task.Status);
            Assert.Contains("ffmpeg failed", task.LastError.Message);
            // A failed conversion leaves no partial output, so only the input file remains.
            Assert.Equal(new[] { notVideo }, Directory.GetFiles(folder));
        }

        [Fact]
        public void UserProfilesAreSavedAndReadBack()
        {
            // As WindowSettings on OK: the edited user profiles, then the defaults, then SaveProfiles.
            var mine = new VideoConversionProfile
            {
                Name = "Mine", Identity = Guid.NewGuid().ToString(), TargetDevice = VideoConversionProfile.TargetDevices.PSP, FileFormat = "mp4",
                VideoCodec = "libx264", VideoBitrate = 700, Width = 480, Height = 272, AudioCodec = "aac", AudioSampleRate = 48000, VolumeLevel = 3,
                FileLocation = folder, CropArea = "60:40:2:4", WatermarkText = "TelmeLin", WatermarkPosition = VideoConversionProfile.WatermarkPositions.Center,
                TwoPassEncoding = true, Deinterlace = true, Preset = "slow"
            };
            // The manager's list is rebuilt as the settings window does, with the user's profile
            // first and then the defaults.
            profiles.AdvancedProfiles.Clear();
            Utils.Add(profiles.AdvancedProfiles, new[] { mine });
            Utils.Add(profiles.AdvancedProfiles, profiles.DefaultProfiles);
            profiles.SaveProfiles();

            ConversionProfileManager next = new ConversionProfileManager();
            Assert.Equal(profiles.DefaultProfiles.Count + 1, next.AdvancedProfiles.Count);
            // Exactly one read-back profile must be outside the default list.
            VideoConversionProfile back = next.AdvancedProfiles.Single(p => !next.DefaultProfiles.Contains(p));
            var serializer = new XmlSerializer(typeof(VideoConversionProfile));
            Func<VideoConversionProfile, string> xml = p => { var w = new StringWriter(); serializer.Serialize(w, p); return w.ToString(); };
            // Compares the XmlSerializer text of both profiles, so every serialized property must
            // survive a save and reload.
            Assert.Equal(xml(mine), xml(back));
        }

        [Fact]
        public void FavouritesAreKept()
        {
            // As WindowSettings: dropped into the live list, identities copied to the settings on OK and saved.
            ApplicationSettings settings = ApplicationSettings.Instance;
            profiles.FavoritesProfiles.Add(profiles.DefaultProfiles[3]);
            profiles.FavoritesProfiles.Insert(0, profiles.SimpleProfiles[0]);
            settings.FavoriteConversionProfiles = new SerializableList<string>();
            foreach (VideoConversionProfile profile in profiles.FavoritesProfiles)
                settings.FavoriteConversionProfiles.Add(profile.Identity);
            // An identity that matches no profile is dropped when the list is loaded; only the two
            // real favourites come back.
            settings.FavoriteConversionProfiles.Add("deleted-profile");
            settings.Save();

            // The next start reads the saved settings.
            using (FileStream stream = File.OpenRead(Path.Combine(ApplicationSettings.DataFolder, "settings.xml")))
                settings.FavoriteConversionProfiles = ((ApplicationSettings)new XmlSerializer(typeof(ApplicationSettings)).Deserialize(stream)).FavoriteConversionProfiles;
            ConversionProfileManager next = new ConversionProfileManager();
            Assert.Equal(new[] { profiles.SimpleProfiles[0].Identity, profiles.DefaultProfiles[3].Identity }, next.FavoritesProfiles.Select(p => p.Identity));
            // Favourites are resolved to the same instances held in the manager's lists, not to
            // copies.
            Assert.Same(next.SimpleProfiles[0], next.FavoritesProfiles[0]);
        }
    }
}
