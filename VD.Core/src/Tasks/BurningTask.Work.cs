using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VD.Core.DVDBurning;

namespace VD.Core.Tasks
{
    /// <summary>
    /// The burning task's work: the files become a DVD-Video image (see DiscAuthor), which is either kept as the
    /// image file asked for or burnt onto the media of a recorder.
    /// </summary>
    public partial class BurningTask
    {
        private bool imageStarted;

        /// <summary>For XML loading.</summary>
        public BurningTask()
        {
        }

        /// <summary>
        /// A disc titled discTitle from sourceFiles (in disc order) for device, or, when device is null, the image
        /// file imageFile.
        /// </summary>
        public BurningTask(string discTitle, IList<string> sourceFiles, BurningDevice device, string imageFile, VideoFormat format)
        {
            DiscTitle = discTitle;
            SourceFiles = new List<string>(sourceFiles);
            RecorderId = device == null ? null : device.UniqueRecorderId;
            SpecifiedTargetFile = device == null ? imageFile : null;
            Format = format;
            Caption = discTitle;
        }

        /// <summary>The disc title, also the image's volume id.</summary>
        public string DiscTitle { get; set; }

        /// <summary>The video files, in disc order.</summary>
        public List<string> SourceFiles { get; set; }

        /// <summary>The recorder to burn with; null when an image file is made.</summary>
        public string RecorderId { get; set; }

        /// <summary>PAL or NTSC.</summary>
        public VideoFormat Format { get; set; }

        /// <summary>Encodes, authors and makes the image, then burns it when a recorder was chosen.</summary>
        protected override void Run()
        {
            Status = TaskStatus.Processing;
            bool toDisc = !string.IsNullOrEmpty(RecorderId);
            var author = new DiscAuthor(DiscTitle, SourceFiles, Format);
            author.Progress = (percent, status) => Progress = toDisc ? percent * 0.9 : percent;
            using (Cancellation.Register(author.Cancel))
            {
                if (!toDisc)
                {
                    imageStarted = true;
                    author.MakeImage(SpecifiedTargetFile);
                    Size = new FileInfo(SpecifiedTargetFile).Length;
                    ResultFile = SpecifiedTargetFile;
                    return;
                }

                string folder = Path.Combine(Path.GetTempPath(), "TelmeLinDisc-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                try
                {
                    string name = new string(DiscTitle.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
                    string image = Path.Combine(folder, name + ".iso");
                    author.MakeImage(image);
                    Size = new FileInfo(image).Length;
                    Cancellation.ThrowIfCancellationRequested();
                    BurningManager.Instance.WriteDisc(RecorderId, image);
                }
                finally
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        /// <summary>Removes a partly written image file.</summary>
        protected override void OnCanceled()
        {
            if (imageStarted && File.Exists(SpecifiedTargetFile))
            {
                File.Delete(SpecifiedTargetFile);
            }
        }
    }
}
