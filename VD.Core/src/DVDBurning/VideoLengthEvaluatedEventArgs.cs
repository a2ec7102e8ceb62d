using System;

namespace VD.Core.DVDBurning
{
    /// <summary>
    /// Carries the length, in seconds, measured for a burn item (0 when it could not be measured).
    /// </summary>
    public class VideoLengthEvaluatedEventArgs : EventArgs
    {
        public VideoLengthEvaluatedEventArgs(double eveluatedLength)
        {
            this.EveluatedLength = eveluatedLength;
        }

        /// <summary>
        /// The measured length in seconds; 0 means the file's length could not be read.
        /// </summary>
        public double EveluatedLength { get; private set; }
    }
}
