/*
 * Builds and holds every output profile the converter offers, as one lazily created shared
 * instance. Construction makes the simple and device profiles in code through the Video helper,
 * copies the device ones into the advanced list, appends user profiles read from the XML file
 * whose identities are not yet taken, then resolves the favourite identities from the settings
 * into profile objects. Profile objects are shared by reference between the lists. SaveProfiles
 * writes back only advanced profiles that are not device profiles, and ActivateExtraProfiles grows
 * both built-in lists later, so its profiles are never saved.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using NLog;
using VD.Core.Settings;

[assembly: InternalsVisibleTo("Conversion.Tests")]

namespace VD.Core.VideoConversion
{
    /// <summary>
    /// Holds the output profiles: the simple built-in ones, the built-in device profiles
    /// (DefaultProfiles), the advanced list (device profiles and the user's own) and the
    /// favourites. User profiles persist in ConversionProfiles.xml in the data folder; favourites
    /// are read from <see cref="ApplicationSettings.FavoriteConversionProfiles"/> (identities).
    /// </summary>
    public class ConversionProfileManager
    {
        /// <summary>
        /// Static logger shared by all instances; used for the save trace and for unreadable-file
        /// messages.
        /// </summary>
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Guards creation of instance in Instance, so concurrent first calls build only one
        /// manager.
        /// </summary>
        private static readonly object syncRoot = new object();
        private static ConversionProfileManager instance;

        /// <summary>
        /// Name of the file in the data folder holding the user profiles.
        /// </summary>
        public const string ProfilesFileName = "ConversionProfiles.xml";

        /// <summary>
        /// Loads the built-in profiles, the user's profiles and the favourites.
        /// </summary>
        internal ConversionProfileManager()
        {
            // Built afresh on every construction, so each manager owns its profile objects; the
            // arguments follow Video's parameter order (identity, name, device, format, video
            // codec, video bitrate, width, height, audio codec, audio bitrate, quality).
            SimpleProfiles = new List<VideoConversionProfile>
            {
                Video("VideoFHD", "Video Full HD (1080p, MP4)", VideoConversionProfile.TargetDevices.PC, "mp4", "libx264", 5000, 0, 1080, "aac", 192, 2),
                Video("VideoHD", "Video HD (720p, MP4)", VideoConversionProfile.TargetDevices.PC, "mp4", "libx264", 2500, 0, 720, "aac", 160, 2),
                Video("VideoSD", "Video SD (480p, MP4)", VideoConversionProfile.TargetDevices.PC, "mp4", "libx264", 1000, 0, 480, "aac", 128, 1),
                Video("AudioMP3", "Audio only (MP3)", VideoConversionProfile.TargetDevices.Custom, "mp3", "none", 0, 0, 0, "libmp3lame", 192, 1)
            };
            // The editor starts from the first profile here whose TargetDevice matches its device;
            // for the PC device that is DefaultPC, because the PC-device extras are only appended
            // after it.
            DefaultProfiles = new List<VideoConversionProfile>
            {
                Video("DefaultCustom", "AVI (MPEG-4)", VideoConversionProfile.TargetDevices.Custom, "avi", "mpeg4", 1500, 0, 0, "libmp3lame", 128, 1),
                Video("DefaultPC", "PC (Windows Media)", VideoConversionProfile.TargetDevices.PC, "wmv", "wmv2", 1500, 0, 0, "wmav2", 128, 1),
                Video("DefaultTV", "TV (MPEG-2, PAL)", VideoConversionProfile.TargetDevices.TV, "mpg", "mpeg2video", 4000, 720, 576, "mp2", 192, 1),
                Video("Default3GP", "Mobile phone (3GP)", VideoConversionProfile.TargetDevices.Mobile3GP, "3gp", "h263", 256, 176, 144, "aac", 32, 0),
                Video("DefaultNokia", "Nokia (MP4)", VideoConversionProfile.TargetDevices.Nokia, "mp4", "mpeg4", 512, 320, 240, "aac", 96, 1),
                Video("DefaultIPod", "iPod (MP4)", VideoConversionProfile.TargetDevices.IPod, "mp4", "libx264", 768, 320, 240, "aac", 128, 1),
                Video("DefaultIPad", "iPad (MP4)", VideoConversionProfile.TargetDevices.IPad, "mp4", "libx264", 2000, 1024, 768, "aac", 160, 2),
                Video("DefaultPSP", "PSP (MP4)", VideoConversionProfile.TargetDevices.PSP, "mp4", "libx264", 768, 480, 272, "aac", 128, 1),
                Video("DefaultWii", "Wii (Motion JPEG)", VideoConversionProfile.TargetDevices.Wii, "avi", "mjpeg", 4000, 640, 480, "pcm_s16le", 0, 1),
                Video("DefaultZune", "Zune (WMV)", VideoConversionProfile.TargetDevices.Zune, "wmv", "wmv2", 768, 320, 240, "wmav2", 128, 1),
                Video("DefaultXBox360", "XBox 360 (MP4)", VideoConversionProfile.TargetDevices.XBox360, "mp4", "libx264", 3000, 1280, 720, "aac", 160, 2)
            };
            // A new list holding the same profile objects, so adding user profiles does not change
            // DefaultProfiles, and SaveProfiles can tell built-in entries apart with Contains.
            AdvancedProfiles = new List<VideoConversionProfile>(DefaultProfiles);
            // A saved profile whose identity matches a built-in or an earlier saved one is
            // dropped; for example, a stored "DefaultTV" never replaces the built-in TV profile.
            foreach (VideoConversionProfile profile in LoadUserProfiles())
            {
                if (!AdvancedProfiles.Any(p => p.Identity == profile.Identity))
                {
                    AdvancedProfiles.Add(profile);
                }
            }
            // Favourites are resolved only here, once; unknown identities are skipped silently and
            // repeats are added once, keeping the settings order.
            FavoritesProfiles = new ObservableCollection<VideoConversionProfile>();
            var favorites = ApplicationSettings.Instance.FavoriteConversionProfiles;
            if (favorites != null)
            {
                foreach (string identity in favorites)
                {
                    // Find looks in the simple profiles before the advanced ones, so a favourite
                    // can name either kind.
                    VideoConversionProfile profile = Find(identity);
                    if (profile != null && !FavoritesProfiles.Contains(profile))
                    {
                        FavoritesProfiles.Add(profile);
                    }
                }
            }
        }

        /// <summary>
        /// The one manager, created (and loaded) on first use.
        /// </summary>
        public static ConversionProfileManager Instance
        {
            get
            {
                // The lock is taken on every read, not only the first; the constructor runs inside
                // it, so the first caller waits for the settings and file reads.
                lock (syncRoot)
                {
                    if (instance == null)
                    {
                        instance = new ConversionProfileManager();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// The simple built-in profiles (identity "VideoFHD" and others).
        /// </summary>
        public IList<VideoConversionProfile> SimpleProfiles { get; private set; }

        /// <summary>
        /// The built-in device profiles; all of them are also in <see cref="AdvancedProfiles"/>.
        /// </summary>
        public IList<VideoConversionProfile> DefaultProfiles { get; private set; }

        /// <summary>
        /// The built-in device profiles and the user's profiles.
        /// </summary>
        public IList<VideoConversionProfile> AdvancedProfiles { get; private set; }

        /// <summary>
        /// The favourite profiles, in the user's order (live list, bound by the settings window).
        /// </summary>
        public ObservableCollection<VideoConversionProfile> FavoritesProfiles { get; private set; }

        /// <summary>
        /// Rebuilt on each use from ApplicationSettings.DataFolder, so it follows that folder if it
        /// changes.
        /// </summary>
        private static string ProfilesFile
        {
            get { return Path.Combine(ApplicationSettings.DataFolder, ProfilesFileName); }
        }

        /// <summary>
        /// Writes the user's profiles (the advanced ones that are not built in).
        /// </summary>
        public void SaveProfiles()
        {
            // Built-in profiles are excluded by Contains on DefaultProfiles, which also holds any
            // extras added by ActivateExtraProfiles.
            var userProfiles = AdvancedProfiles.Where(p => !DefaultProfiles.Contains(p)).ToList();
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(ApplicationSettings.DataFolder);
            // Writing to a side file first means that if serialization throws, the existing
            // profiles file is left untouched and only the temp file remains.
            string temp = ProfilesFile + ".tmp";
            using (var stream = File.Create(temp))
            {
                new XmlSerializer(typeof(List<VideoConversionProfile>)).Serialize(stream, userProfiles);
            }
            // File.Move fails when the target exists, so the old file is deleted just before the
            // move.
            if (File.Exists(ProfilesFile))
            {
                File.Delete(ProfilesFile);
            }
            File.Move(temp, ProfilesFile);
            logger.Trace("Saved {0} conversion profiles", userProfiles.Count);
        }

        /// <summary>
        /// Adds the profiles of the full version (WebM and Flash video) to the built-in device
        /// profiles and the advanced list. Calling it again adds nothing.
        /// </summary>
        public void ActivateExtraProfiles()
        {
            // New objects on each call; the identity check below is what makes repeat calls add
            // nothing.
            var extra = new[]
            {
                Video("ExtraWebM", "Web (WebM, VP8)", VideoConversionProfile.TargetDevices.PC, "webm", "libvpx", 1000, 0, 0, "libvorbis", 128, 1),
                Video("ExtraFLV", "Web (Flash video)", VideoConversionProfile.TargetDevices.PC, "flv", "flv", 800, 0, 0, "libmp3lame", 96, 1)
            };
            foreach (VideoConversionProfile profile in extra)
            {
                // Checked against DefaultProfiles only; a match skips adding to both lists, which
                // keeps them in step.
                if (!DefaultProfiles.Any(p => p.Identity == profile.Identity))
                {
                    DefaultProfiles.Add(profile);
                    AdvancedProfiles.Add(profile);
                }
            }
        }

        private VideoConversionProfile Find(string identity)
        {
            // Simple profiles win when both lists hold the identity; null when neither does.
            return SimpleProfiles.FirstOrDefault(p => p.Identity == identity) ?? AdvancedProfiles.FirstOrDefault(p => p.Identity == identity);
        }

        private static List<VideoConversionProfile> LoadUserProfiles()
        {
            // A missing file simply means no user profiles.
            if (File.Exists(ProfilesFile))
            {
                try
                {
                    using (var stream = File.OpenRead(ProfilesFile))
                    {
                        // Returning from inside the using closes the stream on both success and
                        // failure.
                        return (List<VideoConversionProfile>)new XmlSerializer(typeof(List<VideoConversionProfile>)).Deserialize(stream);
                    }
                }
                catch (InvalidOperationException ex)
                {
                    // XmlSerializer reports malformed content as InvalidOperationException; only
                    // that is caught, so an unreadable file is logged and treated as empty, while
                    // I/O errors such as a locked file still reach the constructor.
                    logger.DebugException("Unreadable profiles file " + ProfilesFile, ex);
                }
            }
            return new List<VideoConversionProfile>();
        }

        /// <summary>
        /// Fills the fields shared by all built-in profiles: the sample rate is always 44100 Hz,
        /// and only libx264 gets a "fast" preset while other codecs get null; for example,
        /// DefaultTV gets mpeg2video at 720x576 with no preset.
        /// </summary>
        private static VideoConversionProfile Video(string identity, string name, VideoConversionProfile.TargetDevices device, string format,
            string videoCodec, int videoBitrate, int width, int height, string audioCodec, int audioBitrate, int quality)
        {
            return new VideoConversionProfile
            {
                Identity = identity,
                Name = name,
                TargetDevice = device,
                FileFormat = format,
                VideoCodec = videoCodec,
                VideoBitrate = videoBitrate,
                Width = width,
                Height = height,
                AudioCodec = audioCodec,
                AudioBitrate = audioBitrate,
                AudioSampleRate = 44100,
                PreferedQuality = quality,
                Preset = videoCodec == "libx264" ? "fast" : null
            };
        }
    }
}
