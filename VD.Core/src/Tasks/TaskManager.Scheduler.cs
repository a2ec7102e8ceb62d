using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using VD.Core.Settings;

namespace VD.Core.Tasks
{
    /// <summary>
    /// The scheduler: it starts waiting tasks in priority order, at most MaxConcurentDownloads
    /// downloads (0: no limit) and MaxConcurentConversions other tasks at once, within the
    /// download and conversion schedulers' windows, and acts on the settings for the end of the
    /// scheduled work. Downloads share the MaxDownloadSpeedLimit (KB/s; 0: no limit).
    /// </summary>
    public partial class TaskManager
    {
        private static readonly object throttleLock = new object();
        private static readonly Stopwatch throttleClock = Stopwatch.StartNew();
        private static double throttleWindowStart;
        private static long throttleBytes;

        private readonly AutoResetEvent wakeEvent = new AutoResetEvent(false);
        private Thread schedulerThread;
        private volatile bool schedulerStopped;
        private bool scheduledWorkStarted;

        /// <summary>The scheduler's clock (tests put in their own time).</summary>
        internal Func<DateTime> Clock { get; set; } = () => DateTime.Now;

        /// <summary>
        /// Holds back the caller until the bytes just received fit into the speed limit, which
        /// is shared by every download running.
        /// </summary>
        internal static void Throttle(int bytes)
        {
            int limit = ApplicationSettings.Instance.MaxDownloadSpeedLimit;
            if (limit <= 0) return;
            double wait;
            lock (throttleLock)
            {
                double now = throttleClock.Elapsed.TotalSeconds;
                if (now - throttleWindowStart > 1)
                {
                    // The new window keeps the bytes counted but not yet waited for (by any connection).
                    throttleBytes = Math.Max(0, throttleBytes - (long)((now - throttleWindowStart) * limit * 1024));
                    throttleWindowStart = now;
                }
                throttleBytes += bytes;
                wait = throttleWindowStart + throttleBytes / (limit * 1024.0) - now;
            }
            if (wait > 0)
                Thread.Sleep(TimeSpan.FromSeconds(wait));
        }

        /// <summary>True when t lies in from..to (nulls: start and end of the day; a range may pass midnight).</summary>
        internal static bool InTimeRange(TimeSpan t, TimeSpan? from, TimeSpan? to)
        {
            TimeSpan start = from ?? TimeSpan.Zero;
            TimeSpan end = to ?? TimeSpan.FromDays(1);
            if (start == end) return true;
            return start < end ? t >= start && t < end : t >= start || t < end;
        }

        private void StartScheduler()
        {
            schedulerThread = new Thread(SchedulerLoop) { IsBackground = true, Name = "TaskManager scheduler" };
            schedulerThread.Start();
        }

        private void StopScheduler()
        {
            schedulerStopped = true;
            wakeEvent.Set();
            schedulerThread.Join(5000);
        }

        /// <summary>Makes the scheduler look at the tasks now.</summary>
        private void Wake()
        {
            wakeEvent.Set();
        }

        private void SchedulerLoop()
        {
            while (!schedulerStopped)
            {
                try
                {
                    Schedule();
                }
                catch (Exception ex)
                {
                    logger.DebugException("Scheduler", ex);
                }
                wakeEvent.WaitOne(500);
            }
        }

