using System;
using System.Collections.Generic;
using System.IO;
using VD.Core.Common;
using VD.Core.ErrorManagement;
using VD.Core.Video;
using VD.Core.VideoConversion;

namespace VD.Core.Tasks
{
    public partial class MergeTask
    {
        /// <summary>
        /// Downloads the video of each page into TargetFolder (one download task per part, run
        /// here), calling Callback after each part with its outcome, and joins the downloaded
        /// parts in order into SpecifiedTargetFile (with the profile's extension, under a free
        /// name) through ffmpeg. A failed part is left out; a true from Callback cancels the merge.
        /// </summary>
        protected override void Run()
        {
            Status = TaskStatus.Downloading;
            var parts = new List<string>();
            Exception lastFailure = null;
            for (int i = 0; i < Urls.Count; i++)
            {
                Exception failure = null;
                try
                {
                    parts.Add(DownloadPart(Urls[i]));
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    failure = lastFailure = ex;
                }
                Progress = 50.0 * (i + 1) / Urls.Count;
                Status = TaskStatus.Downloading;
                if (Callback != null && Callback(failure == null, failure))
                {
                    CancelFromRun();
                }
                Cancellation.ThrowIfCancellationRequested();
            }
            if (parts.Count == 0)
                throw new VideoServerException("No part of the merge could be downloaded.", lastFailure);

            Status = TaskStatus.Converting;
            string output = TaskManager.GetUniqueFileName(WithProfileExtension(SpecifiedTargetFile, OutputProfile));
            FfmpegConverter converter = new FfmpegConverter(null);
            using (Cancellation.Register(converter.Cancel))
                converter.Join(parts, output, OutputProfile, i => Progress = 50 + 50.0 * (i + 1) / (parts.Count + 1));
            ShowOutput(output, OutputProfile);
            ResultFile = output;
        }

        /// <summary>Downloads the video of one page into TargetFolder, named after its title; returns the file.</summary>
        private string DownloadPart(string url)
        {
            VideoDownloadHandler handler = url.GetHandlerByURL();
            if (handler == null)
                throw new VideoServerException("No video site handles " + url);
            BaseVideoDownloader downloader = (BaseVideoDownloader)Activator.CreateInstance(handler.Type);
            string file = TaskManager.GetUniqueFileName(Path.Combine(TargetFolder, downloader.GetVideoTitle(url).FormatFileName() + downloader.DefaultVideoExtension));
            DownloadTask part = new DownloadTask(url, file, 2, null, false);
            part.Execute(Cancellation);
            Cancellation.ThrowIfCancellationRequested();
            if (part.Status != TaskStatus.Done)
                throw part.LastError ?? new VideoServerException("Unable to download " + url);
            return part.ResultFile;
        }
    }
}
