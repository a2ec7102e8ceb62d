/*
 * A slider that rewrites its drag tooltip as a change relative to NormalValue. With NormalValue
 * 100, a value of 150 shows "+50%" and 80 shows "-20%". A value equal to NormalValue shows the
 * localized NormalVolumeLevel text. The tooltip is reached by reflection into Slider's private
 * _autoToolTip field.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Reflection;
using WPFLocalization;

namespace TelmeLin.UI
{
    public class VolumeToolTip : Slider
    {
        private System.Windows.Controls.ToolTip _autoToolTip;
        public int NormalValue { get; set; }

        protected override void OnThumbDragStarted(DragStartedEventArgs e)
        {
            // The base handler runs first, so the content set below replaces whatever the base put
            // there.
            base.OnThumbDragStarted(e);
            FormatAutoToolTipContent();
        }

        protected override void OnThumbDragDelta(DragDeltaEventArgs e)
        {
            base.OnThumbDragDelta(e);
            FormatAutoToolTipContent();
        }

        private void FormatAutoToolTipContent()
        {
            if (Value == NormalValue)
            {
                AutoToolTip.Content = WPFLocalization.LocExtension.GetString("NormalVolumeLevel");
            }
            else
            {
                // Negative differences already carry their own minus sign, so only the positive
                // branch adds "+".
                if (Value > NormalValue)
                {
                    AutoToolTip.Content = string.Format("+{0}%", (Value - NormalValue) * 100d / NormalValue);
                }
                else
                {
                    AutoToolTip.Content = string.Format("{0}%", (Value - NormalValue) * 100d / NormalValue);
                }
            }
        }

        private System.Windows.Controls.ToolTip AutoToolTip
        {
            get
            {
                // The result is cached only once the field is non-null, so the lookup repeats
                // until the base slider has created its tooltip.
                if (_autoToolTip == null)
                {
                    FieldInfo field = typeof(Slider).GetField("_autoToolTip", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    _autoToolTip = field.GetValue(this) as System.Windows.Controls.ToolTip;
                }

                return _autoToolTip;
            }
            set
            {
                _autoToolTip = value;
            }
        }
    }
}
