using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using NLog;

namespace VD.Core.DVDBurning
{
    /// <summary>
    /// A video file in the burn list. Its length is measured with ffprobe in the background when VideoLength is
    /// first read; VideoLengthEvaluated then tells the result on the context that created the item (the UI thread).
    /// </summary>
    public class BurnItem
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The file extensions (with the leading dot, compared case-insensitively) that can be put on a disc.
        /// </summary>
        public static readonly ICollection<string> SupportedVideoFileExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".avi", ".flv", ".mp4", ".m4v", ".mov", ".mpg", ".mpeg", ".vob", ".wmv", ".mkv", ".webm", ".3gp", ".asf", ".ts"
        };

        private readonly SynchronizationContext context;
        private int evaluationStarted;
        private double videoLength;

        public BurnItem(string fileName)
        {
            this.FileName = fileName;
            this.context = SynchronizationContext.Current;
        }

        /// <summary>
        /// Raised once the length has been measured (EveluatedLength 0 when it could not be read).
        /// </summary>
        public event EventHandler<VideoLengthEvaluatedEventArgs> VideoLengthEvaluated;

        public string FileName { get; private set; }

        /// <summary>
        /// The position of the item on the disc.
        /// </summary>
        public int OrderIndex { get; set; }

        /// <summary>
        /// The length in seconds; 0 until it has been measured. The first read starts the measurement.
        /// </summary>
        public double VideoLength
        {
            get
            {
                if (Interlocked.Exchange(ref this.evaluationStarted, 1) == 0)
                {
                    ThreadPool.QueueUserWorkItem(state => this.Evaluate());
                }
                return this.videoLength;
            }
        }

        /// <summary>
        /// Measures a video file's length in seconds with ffprobe; 0 when it cannot be read.
        /// </summary>
        internal static double MeasureLength(string fileName)
        {
            string output;
            try
            {
                int exitCode = DvdTools.Run(DvdTools.Locate("ffprobe"),
                    "-v error -show_entries format=duration -of default=noprint_wrappers=1:nokey=1 " + DvdTools.Quote(fileName),
                    out output);
                double length;
                if (exitCode == 0 && double.TryParse(output.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out length) && length > 0)
                {
                    return length;
                }
            }
            catch (Exception ex)
            {
                logger.TraceException("MeasureLength", ex);
            }
            return 0;
        }

        private void Evaluate()
        {
            this.videoLength = MeasureLength(this.FileName);
            logger.Trace("VideoLength " + this.FileName + " = " + this.videoLength.ToString(CultureInfo.InvariantCulture));
            var args = new VideoLengthEvaluatedEventArgs(this.videoLength);
            if (this.context != null)
            {
                this.context.Post(state => this.OnVideoLengthEvaluated(args), null);
            }
            else
            {
                this.OnVideoLengthEvaluated(args);
            }
        }

        private void OnVideoLengthEvaluated(VideoLengthEvaluatedEventArgs args)
        {
            EventHandler<VideoLengthEvaluatedEventArgs> handler = this.VideoLengthEvaluated;
            if (handler != null)
            {
                handler(this, args);
            }
        }
    }
}
