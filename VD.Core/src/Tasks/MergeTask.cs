using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace VD.Core.Tasks
{
    /// <summary>
    /// Downloads the videos of several pages into TargetFolder and joins them into one file,
    /// SpecifiedTargetFile, with OutputProfile. Its Run (MergeTask.Work.cs) calls Callback
    /// once per processed part and stops when the callback returns true.
    /// </summary>
    public partial class MergeTask : Task
    {
        /// <summary>For XML loading.</summary>
        public MergeTask()
        {
            Urls = new List<string>();
        }

        /// <summary>A merge of the videos of urls into mergeFile.</summary>
        public MergeTask(IList<string> urls, string mergeFile, string targetDir, VideoConversionProfile profile,
            Func<bool, Exception, bool> callback)
        {
            Urls = new List<string>(urls);
            SpecifiedTargetFile = mergeFile;
            TargetFolder = targetDir;
            OutputProfile = profile;
            Callback = callback;
            Caption = Path.GetFileNameWithoutExtension(mergeFile);
        }

        /// <summary>The watch pages of the parts, in order.</summary>
        public List<string> Urls { get; set; }

        /// <summary>The folder for the downloaded parts.</summary>
        public string TargetFolder { get; set; }

        /// <summary>
        /// Called after each part with (processing succeeded, error); returning true cancels
        /// the merge. Not persisted.
        /// </summary>
        [XmlIgnore]
        public Func<bool, Exception, bool> Callback { get; set; }
    }
}
