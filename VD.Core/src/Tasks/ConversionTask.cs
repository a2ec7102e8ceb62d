using System.IO;

namespace VD.Core.Tasks
{
    /// <summary>
    /// Converts OriginalFile with OutputProfile into SpecifiedTargetFile (or, when that is
    /// null, a name the conversion chooses). Its Run is in ConversionTask.Work.cs.
    /// </summary>
    public partial class ConversionTask : Task
    {
        /// <summary>For XML loading.</summary>
        public ConversionTask()
        {
        }

        /// <summary>A conversion of sourceFile into outputFile (may be null) with profile.</summary>
        public ConversionTask(string sourceFile, string outputFile, VideoConversionProfile profile)
        {
            OriginalFile = sourceFile;
            SpecifiedTargetFile = outputFile;
            OutputProfile = profile;
            Caption = Path.GetFileNameWithoutExtension(sourceFile);
        }

        /// <summary>The file to convert.</summary>
        public string OriginalFile { get; set; }
    }
}
