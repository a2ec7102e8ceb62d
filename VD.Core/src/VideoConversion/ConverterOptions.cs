/*
 * Builds, in code, a labelled two-column form for editing a conversion profile, fills it from a
 * profile and turns its contents back into a new profile. The protected constructor adds one row
 * per field in call order through AddCombo, AddText and AddCheck, then calls SetUI(null), which
 * reads the shared ConversionProfileManager and shows the device's first built-in profile. Callers
 * check IsValid before ConversionProfile, which parses the same texts but falls back to zero or
 * null instead of rejecting them. Derived editors supply their own format, codec and size lists
 * and say whether values may be typed.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace VD.Core.VideoConversion
{
    /// <summary>
    /// Editor of a profile's codec, size and filter fields for one target device; the settings
    /// window shows the one of the selected device. This base editor is for the custom device: it
    /// offers every format and codec and lets the user type others. The device editors offer only
    /// what their device plays. The fields start from the device's built-in profile.
    /// </summary>
    public class ConverterOptions : UserControl
    {
        /// <summary>
        /// Accepts "WxH" with optional spaces and either case of x; for example, " 640 X 480 "
        /// gives groups 640 and 480, while "Original" does not match.
        /// </summary>
        private static readonly Regex sizeRegex = new Regex(@"^\s*(\d+)\s*[xX]\s*(\d+)\s*$");
        /// <summary>
        /// Four colon-separated digit runs with no spaces, such as "640:360:0:60"; the text is
        /// trimmed before matching.
        /// </summary>
        private static readonly Regex cropRegex = new Regex(@"^\d+:\d+:\d+:\d+$");
        /// <summary>
        /// Shown and accepted in the size box for a profile without a fixed size; it yields width
        /// and height 0.
        /// </summary>
        protected const string OriginalSize = "Original";

        /// <summary>
        /// Fixed at construction; stamped on every profile built here and used by SetUI to pick the
        /// starting profile.
        /// </summary>
        private readonly VideoConversionProfile.TargetDevices targetDevice;
        private readonly ComboBox cbFormat, cbVideoCodec, cbAudioCodec, cbSize, cbSampleRate, cbPreset, cbStreamType, cbLogoPosition, cbTextPosition;
        private readonly TextBox txtVideoBitrate, txtAudioBitrate, txtCrop, txtLogo, txtText;
        private readonly CheckBox chkDeinterlace, chkMotion, chkTwoPass, chkOriginal;
        /// <summary>
        /// Column 0 holds the labels and column 1 the editors; AddRow appends one row per field.
        /// </summary>
        private readonly Grid grid = new Grid();

        /// <summary>
        /// The editor for the custom device.
        /// </summary>
        public ConverterOptions()
            : this(VideoConversionProfile.TargetDevices.Custom, true,
                   new[] { "avi", "mp4", "mkv", "wmv", "mpg", "mov", "flv", "webm", "3gp", "ogv", "mp3", "m4a", "wav" },
                   new[] { "libx264", "mpeg4", "libxvid", "wmv2", "mpeg2video", "flv", "libvpx", "libtheora", "h263", "mjpeg", "none" },
                   new[] { "aac", "libmp3lame", "wmav2", "mp2", "ac3", "libvorbis", "pcm_s16le", "none" },
                   new[] { OriginalSize, "176x144", "320x240", "480x272", "640x480", "720x576", "1280x720", "1920x1080" })
        {
        }

        /// <summary>
        /// An editor offering the given choices; <paramref name="editable"/> lets the user type other values.
        /// </summary>
        protected ConverterOptions(VideoConversionProfile.TargetDevices device, bool editable, string[] formats, string[] videoCodecs, string[] audioCodecs, string[] sizes)
        {
            targetDevice = device;
            // Labels get auto width, and the editor column takes the remaining space.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // The on-screen row order is the order of these calls.
            cbFormat = AddCombo("Format", formats, editable);
            cbVideoCodec = AddCombo("Video codec", videoCodecs, editable);
            txtVideoBitrate = AddText("Video bitrate (kbit/s)");
            cbSize = AddCombo("Size (width x height)", sizes, editable);
            // Preset, stream type and the position lists are never editable; the empty first entry
            // lets "no preset" be chosen.
            cbPreset = AddCombo("Encoder preset", new[] { "", "ultrafast", "veryfast", "fast", "medium", "slow", "veryslow" }, false);
            cbAudioCodec = AddCombo("Audio codec", audioCodecs, editable);
            txtAudioBitrate = AddText("Audio bitrate (kbit/s)");
            // "0" is offered as a sample rate and passes IsValid.
            cbSampleRate = AddCombo("Sample rate (Hz)", new[] { "0", "8000", "22050", "32000", "44100", "48000" }, editable);
            cbStreamType = AddCombo("Preferred source stream", new[] { "", "mp4", "flv", "webm", "3gp" }, false);
            txtCrop = AddText("Crop (width:height:x:y)");
            txtLogo = AddText("Watermark logo file");
            // The items are the enum member names, so SetUI and ParsePosition map between text and
            // value with ToString and Enum.Parse.
            cbLogoPosition = AddCombo("Logo position", Enum.GetNames(typeof(VideoConversionProfile.WatermarkPositions)), false);
            txtText = AddText("Watermark text");
            cbTextPosition = AddCombo("Text position", Enum.GetNames(typeof(VideoConversionProfile.WatermarkPositions)), false);
            chkDeinterlace = AddCheck("Deinterlace");
            chkMotion = AddCheck("Thorough motion estimation");
            chkTwoPass = AddCheck("Two-pass encoding");
            chkOriginal = AddCheck("Keep the original streams when possible");
            Content = grid;
            // Fills the fields at once; on the first editor created, this also creates the shared
            // profile manager.
            SetUI(null);
        }

        /// <summary>
        /// The device this editor makes profiles for.
        /// </summary>
        public VideoConversionProfile.TargetDevices TargetDevice
        {
            get { return targetDevice; }
        }

        /// <summary>
        /// Shows a profile's fields; null shows the device's built-in profile (or empty fields).
        /// </summary>
        public void SetUI(VideoConversionProfile profile)
        {
            if (profile == null)
            {
                // Uses the first device profile with a matching TargetDevice, or an empty profile
                // when no built-in one targets this device.
                profile = ConversionProfileManager.Instance.DefaultProfiles.FirstOrDefault(p => p.TargetDevice == targetDevice) ?? new VideoConversionProfile();
            }
            cbFormat.Text = profile.FileFormat ?? string.Empty;
            cbVideoCodec.Text = profile.VideoCodec ?? string.Empty;
            // Invariant culture matches the parsing in TryNumber, so the shown numbers read back
            // unchanged.
            txtVideoBitrate.Text = profile.VideoBitrate.ToString(CultureInfo.InvariantCulture);
            // A size is shown only when both sides are positive: 1280 and 720 shows "1280x720",
            // while width 0 with height 1080 shows "Original".
            cbSize.Text = profile.Width > 0 && profile.Height > 0 ? profile.Width + "x" + profile.Height : OriginalSize;
            cbPreset.Text = profile.Preset ?? string.Empty;
            cbAudioCodec.Text = profile.AudioCodec ?? string.Empty;
            txtAudioBitrate.Text = profile.AudioBitrate.ToString(CultureInfo.InvariantCulture);
            cbSampleRate.Text = profile.AudioSampleRate.ToString(CultureInfo.InvariantCulture);
            cbStreamType.Text = profile.PreferedStreamType ?? string.Empty;
            txtCrop.Text = profile.CropArea ?? string.Empty;
            txtLogo.Text = profile.WatermarkLogo ?? string.Empty;
            cbLogoPosition.SelectedItem = profile.WatermarkPosition.ToString();
            txtText.Text = profile.WatermarkText ?? string.Empty;
            cbTextPosition.SelectedItem = profile.WatermarkTextPosition.ToString();
            chkDeinterlace.IsChecked = profile.Deinterlace;
            chkMotion.IsChecked = profile.UseMotionEstimation;
            chkTwoPass.IsChecked = profile.TwoPassEncoding;
            chkOriginal.IsChecked = profile.TryOriginal;
        }

        /// <summary>
        /// True when the fields make a usable profile: a format, numbers where numbers go, a size
        /// "WxH" (or original), a crop "w:h:x:y" (or none), some stream kept, and a video bitrate
        /// for two-pass encoding.
        /// </summary>
        public bool IsValid
        {
            get
            {
                // After trimming, numbers must be plain digits: NumberStyles.None rejects signs,
                // separators and an empty box, so "1,000" or "-5" make the profile invalid.
                int videoBitrate, audioBitrate, sampleRate;
                // The checks stop at the first failure, and videoBitrate is only read in the last
                // clause, after its parse succeeded. An empty size box counts like "Original".
                // Both codecs "none" is rejected, and so is two-pass with video bitrate 0.
                return !string.IsNullOrWhiteSpace(cbFormat.Text) &&
                       TryNumber(txtVideoBitrate.Text, out videoBitrate) &&
                       TryNumber(txtAudioBitrate.Text, out audioBitrate) &&
                       TryNumber(cbSampleRate.Text, out sampleRate) &&
                       (cbSize.Text == OriginalSize || string.IsNullOrWhiteSpace(cbSize.Text) || sizeRegex.IsMatch(cbSize.Text)) &&
                       (string.IsNullOrWhiteSpace(txtCrop.Text) || cropRegex.IsMatch(txtCrop.Text.Trim())) &&
                       !(cbVideoCodec.Text == "none" && cbAudioCodec.Text == "none") &&
                       !(chkTwoPass.IsChecked == true && videoBitrate == 0);
            }
        }

        /// <summary>
        /// A new profile named <paramref name="name"/> for this device, made from the fields.
        /// </summary>
        public VideoConversionProfile ConversionProfile(string name)
        {
            // Width and height stay 0, meaning original size, whenever the size text does not
            // match, including "Original" and an empty box.
            int width = 0, height = 0, videoBitrate, audioBitrate, sampleRate;
            Match size = sizeRegex.Match(cbSize.Text ?? string.Empty);
            if (size.Success)
            {
                // The groups are pure digit runs, so Parse fails only on values beyond the int
                // range.
                width = int.Parse(size.Groups[1].Value, CultureInfo.InvariantCulture);
                height = int.Parse(size.Groups[2].Value, CultureInfo.InvariantCulture);
            }
            // The results are ignored: a failed TryParse leaves 0, so bad numbers become 0 here,
            // and only IsValid rejects them.
            TryNumber(txtVideoBitrate.Text, out videoBitrate);
            TryNumber(txtAudioBitrate.Text, out audioBitrate);
            TryNumber(cbSampleRate.Text, out sampleRate);
            // No Identity is set here. Text fields are trimmed and blank ones become null; the
            // format also loses leading dots, so " .mp4" becomes "mp4".
            return new VideoConversionProfile
            {
                Name = name,
                TargetDevice = targetDevice,
                FileFormat = cbFormat.Text.Trim().TrimStart('.'),
                VideoCodec = NullIfEmpty(cbVideoCodec.Text),
                VideoBitrate = videoBitrate,
                Width = width,
                Height = height,
                Preset = NullIfEmpty(cbPreset.Text),
                AudioCodec = NullIfEmpty(cbAudioCodec.Text),
                AudioBitrate = audioBitrate,
                AudioSampleRate = sampleRate,
                PreferedStreamType = NullIfEmpty(cbStreamType.Text),
                CropArea = NullIfEmpty(txtCrop.Text),
                WatermarkLogo = NullIfEmpty(txtLogo.Text),
                WatermarkPosition = ParsePosition(cbLogoPosition.SelectedItem),
                WatermarkText = NullIfEmpty(txtText.Text),
                WatermarkTextPosition = ParsePosition(cbTextPosition.SelectedItem),
                Deinterlace = chkDeinterlace.IsChecked == true,
                UseMotionEstimation = chkMotion.IsChecked == true,
                TwoPassEncoding = chkTwoPass.IsChecked == true,
                TryOriginal = chkOriginal.IsChecked == true
            };
        }

        private static VideoConversionProfile.WatermarkPositions ParsePosition(object item)
        {
            // No selection gives TopLeft; the items are enum names, so Parse matches one of them.
            return item == null ? VideoConversionProfile.WatermarkPositions.TopLeft : (VideoConversionProfile.WatermarkPositions)Enum.Parse(typeof(VideoConversionProfile.WatermarkPositions), (string)item);
        }

        private static string NullIfEmpty(string text)
        {
            // Whitespace-only text counts as empty; other text is trimmed, so " fast " is stored
            // as "fast".
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        private static bool TryNumber(string text, out int value)
        {
            // Null is treated as empty text, which fails the parse and yields 0.
            return int.TryParse((text ?? string.Empty).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }

        private void AddRow(string label, FrameworkElement editor)
        {
            // The row index is taken before the row is added, so each call appends below the
            // previous one.
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var text = new TextBlock { Text = label, Margin = new Thickness(0, 2, 6, 2), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(text, row);
            Grid.SetRow(editor, row);
            Grid.SetColumn(editor, 1);
            editor.Margin = new Thickness(0, 2, 0, 2);
            grid.Children.Add(text);
            grid.Children.Add(editor);
        }

        private ComboBox AddCombo(string label, string[] items, bool editable)
        {
            // IsEditable is always on, so the text part shows whatever value is set through Text;
            // IsReadOnly blocks typing where free values are not allowed, which leaves only
            // choosing from the list.
            var combo = new ComboBox { IsEditable = true, IsReadOnly = !editable, ItemsSource = items };
            AddRow(label, combo);
            return combo;
        }

        private TextBox AddText(string label)
        {
            var box = new TextBox();
            AddRow(label, box);
            return box;
        }

        private CheckBox AddCheck(string label)
        {
            var check = new CheckBox { Content = label };
            // The label is empty, so the check box, which carries its own text, sits in the editor
            // column.
            AddRow(string.Empty, check);
            return check;
        }
    }
}
