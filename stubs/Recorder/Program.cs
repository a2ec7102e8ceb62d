// Stand-in for a DVD recorder device and the system's burning API: it lists the drives, reports the media in each
// drive (free/used bytes, whether a DVD-Video disc can be written, sessions and tracks already on it) and "burns" a
// disc image by copying it into the drive's folder, after which the media is full and closed.
// Configuration: the XML file named by TELMELIN_RECORDER_CONFIG, else recorder.xml beside Recorder.exe.
// Usage: Recorder list | Recorder capacity <id> | Recorder burn <id> <image.iso>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Recorder
{
    /// <summary>
    /// The recorder configuration and media state, kept in one XML file.
    /// </summary>
    public class RecorderConfig
    {
        [XmlElement("Drive")]
        public List<Drive> Drives = new List<Drive>();
    }

    /// <summary>
    /// One drive and the media in it.
    /// </summary>
    public class Drive
    {
        [XmlAttribute] public string Id;
        [XmlAttribute] public string Letter;
        [XmlAttribute] public string Description;
        [XmlAttribute] public long Free;
        [XmlAttribute] public long Used;
        [XmlAttribute] public bool Compatible;
        [XmlAttribute] public int Sessions;
        [XmlAttribute] public int Tracks;
        [XmlAttribute] public string Folder;
    }

    /// <summary>
    /// Command line of the stand-in recorder.
    /// </summary>
    public static class Program
    {
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(RecorderConfig));

        public static int Main(string[] args)
        {
            string configFile = Environment.GetEnvironmentVariable("TELMELIN_RECORDER_CONFIG");
            if (string.IsNullOrEmpty(configFile))
            {
                configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "recorder.xml");
            }

            RecorderConfig config;
            using (var stream = File.OpenRead(configFile))
            {
                config = (RecorderConfig)serializer.Deserialize(stream);
            }

            string verb = args.Length > 0 ? args[0] : string.Empty;
            if (verb == "list")
            {
                foreach (Drive d in config.Drives)
                {
                    Console.WriteLine("{0}\t{1}\t{2}", d.Id, d.Letter, d.Description);
                }
                return 0;
            }

            Drive drive = args.Length > 1 ? config.Drives.FirstOrDefault(d => d.Id == args[1]) : null;
            if (drive == null)
            {
                Console.Error.WriteLine("No such recorder.");
                return 2;
            }

            if (verb == "capacity")
            {
                Console.WriteLine("{0} {1} {2} {3} {4}", drive.Free, drive.Used, drive.Compatible, drive.Sessions, drive.Tracks);
                return 0;
            }

            if (verb == "burn" && args.Length > 2)
            {
                long size = new FileInfo(args[2]).Length;
                if (drive.Used > 0 && !drive.Compatible)
                {
                    Console.Error.WriteLine("The disc in drive {0}: is not blank.", drive.Letter);
                    return 3;
                }
                if (size > drive.Free)
                {
                    Console.Error.WriteLine("The image does not fit on the disc in drive {0}:.", drive.Letter);
                    return 4;
                }

                string folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configFile)), drive.Folder);
                Directory.CreateDirectory(folder);
                string name = Path.GetFileNameWithoutExtension(args[2]);
                string target = Path.Combine(folder, name + ".iso");
                for (int i = 2; File.Exists(target); i++)
                {
                    target = Path.Combine(folder, name + "-" + i + ".iso");
                }
                File.Copy(args[2], target);

                drive.Used += size;
                drive.Free = 0;
                drive.Compatible = false;
                drive.Sessions = 1;
                drive.Tracks = 1;
                using (var stream = File.Create(configFile))
                {
                    serializer.Serialize(stream, config);
                }
                Console.WriteLine(target);
                return 0;
            }

            Console.Error.WriteLine("Usage: Recorder list | capacity <id> | burn <id> <image.iso>");
            return 1;
        }
    }
}
