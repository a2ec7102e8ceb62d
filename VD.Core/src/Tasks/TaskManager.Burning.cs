using System.Collections.Generic;
using VD.Core.DVDBurning;

namespace VD.Core.Tasks
{
    public partial class TaskManager
    {
        /// <summary>
        /// Queues a DVD-Video disc titled discTitle from sourceFiles (in disc order), burnt with device, or, when
        /// device is null, written to the image file imageFile.
        /// </summary>
        public BurningTask AddBurningTask(string discTitle, IList<string> sourceFiles, BurningDevice device, string imageFile, VideoFormat format)
        {
            BurningTask task = new BurningTask(discTitle, sourceFiles, device, imageFile, format);
            Add(task);
            return task;
        }
    }
}
