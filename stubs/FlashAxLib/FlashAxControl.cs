// Plain stand-in for the Flash ActiveX player (a device-like Windows component that cannot be
// had here): a WinForms control that keeps the movie and its variables and shows what it would play.
using System.Windows.Forms;

namespace FlashAxLib
{
    /// <summary>
    /// The Flash player control.
    /// </summary>
    public class FlashAxControl : Label
    {
        /// <summary>
        /// Variables handed to the movie.
        /// </summary>
        public string FlashVars { get; set; }

        /// <summary>
        /// Path of the movie to play.
        /// </summary>
        public string Movie { get; set; }

        /// <summary>
        /// Shows what would play.
        /// </summary>
        public void Play()
        {
            Text = Movie + "?" + FlashVars;
        }
    }
}
