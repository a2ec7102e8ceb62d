namespace VD.Core.Tasks
{
    /// <summary>
    /// Where a task is in its life.
    /// </summary>
    public enum TaskStatus
    {
        /// <summary>Created, not yet looked at by the scheduler.</summary>
        New,
        /// <summary>Queued; starts when a slot is free.</summary>
        Waiting,
        /// <summary>Queued; waits for its scheduler's window (time, PC idle, AC power).</summary>
        WaitingInSchedule,
        /// <summary>Reading the video page.</summary>
        GettingInfo,
        /// <summary>Transferring the video file.</summary>
        Downloading,
        /// <summary>Converting (or merging) with the output profile.</summary>
        Converting,
        /// <summary>Other work (burning a disc, making an image).</summary>
        Processing,
        /// <summary>Stopped by the user; resumes on request.</summary>
        Paused,
        /// <summary>Finished; ResultFile holds the output.</summary>
        Done,
        /// <summary>Failed; LastError holds the reason.</summary>
        Error,
        /// <summary>Cancelled by the user.</summary>
        Canceled
    }
}
