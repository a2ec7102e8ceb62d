using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Serialization;
using NLog;
using VD.Core.ErrorManagement;
using VD.Core.Video;

namespace VD.Core.Tasks
{
    /// <summary>
    /// A range of the video file that one connection fetches; persisted, so that a paused or
    /// interrupted download continues where it stopped.
    /// </summary>
    public class DownloadSegment
    {
        /// <summary>The first byte.</summary>
        public long Start { get; set; }

        /// <summary>The last byte, or -1 when the file's length is unknown.</summary>
        public long End { get; set; }

        /// <summary>The bytes written so far.</summary>
        public long Received { get; set; }

        /// <summary>The next byte to fetch.</summary>
        internal long Position
        {
            get { return Start + Received; }
        }
    }

    /// <summary>
    /// Downloads the video of a site's watch page: reads the page for the title and the video
    /// file's address, fetches the file through the proxy setting in SegmentCount ranges at once
    /// (when the server accepts ranges), and, when OutputProfile is set, converts it.
    /// </summary>
    public partial class DownloadTask : Task
    {
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private const int BufferSize = 8192;

        private Stopwatch runClock;
        private long receivedAtStart;

        /// <summary>For XML loading.</summary>
        public DownloadTask()
        {
            Segments = new List<DownloadSegment>();
            SegmentCount = 1;
        }

        /// <summary>A download of the page url into targetFile with the given number of connections.</summary>
        public DownloadTask(string url, string targetFile, int segmentCount, VideoConversionProfile profile, bool isAutomaticTask)
            : this()
        {
            VideoPageURL = url;
            SpecifiedTargetFile = targetFile;
            SegmentCount = Math.Max(1, segmentCount);
            OutputProfile = profile;
            IsAutomaticTask = isAutomaticTask;
            Caption = Path.GetFileNameWithoutExtension(targetFile);
        }

        /// <summary>The video's watch page.</summary>
        public string VideoPageURL { get; set; }

        /// <summary>How many connections fetch the file at once.</summary>
        public int SegmentCount { get; set; }

        /// <summary>True when the task was started by the program (a feed) rather than the user.</summary>
        public bool IsAutomaticTask { get; set; }

        /// <summary>The ranges of the file and what each has received.</summary>
        public List<DownloadSegment> Segments { get; set; }

        /// <summary>Always true: this is a download.</summary>
        public override bool CanDownload
        {
            get { return true; }
        }

        /// <summary>A download can also be paused while it transfers.</summary>
        public override bool CanBePaused
        {
            get { return base.CanBePaused || Status == TaskStatus.Downloading || Status == TaskStatus.GettingInfo; }
        }

        /// <summary>The site's 16x16 icon.</summary>
        public override string Icon
        {
            get
            {
                VideoDownloadHandler handler = VideoPageURL.GetHandlerByURL();
                return handler == null ? null : "pack://application:,,,/TelmeLin;component/img/sites/16x16/" + handler.Name + ".png";
            }
        }

        /// <summary>The file that receives the bytes until the download is complete.</summary>
        [XmlIgnore]
        public string PartFile
        {
            get { return SpecifiedTargetFile + ".part"; }
        }

        /// <summary>
        /// The conversion step: when OutputProfile is set, converts downloadedFile and sets
        /// resultFile to the output (in ConversionTask.Work.cs). Left unset, the downloaded
        /// file itself becomes the result.
        /// </summary>
        partial void ConvertDownloadedFile(string downloadedFile, ref string resultFile);

        /// <summary>Reads the page, transfers the file, converts it, and sets ResultFile.</summary>
        protected override void Run()
        {
            VideoDownloadHandler handler = VideoPageURL.GetHandlerByURL();
            if (handler == null)
                throw new VideoServerException("No video site handles " + VideoPageURL);
            Status = TaskStatus.GettingInfo;
            BaseVideoDownloader downloader = (BaseVideoDownloader)Activator.CreateInstance(handler.Type);
            string fileUrl = downloader.GetVideoFileUrl(VideoPageURL);
            Caption = downloader.GetVideoTitle(VideoPageURL);
            Cancellation.ThrowIfCancellationRequested();

            Status = TaskStatus.Downloading;
            Transfer(fileUrl);
            Cancellation.ThrowIfCancellationRequested();

            string result = null;
            if (OutputProfile != null)
                ConvertDownloadedFile(PartFile, ref result);
            if (result == null)
            {
                string target = OutputProfile == null ? SpecifiedTargetFile : Path.ChangeExtension(SpecifiedTargetFile, downloader.DefaultVideoExtension);
                result = TaskManager.GetUniqueFileName(target);
                File.Move(PartFile, result);
            }
            else if (File.Exists(PartFile))
                File.Delete(PartFile);
            Segments.Clear();
            ResultFile = result;
            if (File.Exists(result))
                Size = new FileInfo(result).Length;
        }

