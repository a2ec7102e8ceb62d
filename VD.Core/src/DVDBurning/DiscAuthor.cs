using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NLog;

namespace VD.Core.DVDBurning
{
    /// <summary>
    /// Makes a DVD-Video ISO image from video files: each file is encoded to DVD MPEG-2 (ffmpeg -target
    /// pal-dvd/ntsc-dvd) and becomes one title, played in order; dvdauthor builds VIDEO_TS and genisoimage the
    /// image, with the disc title as volume id.
    /// </summary>
    internal class DiscAuthor
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private readonly string title;
        private readonly IList<string> sourceFiles;
        private readonly VideoFormat format;
        private Process currentProcess;
        private volatile bool cancelled;

        public DiscAuthor(string title, IList<string> sourceFiles, VideoFormat format)
        {
            this.title = title;
            this.sourceFiles = sourceFiles;
            this.format = format;
        }

        /// <summary>
        /// Told the percentage done and what is being done.
        /// </summary>
        public Action<double, string> Progress { get; set; }

        /// <summary>
        /// Stops the running tool; MakeImage then throws OperationCanceledException.
        /// </summary>
        public void Cancel()
        {
            this.cancelled = true;
            try
            {
                Process process = this.currentProcess;
                if (process != null && !process.HasExited)
                {
                    process.Kill();
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Writes the DVD-Video image to imageFile.
        /// </summary>
        public void MakeImage(string imageFile)
        {
            string workFolder = Path.Combine(Path.GetTempPath(), "TelmeLinBurn-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workFolder);
            try
            {
                string target = this.format == VideoFormat.PAL ? "pal-dvd" : "ntsc-dvd";
                var titles = new List<XElement>();
                for (int i = 0; i < this.sourceFiles.Count; i++)
                {
                    this.Report(80.0 * i / this.sourceFiles.Count, "Encoding " + Path.GetFileName(this.sourceFiles[i]));
                    string mpeg = Path.Combine(workFolder, "title" + i + ".mpg");
                    this.RunTool("ffmpeg", "-nostdin -y -i " + DvdTools.Quote(this.sourceFiles[i]) + " -target " + target + " " + DvdTools.Quote(mpeg));
                    var pgc = new XElement("pgc", new XElement("vob", new XAttribute("file", mpeg)));
                    if (i < this.sourceFiles.Count - 1)
                    {
                        pgc.Add(new XElement("post", "jump title " + (i + 2) + ";"));
                    }
                    titles.Add(pgc);
                }

                this.Report(80, "Authoring");
                string videoFolder = Path.Combine(workFolder, "dvd");
                string formatName = this.format.ToString().ToLowerInvariant();
                var project = new XElement("dvdauthor",
                    new XAttribute("dest", videoFolder),
                    new XAttribute("format", formatName),
                    new XElement("vmgm"),
                    new XElement("titleset",
                        new XElement("titles", new XElement("video", new XAttribute("format", formatName)), titles)));
                string projectFile = Path.Combine(workFolder, "dvd.xml");
                project.Save(projectFile);
                this.RunTool("dvdauthor", "-x " + DvdTools.Quote(projectFile));

                this.Report(90, "Making the image");
                string volumeId = this.title.Length > 32 ? this.title.Substring(0, 32) : this.title;
                this.RunTool("genisoimage", "-quiet -dvd-video -V " + DvdTools.Quote(volumeId) + " -o " + DvdTools.Quote(imageFile) + " " + DvdTools.Quote(videoFolder));
                this.Report(100, "Image ready");
            }
            finally
            {
                try
                {
                    Directory.Delete(workFolder, true);
                }
                catch (IOException ex)
                {
                    logger.TraceException("MakeImage cleanup", ex);
                }
            }
        }

        private void Report(double percent, string status)
        {
            logger.Trace(status);
            Action<double, string> progress = this.Progress;
            if (progress != null)
            {
                progress(percent, status);
            }
        }

        private void RunTool(string tool, string arguments)
        {
            if (this.cancelled)
            {
                throw new OperationCanceledException();
            }
            string output;
            int exitCode = DvdTools.Run(DvdTools.Locate(tool), arguments, out output, process => this.currentProcess = process);
            this.currentProcess = null;
            if (this.cancelled)
            {
                throw new OperationCanceledException();
            }
            if (exitCode != 0)
            {
                string[] lines = output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                throw new IOException(tool + " failed (" + exitCode + "): " + string.Join("\n", lines.Skip(Math.Max(0, lines.Length - 5))));
            }
        }
    }
}
