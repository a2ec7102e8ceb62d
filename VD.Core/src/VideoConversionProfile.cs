using System;

namespace VD.Core
{
    /// <summary>
    /// An output format: the target device, the container and codecs, and the filters that the
    /// conversion applies. Profiles are compared by reference; they persist as XML.
    /// </summary>
    [Serializable]
    public class VideoConversionProfile
    {
        /// <summary>
        /// The device a profile is made for. There is one value per converter editor; the enum
        /// name becomes the editor's name, so each must be a valid identifier.
        /// </summary>
        public enum TargetDevices
        {
            Custom,
            PC,
            TV,
            Mobile3GP,
            Nokia,
            IPod,
            IPad,
            PSP,
            Wii,
            Zune,
            XBox360
        }

        /// <summary>
        /// Where the watermark (logo or text) is placed on the picture.
        /// </summary>
        public enum WatermarkPositions
        {
            TopLeft,
            TopRight,
            BottomLeft,
            BottomRight,
            Center
        }

        /// <summary>
        /// Creates an empty profile for the custom device, dated now.
        /// </summary>
        public VideoConversionProfile()
        {
            CreationDate = DateTime.Now;
            PreferedQuality = 1;
        }

        /// <summary>Shown name.</summary>
        public string Name { get; set; }

        /// <summary>Unique key (a Guid string for user profiles, a fixed name for built-in ones).</summary>
        public string Identity { get; set; }

        /// <summary>The device the profile targets (selects its editor).</summary>
        public TargetDevices TargetDevice { get; set; }

        /// <summary>Folder for the output; empty means beside the source file.</summary>
        public string FileLocation { get; set; }

        /// <summary>Preferred download quality: 0 low, 1 normal, 2 high.</summary>
        public int PreferedQuality { get; set; }

        /// <summary>Volume change in decibels; 0 keeps the original volume.</summary>
        public int VolumeLevel { get; set; }

        /// <summary>Audio bitrate in kbit/s; 0 lets the encoder choose.</summary>
        public int AudioBitrate { get; set; }

        /// <summary>ffmpeg audio encoder name (e.g. "aac"); empty lets the format choose.</summary>
        public string AudioCodec { get; set; }

        /// <summary>Audio sample rate in Hz; 0 keeps the source rate.</summary>
        public int AudioSampleRate { get; set; }

        /// <summary>Output file extension without the dot (e.g. "mp4"); also the container.</summary>
        public string FileFormat { get; set; }

        /// <summary>Output height in pixels; 0 keeps the source size (or keeps the aspect when Width is set).</summary>
        public int Height { get; set; }

        /// <summary>Output width in pixels; 0 keeps the source size (or keeps the aspect when Height is set).</summary>
        public int Width { get; set; }

        /// <summary>Video bitrate in kbit/s; 0 lets the encoder choose.</summary>
        public int VideoBitrate { get; set; }

        /// <summary>ffmpeg video encoder name (e.g. "libx264"); empty lets the format choose.</summary>
        public string VideoCodec { get; set; }

        /// <summary>When the profile was created or last saved.</summary>
        public DateTime CreationDate { get; set; }

        /// <summary>Path of an image laid over the picture; empty for none.</summary>
        public string WatermarkLogo { get; set; }

        /// <summary>Corner of the logo.</summary>
        public WatermarkPositions WatermarkPosition { get; set; }

        /// <summary>Text written over the picture; empty for none.</summary>
        public string WatermarkText { get; set; }

        /// <summary>Corner of the text.</summary>
        public WatermarkPositions WatermarkTextPosition { get; set; }

        /// <summary>Deinterlace the picture.</summary>
        public bool Deinterlace { get; set; }

        /// <summary>Use the thorough motion search (slower, smaller output).</summary>
        public bool UseMotionEstimation { get; set; }

        /// <summary>Crop rectangle in ffmpeg's form "width:height:x:y"; empty for none.</summary>
        public string CropArea { get; set; }

        /// <summary>Encode the video in two passes (needs VideoBitrate).</summary>
        public bool TwoPassEncoding { get; set; }

        /// <summary>Stream type (file extension, e.g. "mp4") preferred when a site offers several; empty for any.</summary>
        public string PreferedStreamType { get; set; }

        /// <summary>Encoder speed preset (x264 names, e.g. "fast"); empty for the default.</summary>
        public string Preset { get; set; }

        /// <summary>Copy the source streams unchanged into the target format instead of re-encoding.</summary>
        public bool TryOriginal { get; set; }
    }
}
