/*
 * Runs the burner jobs through BurningManager.Instance and TaskManager.Instance against the
 * recorder program named in environment variables. The Setup fixture is built once for the class:
 * it creates a temporary folder, points the data folder, the recorder executable and the recorder
 * configuration there, describes two drives, and makes two test videos. Burn adds a task and polls
 * it until it ends. The results are checked by reading the written image: isoinfo extracts the
 * title set's IFO file, TitleSeconds reads each title's playing time from it, and VolumeId reads
 * the disc label. Capacity checks go back through GetMediaCapacity, so burns also change what
 * later calls report for a drive.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using VD.Core.DVDBurning;
using VD.Core.Tasks;
using Xunit;

namespace DVD.Tests
{
    /// <summary>
    /// The burner's jobs, as BurnerPanel calls the core, on tiny videos made with ffmpeg and the stand-in recorder.
    /// </summary>
    public class BurnerTests : IClassFixture<BurnerTests.Setup>
    {
        /// <summary>
        /// One folder is shared by the fixture and all the tests. The GUID keeps separate runs
        /// apart.
        /// </summary>
        private static readonly string folder = Path.Combine(Path.GetTempPath(), "TelmeLinDvdTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The one-second file has a tone. The two-second file is made without an audio input, so
        /// it has no sound.
        /// </summary>
        private static readonly string oneSecond = Path.Combine(folder, "one.mp4");
        private static readonly string twoSeconds = Path.Combine(folder, "two.avi");

        /// <summary>
        /// Points the data folder and the stand-in recorder at a temporary folder holding two drives and the
        /// test videos; removes it after the tests.
        /// </summary>
        public class Setup : IDisposable
        {
            /// <summary>
            /// Everything here happens before the first test runs, so the singletons see these
            /// variables and the videos exist. REC0 holds blank, compatible media; REC1 holds used
            /// media with one session and two tracks. Each drive's Folder is where the recorder
            /// writes its discs.
            /// </summary>
            public Setup()
            {
                Directory.CreateDirectory(folder);
                Environment.SetEnvironmentVariable("TELMELIN_DATA_DIR", Path.Combine(folder, "data"));
                Environment.SetEnvironmentVariable("TELMELIN_RECORDER", typeof(Recorder.Program).Assembly.Location);
                Environment.SetEnvironmentVariable("TELMELIN_RECORDER_CONFIG", Path.Combine(folder, "recorder.xml"));
                File.WriteAllText(Path.Combine(folder, "recorder.xml"),
                    "<RecorderConfig>" +
                    "<Drive Id='REC0' Letter='E' Description='Writer one' Free='4700372992' Used='0' Compatible='true' Sessions='0' Tracks='0' Folder='discs0' />" +
                    "<Drive Id='REC1' Letter='F' Description='Writer two' Free='0' Used='4700000000' Compatible='false' Sessions='1' Tracks='2' Folder='discs1' />" +
                    "</RecorderConfig>");
                // Run fails the fixture if ffmpeg exits with a non-zero code.
                Run("ffmpeg", "-v error -f lavfi -i testsrc=d=1:s=160x120:r=25 -f lavfi -i sine=d=1 -shortest " + oneSecond);
                Run("ffmpeg", "-v error -f lavfi -i testsrc=d=2:s=160x120:r=25 " + twoSeconds);
            }

            public void Dispose()
            {
                try
                {
                    Directory.Delete(folder, true);
                }
                catch (IOException)
                {
                    // The task list may still be saving into the data folder.
                }
            }
        }

        [Fact]
        public void ListsTheRecordersAndTheImageDevice()
        {
            var devices = BurningManager.Instance.BurningDevices.ToList();

            // After the two configured drives comes an entry with an empty id and the letter '_',
            // which is the device for writing image files.
            Assert.Equal(new[] { "REC0", "REC1", "" }, devices.Select(d => d.UniqueRecorderId));
            Assert.Equal(new[] { 'E', 'F', '_' }, devices.Select(d => d.DriveLetter));
            Assert.Equal("Writer two", devices[1].Description);
        }

        [Fact]
        public void ShowsTheCapacityOfTheMediaInTheDrive()
        {
            long free, used;
            bool isCompatible;
            int sessions, tracks;

            BurningManager.Instance.GetMediaCapacity("REC1", out free, out used, out isCompatible, out sessions, out tracks);
            // Boxing all five outputs into one array lets a single assert report any mismatch.
            Assert.Equal(new object[] { 0L, 4700000000L, false, 1, 2 }, new object[] { free, used, isCompatible, sessions, tracks });

            // An empty id asks about the image device. Its free and used space must add up to
            // ImageCapacity.
            BurningManager.Instance.GetMediaCapacity(string.Empty, out free, out used, out isCompatible, out sessions, out tracks);
            Assert.Equal(BurningManager.ImageCapacity, free + used);
            Assert.True(isCompatible);
        }

        [Fact]
        public void AddFilesRefusesOtherExtensionsAndUnreadableVideos()
        {
            Assert.DoesNotContain(".txt", BurnItem.SupportedVideoFileExtensions);
            // Upper-case ".MP4" is in the list too, so case variants of the extensions are
            // accepted.
            Assert.Contains(".MP4", BurnItem.SupportedVideoFileExtensions);

            string broken = Path.Combine(folder, "broken.avi");
            File.WriteAllText(broken, "not a video");
            // A file that cannot be read evaluates to length 0. The one-second file must round to
            // 1.0 at one decimal place.
            Assert.Equal(0, EvaluateOnUiContext(broken));
            Assert.Equal(1.0, EvaluateOnUiContext(oneSecond), 1);
        }

        [Fact]
        public void ReorderedFilesGoOnTheDiscInListOrder()
        {
            var items = new List<BurnItem> { new BurnItem(oneSecond) { OrderIndex = 0 }, new BurnItem(twoSeconds) { OrderIndex = 1 } };
            // The indexes are swapped after construction, so the two-second file sorts first and
            // becomes title 1.
            items[1].OrderIndex = 0;
            items[0].OrderIndex = 1;
            string iso = Path.Combine(folder, "order.iso");

            BurnOk("ORDER", items.OrderBy(i => i.OrderIndex).Select(i => i.FileName).ToList(), null, iso, VideoFormat.PAL);

            Assert.Equal(new[] { 2, 1 }, TitleSeconds(ReadIfo(iso)));
        }

        [Fact]
        public void BurnsATwoFileDiscToTheRecorder()
        {
            BurningDevice device = BurningManager.Instance.BurningDevices.First(d => d.DriveLetter == 'E');

            // A null image file with a device sends the burn to the recorder, which writes an .iso
            // into that drive's discs0 folder.
            BurnOk("HOLIDAY_2026", new List<string> { oneSecond, twoSeconds }, device, null, VideoFormat.PAL);

            string disc = Directory.GetFiles(Path.Combine(folder, "discs0"), "*.iso").Single();
            Assert.Equal("HOLIDAY_2026", VolumeId(disc));
            Assert.Equal(2, TitleSeconds(ReadIfo(disc)).Length);
            long free, used;
            bool isCompatible;
            int sessions, tracks;
            BurningManager.Instance.GetMediaCapacity("REC0", out free, out used, out isCompatible, out sessions, out tracks);
            // After the burn the drive reports the written image's size as used, and the media is
            // no longer compatible, as with REC1.
            Assert.Equal(new FileInfo(disc).Length, used);
            Assert.False(isCompatible);
        }

        [Fact]
        public void ABurnOnAUsedDiscEndsInError()
        {
            BurningDevice device = BurningManager.Instance.BurningDevices.First(d => d.DriveLetter == 'F');

            Task task = Burn("FULL", new List<string> { oneSecond }, device, null, VideoFormat.PAL);

            // REC1's media is not compatible, so the task ends in Error and the recorder writes
            // nothing.
            Assert.Equal(TaskStatus.Error, task.Status);
            Assert.Contains("not blank", task.LastError.Message);
            // The recorder never created its output folder, so no disc was written.
            Assert.False(Directory.Exists(Path.Combine(folder, "discs1")));
        }

        [Fact]
        public void MakesAnIsoImage()
        {
            string iso = Path.Combine(folder, "image.iso");

            BurnOk("MY DISC", new List<string> { oneSecond }, null, iso, VideoFormat.PAL);

            Assert.Equal("MY DISC", VolumeId(iso));
            Assert.Equal(new[] { 1 }, TitleSeconds(ReadIfo(iso)));
        }

        [Fact]
        public void AuthorsNtscAndPal()
        {
            string ntsc = Path.Combine(folder, "ntsc.iso");
            string pal = Path.Combine(folder, "pal.iso");

            BurnOk("NTSC", new List<string> { oneSecond }, null, ntsc, VideoFormat.NTSC);
            BurnOk("PAL", new List<string> { oneSecond }, null, pal, VideoFormat.PAL);

            // Video attributes of the title set: bits 4-5 of byte 0x200 hold the standard (0 NTSC, 1 PAL).
            Assert.Equal(0, (ReadIfo(ntsc)[0x200] >> 4) & 3);
            Assert.Equal(1, (ReadIfo(pal)[0x200] >> 4) & 3);
        }

        private static void BurnOk(string title, IList<string> files, BurningDevice device, string imageFile, VideoFormat format)
        {
            Task task = Burn(title, files, device, imageFile, format);
            // The failure message uses the task's error text when there is one, and otherwise its
            // status, for example when Burn returned on timeout.
            Assert.True(task.Status == TaskStatus.Done, task.LastError == null ? task.Status.ToString() : task.LastError.Message);
        }

        /// <summary>
        /// Polls every 100 ms for up to 120 s and returns the task whatever its status, so a
        /// timeout gives back a task that is still running.
        /// </summary>
        private static Task Burn(string title, IList<string> files, BurningDevice device, string imageFile, VideoFormat format)
        {
            Task task = TaskManager.Instance.AddBurningTask(title, files, device, imageFile, format);
            var watch = Stopwatch.StartNew();
            while (task.Status != TaskStatus.Done && task.Status != TaskStatus.Error && watch.Elapsed.TotalSeconds < 120)
            {
                Thread.Sleep(100);
            }
            return task;
        }

        /// <summary>
        /// Reads VideoLength as the panel does, with a UI-like context installed, and returns the length the event
        /// tells once its post has been run on that context.
        /// </summary>
        private static double EvaluateOnUiContext(string file)
        {
            // While this context is current, BurnItem posts its length result to it instead of
            // raising the event right away.
            var context = new QueueContext();
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                var item = new BurnItem(file);
                double? length = null;
                item.VideoLengthEvaluated += (s, e) => length = e.EveluatedLength;
                // The first read returns 0 while the length is still being worked out in the
                // background.
                Assert.Equal(0, item.VideoLength);
                Action posted;
                // Waits up to 30 s for the background work to post its result.
                Assert.True(context.Posts.TryTake(out posted, 30000));
                // The event must not have fired before the post is run, as on a UI thread.
                Assert.Null(length);
                // Running the post on the test thread raises VideoLengthEvaluated, which fills in
                // length.
                posted();
                return length.Value;
            }
            finally
            {
                // Restores the earlier context, so later code on this thread does not post into
                // the queue.
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        private static byte[] ReadIfo(string iso)
        {
            // isoinfo -x writes the named file inside the image to standard output. The ";1" is
            // part of the file's name in the image.
            var info = new ProcessStartInfo("isoinfo", "-i \"" + iso + "\" -x \"/VIDEO_TS/VTS_01_0.IFO;1\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            using (var data = new MemoryStream())
            {
                // The raw bytes are copied from the base stream rather than read as text, so no
                // byte is changed by decoding.
                process.StandardOutput.BaseStream.CopyTo(data);
                process.WaitForExit();
                return data.ToArray();
            }
        }

        /// <summary>
        /// The playing time, in whole seconds, of each title in the title set's program chain table.
        /// </summary>
        private static int[] TitleSeconds(byte[] ifo)
        {
            // Reads one byte as two decimal digits, for example 0x12 gives 1*10+2 = 12.
            Func<int, int> bcd = at => (ifo[at] >> 4) * 10 + (ifo[at] & 15);
            // A four-byte value at 0xCC, times 2048, gives the byte position of the table.
            int table = BigEndian(ifo, 0xCC, 4) * 2048;
            // The table starts with a two-byte count. Each 8-byte entry from table+12 holds a
            // four-byte offset to a chain, relative to the table.
            return Enumerable.Range(0, BigEndian(ifo, table, 2))
                .Select(i => table + BigEndian(ifo, table + 12 + i * 8, 4))
                .Select(pgc => bcd(pgc + 4) * 3600 + bcd(pgc + 5) * 60 + bcd(pgc + 6))
                .ToArray();
        }

        private static int BigEndian(byte[] data, int at, int length)
        {
            // Builds the value most significant byte first, for example bytes 01 02 give (1 << 8)
            // | 2 = 258.
            return Enumerable.Range(at, length).Aggregate(0, (value, i) => (value << 8) | data[i]);
        }

        private static string VolumeId(string iso)
        {
            var buffer = new byte[32];
            using (FileStream stream = File.OpenRead(iso))
            {
                // Reads the 32-byte label field at this fixed offset in the image.
                stream.Position = 0x8000 + 40;
                stream.Read(buffer, 0, 32);
            }
            // Trim removes the spaces that pad the label, so "MY DISC" compares exactly.
            return Encoding.ASCII.GetString(buffer).Trim();
        }

        private static void Run(string file, string arguments)
        {
            // The output is not redirected, so ffmpeg's messages go straight to the test console.
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        /// <summary>
        /// A context that keeps what is posted to it, to be run by the test as a UI message loop would.
        /// </summary>
        private class QueueContext : SynchronizationContext
        {
            /// <summary>
            /// BlockingCollection lets the test thread wait, with a timeout, for a post made on
            /// another thread.
            /// </summary>
            public readonly BlockingCollection<Action> Posts = new BlockingCollection<Action>();

            public override void Post(SendOrPostCallback d, object state)
            {
                // Wraps the callback and its state into one Action, so the test can run it later
                // with no arguments.
                this.Posts.Add(() => d(state));
            }
        }
    }
}