        /// <summary>Removes the partial file.</summary>
        protected override void OnCanceled()
        {
            Segments.Clear();
            try
            {
                if (SpecifiedTargetFile != null && File.Exists(PartFile))
                    File.Delete(PartFile);
            }
            catch (IOException ex)
            {
                logger.DebugException("Unable to remove " + PartFile, ex);
            }
        }

        /// <summary>Fetches the file into PartFile, continuing unfinished segments.</summary>
        private void Transfer(string fileUrl)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(PartFile)));
            HttpWebResponse first = null;
            if (Segments.Count == 0 || !File.Exists(PartFile))
            {
                Segments.Clear();
                using (new FileStream(PartFile, FileMode.Create)) { }
                first = Open(fileUrl, 0, -1);
                long length = first.ContentLength;
                bool ranges = length > 0 && SegmentCount > 1
                    && string.Equals(first.Headers[HttpResponseHeader.AcceptRanges], "bytes", StringComparison.OrdinalIgnoreCase);
                int count = ranges ? (int)Math.Min(SegmentCount, length) : 1;
                long part = length / count;
                for (int i = 0; i < count; i++)
                    Segments.Add(new DownloadSegment { Start = i * part, End = length <= 0 ? -1 : (i == count - 1 ? length - 1 : (i + 1) * part - 1) });
                Size = Math.Max(length, 0);
            }
            runClock = Stopwatch.StartNew();
            receivedAtStart = Segments.Sum(s => s.Received);

            Exception failure = null;
            List<Thread> threads = new List<Thread>();
            foreach (DownloadSegment segment in Segments)
            {
                DownloadSegment s = segment;
                HttpWebResponse response = s == Segments[0] ? first : null;
                Thread t = new Thread(() =>
                {
                    try
                    {
                        Receive(fileUrl, s, response);
                    }
                    catch (Exception ex)
                    {
                        Interlocked.CompareExchange(ref failure, ex, null);
                    }
                }) { IsBackground = true };
                threads.Add(t);
                t.Start();
            }
            foreach (Thread t in threads)
                t.Join();
            Cancellation.ThrowIfCancellationRequested();
            if (failure != null)
                throw failure;
        }

        /// <summary>Fetches the rest of one segment (response, when given, already starts at its first byte).</summary>
        private void Receive(string fileUrl, DownloadSegment segment, HttpWebResponse response)
        {
            if (segment.End >= 0 && segment.Position > segment.End)
            {
                if (response != null) response.Close();
                return;
            }
            if (response == null)
                response = Open(fileUrl, segment.Position, segment.End);
            // A stop closes the connection, so that a read waiting for data ends at once.
            using (response)
            using (Cancellation.Register(response.Close))
            using (Stream input = response.GetResponseStream())
            using (FileStream output = new FileStream(PartFile, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                output.Seek(segment.Position, SeekOrigin.Begin);
                byte[] buffer = new byte[BufferSize];
                while (segment.End < 0 || segment.Position <= segment.End)
                {
                    Cancellation.ThrowIfCancellationRequested();
                    int want = segment.End < 0 ? buffer.Length : (int)Math.Min(buffer.Length, segment.End - segment.Position + 1);
                    int read = input.Read(buffer, 0, want);
                    if (read == 0)
                        break;
                    output.Write(buffer, 0, read);
                    segment.Received += read;
                    TaskManager.Throttle(read);
                    ReportProgress();
                }
            }
            if (segment.End >= 0 && segment.Position <= segment.End)
                throw new IOException("The server closed the connection before the end of the video file.");
        }

        /// <summary>Sends the request for bytes from..to (to -1: to the end; from 0 and to -1: no range).</summary>
        private static HttpWebResponse Open(string fileUrl, long from, long to)
        {
            HttpWebRequest request = ProtocolProviderFactory.CreateRequest(fileUrl);
            if (to >= 0)
                request.AddRange(from, to);
            else if (from > 0)
                request.AddRange(from);
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            if ((from > 0 || to >= 0) && response.StatusCode != HttpStatusCode.PartialContent)
            {
                response.Close();
                throw new VideoServerException("The video server does not send parts of " + fileUrl);
            }
            return response;
        }

        /// <summary>Updates Progress and Eta from the segments.</summary>
        private void ReportProgress()
        {
            long received = Segments.Sum(s => s.Received);
            if (Size <= 0)
                return;
            Progress = Math.Min(100.0, received * 100.0 / Size);
            double seconds = runClock.Elapsed.TotalSeconds;
            long thisRun = received - receivedAtStart;
            if (thisRun > 0 && seconds > 0)
                Eta = TimeSpan.FromSeconds((Size - received) * seconds / thisRun);
        }
    }
}
