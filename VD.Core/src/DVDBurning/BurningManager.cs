using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using NLog;

namespace VD.Core.DVDBurning
{
    /// <summary>
    /// Lists the recorders and their media, and writes disc images to them. The recorders are reached through the
    /// recorder program named by TELMELIN_RECORDER (default: Recorder.exe beside the program); the image
    /// pseudo-device (drive letter '_') is always listed last.
    /// </summary>
    public class BurningManager
    {
        /// <summary>
        /// The capacity offered for an image file (a single-layer DVD).
        /// </summary>
        public const long ImageCapacity = 4692251770;

        private static Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly object instanceLock = new object();
        private static BurningManager instance;

        private BurningManager()
        {
        }

        public static BurningManager Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new BurningManager();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// The recorders, followed by the image pseudo-device.
        /// </summary>
        public IEnumerable<BurningDevice> BurningDevices
        {
            get
            {
                var devices = new List<BurningDevice>();
                string output;
                if (File.Exists(RecorderProgram) && RunRecorder("list", out output))
                {
                    foreach (string line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] fields = line.Split('\t');
                        if (fields.Length == 3 && fields[1].Length > 0)
                        {
                            devices.Add(new BurningDevice(fields[0], fields[1][0], fields[2]));
                        }
                    }
                }
                devices.Add(new BurningDevice(string.Empty, '_', "Image file (ISO)"));
                return devices;
            }
        }

        /// <summary>
        /// Reads the media in a recorder: free and used bytes, whether a DVD-Video disc can be written on it, and
        /// the sessions and tracks already on it. An empty id is the image pseudo-device.
        /// </summary>
        public void GetMediaCapacity(string uniqueRecorderId, out long free, out long used, out bool isCompatible, out int sessions, out int tracks)
        {
            free = ImageCapacity;
            used = 0;
            isCompatible = true;
            sessions = 0;
            tracks = 0;
            if (string.IsNullOrEmpty(uniqueRecorderId))
            {
                return;
            }

            string output;
            if (!RunRecorder("capacity " + DvdTools.Quote(uniqueRecorderId), out output))
            {
                throw new IOException("The recorder " + uniqueRecorderId + " cannot be read: " + output.Trim());
            }
            string[] fields = output.Trim().Split(' ');
            free = long.Parse(fields[0], CultureInfo.InvariantCulture);
            used = long.Parse(fields[1], CultureInfo.InvariantCulture);
            isCompatible = bool.Parse(fields[2]);
            sessions = int.Parse(fields[3], CultureInfo.InvariantCulture);
            tracks = int.Parse(fields[4], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Burns a disc image onto the media in a recorder.
        /// </summary>
        internal void WriteDisc(string uniqueRecorderId, string imageFile)
        {
            string output;
            if (!RunRecorder("burn " + DvdTools.Quote(uniqueRecorderId) + " " + DvdTools.Quote(imageFile), out output))
            {
                throw new IOException("Burning failed: " + output.Trim());
            }
            logger.Trace("WriteDisc " + output.Trim());
        }

        private static string RecorderProgram
        {
            get
            {
                string program = Environment.GetEnvironmentVariable("TELMELIN_RECORDER");
                return string.IsNullOrEmpty(program) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Recorder.exe") : program;
            }
        }

        private static bool RunRecorder(string arguments, out string output)
        {
            try
            {
                return DvdTools.Run(RecorderProgram, arguments, out output) == 0;
            }
            catch (Exception ex)
            {
                logger.TraceException("RunRecorder " + arguments, ex);
                output = ex.Message;
                return false;
            }
        }
    }
}
