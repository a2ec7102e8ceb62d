using System;

namespace VD.Core.Tasks
{
    /// <summary>
    /// The state of this PC that the schedulers ask for, and its shutdown.
    /// </summary>
    public interface IMachineState
    {
        /// <summary>The time since the user's last keyboard or mouse input.</summary>
        TimeSpan IdleTime { get; }

        /// <summary>True when the PC runs on mains power.</summary>
        bool IsOnACPower { get; }

        /// <summary>Shuts the PC down.</summary>
        void Shutdown();
    }
}
