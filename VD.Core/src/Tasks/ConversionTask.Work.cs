using System;
using System.Diagnostics;
using System.IO;
using VD.Core.VideoConversion;

namespace VD.Core.Tasks
{
    public abstract partial class Task
    {
        /// <summary>
        /// Converts source into output with profile through ffmpeg, showing the progress, the
        /// time left and, when done, the output's size and stream values. Stops when the task is
        /// cancelled, paused or stopped.
        /// </summary>
        protected void ConvertFile(string source, string output, VideoConversionProfile profile)
        {
            Status = TaskStatus.Converting;
            Progress = 0;
            Stopwatch clock = Stopwatch.StartNew();
            FfmpegConverter converter = new FfmpegConverter(percent =>
            {
                Progress = percent;
                if (percent > 0)
                    Eta = TimeSpan.FromSeconds(clock.Elapsed.TotalSeconds * (100 - percent) / percent);
            });
            using (Cancellation.Register(converter.Cancel))
                converter.Convert(source, output, profile);
            ShowOutput(output, profile);
        }

        /// <summary>Shows the size of the output file, its picture size and the profile's stream values.</summary>
        protected void ShowOutput(string output, VideoConversionProfile profile)
        {
            Size = new FileInfo(output).Length;
            int width, height;
            FfmpegConverter.ReadVideoSize(output, out width, out height);
            Width = width;
            Height = height;
            if (profile != null)
            {
                VideoBitrate = profile.VideoBitrate;
                AudioBitrate = profile.AudioBitrate;
                AudioCodec = profile.AudioCodec;
                SampleRate = profile.AudioSampleRate;
            }
        }

        /// <summary>
        /// Stops the task from within its own Run: Cancellation is signalled, and the task
        /// becomes Canceled when Run ends.
        /// </summary>
        protected void CancelFromRun()
        {
            statusAfterStop = TaskStatus.Canceled;
            cancellation.Cancel();
        }

        /// <summary>
        /// file with the profile's extension (file itself when the profile names no format).
        /// </summary>
        internal static string WithProfileExtension(string file, VideoConversionProfile profile)
        {
            return profile == null || string.IsNullOrEmpty(profile.FileFormat) ? file : Path.ChangeExtension(file, "." + profile.FileFormat.TrimStart('.'));
        }
    }

    public partial class ConversionTask
    {
        /// <summary>
        /// Converts OriginalFile with OutputProfile into SpecifiedTargetFile (given the profile's
        /// extension, since the profile may have been changed while the task waited), or, when
        /// none was given, into the profile's FileLocation or beside the source.
        /// </summary>
        protected override void Run()
        {
            string output = string.IsNullOrEmpty(SpecifiedTargetFile)
                ? FfmpegConverter.GetOutputFile(OriginalFile, OutputProfile)
                : WithProfileExtension(SpecifiedTargetFile, OutputProfile);
            ConvertFile(OriginalFile, output, OutputProfile);
            ResultFile = output;
        }
    }

    public partial class DownloadTask
    {
        /// <summary>
        /// Converts the downloaded file with OutputProfile into the target file with the
        /// profile's extension, under a free name.
        /// </summary>
        partial void ConvertDownloadedFile(string downloadedFile, ref string resultFile)
        {
            string output = TaskManager.GetUniqueFileName(WithProfileExtension(SpecifiedTargetFile, OutputProfile));
            ConvertFile(downloadedFile, output, OutputProfile);
            resultFile = output;
        }
    }
}
