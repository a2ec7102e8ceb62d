// Stand-in for the PC's idle time, AC power and shutdown, which the schedulers ask Windows for
// (user32 GetLastInputInfo, kernel32 GetSystemPowerStatus, shutdown.exe). The state is plain
// properties; a shutdown is only recorded (in ShutdownRequests and in shutdown.log in the data
// folder), the PC keeps running.
using System;
using System.IO;
using System.Threading;
using VD.Core.Settings;
using VD.Core.Tasks;

namespace MachineState
{
    /// <summary>
    /// A PC whose idle time and power source are set by its user (a test or a try-out).
    /// </summary>
    public class StandInMachineState : IMachineState
    {
        private int shutdownRequests;

        /// <summary>Starts on AC power, just used.</summary>
        public StandInMachineState()
        {
            IsOnACPower = true;
        }

        /// <summary>The time since the last input, as set.</summary>
        public TimeSpan IdleTime { get; set; }

        /// <summary>The power source, as set.</summary>
        public bool IsOnACPower { get; set; }

        /// <summary>How many times a shutdown was asked for.</summary>
        public int ShutdownRequests
        {
            get { return shutdownRequests; }
        }

        /// <summary>Records the shutdown instead of doing it.</summary>
        public void Shutdown()
        {
            Interlocked.Increment(ref shutdownRequests);
            Directory.CreateDirectory(ApplicationSettings.DataFolder);
            File.AppendAllText(Path.Combine(ApplicationSettings.DataFolder, "shutdown.log"), DateTime.Now.ToString("s") + " shutdown\n");
        }
    }
}