        /// <summary>One pass over the queue.</summary>
        private void Schedule()
        {
            ApplicationSettings s = ApplicationSettings.Instance;
            DateTime now = Clock();
            bool downloadWindow = IsInWindow(now, s.DownloadOnWeekdays, s.ScheduledWeekdaysDownloadsFrom, s.ScheduledWeekdaysDownloadsTo,
                s.DownloadOnWeekends, s.ScheduledWeekendsDownloadsFrom, s.ScheduledWeekendsDownloadsTo,
                s.DownloadWhenPCIdle, s.DownloadWhenPCIdleDelay, s.DownloadWhenACPluggedIn);
            bool conversionWindow = IsInWindow(now, s.ConversionOnWeekdays, s.ScheduledWeekdaysConversionFrom, s.ScheduledWeekdaysConversionTo,
                s.ConversionOnWeekends, s.ScheduledWeekendsConversionFrom, s.ScheduledWeekendsConversionTo,
                s.ConversionWhenPCIdle, s.ConversionWhenPCIdleDelay, s.ConversionWhenACPluggedIn);
            // Start/stop: running scheduled tasks stop when the window closes.
            bool startStop = s.SchedulerType == SchedulerTypes.StartStop;
            int maxDownloads = s.MaxConcurentDownloads > 0 ? s.MaxConcurentDownloads : int.MaxValue;
            int maxConversions = Math.Max(1, s.MaxConcurentConversions);

            Task[] tasks = Snapshot();
            int downloads = tasks.Count(t => t.CanDownload && t.IsRunning);
            int conversions = tasks.Count(t => !t.CanDownload && t.IsRunning);
            bool scheduledPending = false;
            foreach (Task task in tasks)
            {
                bool download = task.CanDownload;
                bool scheduled = !task.IgnoreSchedule && (download ? s.EnableDownloadScheduler : s.EnableConversionScheduler);
                bool inWindow = download ? downloadWindow : conversionWindow;
                if (task.IsRunning)
                {
                    if (scheduled && !inWindow && startStop)
                        task.Stop(TaskStatus.WaitingInSchedule);
                    else if (scheduled)
                        scheduledPending = true;
                    continue;
                }
                if (task.Status != TaskStatus.Waiting && task.Status != TaskStatus.WaitingInSchedule && task.Status != TaskStatus.New)
                    continue;
                if (scheduled && !inWindow)
                {
                    task.Status = TaskStatus.WaitingInSchedule;
                    continue;
                }
                if (task.Status != TaskStatus.Waiting)
                    task.Status = TaskStatus.Waiting;
                if (scheduled)
                    scheduledPending = true;
                if (suspendCount > 0 || (download ? downloads >= maxDownloads : conversions >= maxConversions))
                    continue;
                if (download) downloads++; else conversions++;
                if (scheduled) scheduledWorkStarted = true;
                task.Start();
            }
            if (scheduledWorkStarted && !scheduledPending)
            {
                scheduledWorkStarted = false;
                OnScheduledWorkFinished(s, now);
            }
        }

        /// <summary>
        /// True when the scheduler lets its tasks run at now: within the day's window (when
        /// weekdays or weekends are chosen), after the PC has been idle for idleDelay minutes
        /// (when asked), and on AC power (when asked).
        /// </summary>
        private bool IsInWindow(DateTime now, bool weekdays, TimeSpan? weekdaysFrom, TimeSpan? weekdaysTo,
            bool weekends, TimeSpan? weekendsFrom, TimeSpan? weekendsTo, bool whenIdle, int? idleDelay, bool whenAC)
        {
            bool weekend = now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday;
            bool timeOk = !weekdays && !weekends
                || (weekend ? weekends && InTimeRange(now.TimeOfDay, weekendsFrom, weekendsTo)
                            : weekdays && InTimeRange(now.TimeOfDay, weekdaysFrom, weekdaysTo));
            IMachineState machine = MachineState;
            bool idleOk = !whenIdle || (machine != null && machine.IdleTime >= TimeSpan.FromMinutes(idleDelay ?? 0));
            bool acOk = !whenAC || (machine != null && machine.IsOnACPower);
            return timeOk && idleOk && acOk;
        }

        /// <summary>Runs the chosen program, then shuts the PC down when asked and within the shutdown window.</summary>
        private void OnScheduledWorkFinished(ApplicationSettings s, DateTime now)
        {
            logger.Trace("Scheduled work finished");
            if (s.RunProgramWhenSchedulerFinished && !string.IsNullOrEmpty(s.ProgramWhenSchedulerFinished))
            {
                try
                {
                    Process.Start(s.ProgramWhenSchedulerFinished);
                }
                catch (Exception ex)
                {
                    logger.DebugException("Unable to run " + s.ProgramWhenSchedulerFinished, ex);
                }
            }
            if (s.ShutdownWhenSchedulerFinished
                && InTimeRange(now.TimeOfDay, s.ShutdownWhenSchedulerFinishedFrom, s.ShutdownWhenSchedulerFinishedTo))
            {
                IMachineState machine = MachineState;
                if (machine == null)
                {
                    logger.Trace("No machine state to shut down with");
                    return;
                }
                Save();
                machine.Shutdown();
            }
        }
    }
}
