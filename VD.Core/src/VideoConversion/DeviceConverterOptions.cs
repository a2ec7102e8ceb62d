using VD.Core;

namespace VD.Core.VideoConversion
{
    /// <summary>Profile editor for computers: common formats, typed codecs allowed.</summary>
    public class ConverterOptionsPC : ConverterOptions
    {
        /// <summary>Creates the editor.</summary>
        public ConverterOptionsPC()
            : base(VideoConversionProfile.TargetDevices.PC, true, new[] { "wmv", "mp4", "avi", "mkv", "webm", "flv" },
                   new[] { "wmv2", "libx264", "mpeg4", "libvpx", "flv" }, new[] { "wmav2", "aac", "libmp3lame", "libvorbis" },
                   new[] { OriginalSize, "640x480", "1280x720", "1920x1080" })
        {
        }
    }

    /// <summary>Profile editor for TV sets and DVD players (MPEG-2 in PAL or NTSC size).</summary>
    public class ConverterOptionsTV : ConverterOptions
    {
        /// <summary>Creates the editor.</summary>
        public ConverterOptionsTV()
            : base(VideoConversionProfile.TargetDevices.TV, false, new[] { "mpg", "vob", "avi" }, new[] { "mpeg2video", "mpeg4" },
                   new[] { "mp2", "ac3", "libmp3lame" }, new[] { "720x576", "720x480", "352x288" })
        {
        }
    }

    /// <summary>Profile editor for 3GP mobile phones (H.263 in the sizes it allows).</summary>
    public class ConverterOptions3GP : ConverterOptions
    {
        /// <summary>Creates the editor.</summary>
        public ConverterOptions3GP()
            : base(VideoConversionProfile.TargetDevices.Mobile3GP, false, new[] { "3gp" }, new[] { "h263", "mpeg4" },
                   new[] { "aac" }, new[] { "128x96", "176x144", "352x288" })
        {
        }
    }

    /// <summary>Profile editor for Nokia phones (MPEG-4 part 2 in MP4).</summary>
    public class ConverterOptionsNokia : ConverterOptions
    {
        /// <summary>Creates the editor.</summary>
        public ConverterOptionsNokia()
            : base(VideoConversionProfile.TargetDevices.Nokia, false, new[] { "mp4", "3gp" }, new[] { "mpeg4", "libx264" },
                   new[] { "aac" }, new[] { "176x144", "320x240", "640x360" })
        {
        }
    }

    /// <summary>Profile editor for the iPod (H.264 or MPEG-4 in MP4).</summary>
    public class ConverterOptionsIPod : ConverterOptions
    {
        /// <summary>Creates the editor.</summary>
        public ConverterOptionsIPod()
            : base(VideoConversionProfile.TargetDevices.IPod, false, new[] { "mp4", "m4v" }, new[] { "libx264", "mpeg4" },
                   new[] { "aac" }, new[] { "320x240", "640x480" })
        {
        }
    }

    /// <summary>Profile editor for the iPad (H.264 in MP4).</summary>
    public class ConverterOptionsIPad : ConverterOptions
    {
        /// <summary>Creates the editor.</summary>
        public ConverterOptionsIPad()
            : base(VideoConversionProfile.TargetDevices.IPad, false, new[] { "mp4", "m4v", "mov" }, new[] { "libx264" },
                   new[] { "aac" }, new[] { "1024x768", "1280x720" })
        {
        }
    }

    /// <summary>Profile editor for the PSP (H.264 in MP4, 480x272).</summary>
    public class ConverterOptionsPSP : ConverterOptions
    {
        /// <summary>Creates the editor.</summary>
        public ConverterOptionsPSP()
            : base(VideoConversionProfile.TargetDevices.PSP, false, new[] { "mp4" }, new[] { "libx264", "mpeg4" },
                   new[] { "aac" }, new[] { "480x272", "320x240" })
        {
        }
    }

    /// <summary>Profile editor for the Wii (Motion JPEG in AVI).</summary>
    public class ConverterOptionsWii : ConverterOptions
    {
        /// <summary>Creates the editor.</summary>
        public ConverterOptionsWii()
            : base(VideoConversionProfile.TargetDevices.Wii, false, new[] { "avi" }, new[] { "mjpeg" },
                   new[] { "pcm_s16le" }, new[] { "640x480", "320x240" })
        {
        }
    }

    /// <summary>Profile editor for the Zune (WMV or H.264).</summary>
    public class ConverterOptionsZune : ConverterOptions
    {
        /// <summary>Creates the editor.</summary>
        public ConverterOptionsZune()
            : base(VideoConversionProfile.TargetDevices.Zune, false, new[] { "wmv", "mp4" }, new[] { "wmv2", "libx264" },
                   new[] { "wmav2", "aac" }, new[] { "320x240", "720x480" })
        {
        }
    }

    /// <summary>Profile editor for the XBox 360 (H.264 in MP4 or WMV).</summary>
    public class ConverterOptionsXBox360 : ConverterOptions
    {
        /// <summary>Creates the editor.</summary>
        public ConverterOptionsXBox360()
            : base(VideoConversionProfile.TargetDevices.XBox360, false, new[] { "mp4", "wmv", "avi" }, new[] { "libx264", "wmv2", "mpeg4" },
                   new[] { "aac", "wmav2", "libmp3lame" }, new[] { "1280x720", "1920x1080", "640x480" })
        {
        }
    }
}
