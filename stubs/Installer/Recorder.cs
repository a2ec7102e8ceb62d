// Stands in for the programs that the extension installer starts: regsvr32 (COM DLL registration),
// regasm (.NET assembly COM registration) and chrome (the Chrome browser). Built once per name
// (regsvr32.exe, regasm.exe, chrome.exe), it does nothing but append one line, its own name and the
// arguments it got, to a record file, so that a run can be read back. The record file is named by
// the environment variable TELMELIN_STANDIN_LOG, else standin-calls.log in the working folder.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace StandIns
{
    /// <summary>
    /// Appends the command line to the record file.
    /// </summary>
    static class Recorder
    {
        static int Main(string[] args)
        {
            var file = Environment.GetEnvironmentVariable("TELMELIN_STANDIN_LOG");
            if (String.IsNullOrEmpty(file))
                file = Path.Combine(Environment.CurrentDirectory, "standin-calls.log");
            var words = new[] { Assembly.GetEntryAssembly().GetName().Name }
                .Concat(args.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a));
            var line = Encoding.UTF8.GetBytes(String.Join(" ", words) + "\n");
            // Several of these may run at once (the installer does not wait for chrome): a lock on
            // the file keeps their lines whole.
            using (var stream = new FileStream(file, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
            {
                for (int tries = 0; ; tries++)
                {
                    try
                    {
                        stream.Lock(0, Int32.MaxValue);
                        break;
                    }
                    catch (IOException) when (tries < 200)
                    {
                        Thread.Sleep(25);
                    }
                }
                stream.Seek(0, SeekOrigin.End);
                stream.Write(line, 0, line.Length);
                stream.Flush();
                stream.Unlock(0, Int32.MaxValue);
            }
            return 0;
        }
    }
}
