using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace VD.Core.DVDBurning
{
    /// <summary>
    /// Runs the command-line tools the burner uses (ffprobe, ffmpeg, dvdauthor, genisoimage, the recorder).
    /// A tool shipped beside the program is preferred; otherwise it is looked up through PATH.
    /// </summary>
    internal static class DvdTools
    {
        /// <summary>
        /// The path to run for a tool name such as "ffmpeg".
        /// </summary>
        public static string Locate(string tool)
        {
            string local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, tool + ".exe");
            return File.Exists(local) ? local : tool;
        }

        /// <summary>
        /// Runs a tool and waits for it. Returns the exit code; output holds stdout followed by stderr.
        /// started, when given, receives the process (so that a caller can kill it).
        /// </summary>
        public static int Run(string fileName, string arguments, out string output, Action<Process> started = null)
        {
            var info = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(info))
            {
                if (started != null)
                {
                    started(process);
                }
                string error = null;
                var errorReader = new Thread(() => error = process.StandardError.ReadToEnd());
                errorReader.Start();
                string stdout = process.StandardOutput.ReadToEnd();
                errorReader.Join();
                process.WaitForExit();
                output = stdout + error;
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Quotes one command-line argument.
        /// </summary>
        public static string Quote(string argument)
        {
            return "\"" + argument.Replace("\"", "\\\"") + "\"";
        }
    }
}
