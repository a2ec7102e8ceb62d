/*
 * Shows a list of encoded image frames as a WPF Image, either cycling through them or holding one
 * still frame. Changes to Imageset and Play, and each tick of a one-second System.Timers.Timer,
 * queue SetImage on the dispatcher, so every frame switch runs on the UI thread. SetImage decodes
 * frames on first use into the bitmaps cache. It uses currentFrameNumber both as the next frame to
 * play and as the point where the still view leaves playback to resume. With no frame to show, a
 * fixed placeholder image appears.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.ComponentModel;
using System;
using System.IO;
using System.Timers;
using System.Windows.Threading;

namespace TelmeLin.UI
{
    class ImagesetPlayer : Image
    {
        private const string NOIMAGE_PATH = "/TelmeLin;component/img/gui/noVideoImage.png";
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private Timer animationTimer;
        private int currentFrameNumber;
        /// <summary>
        /// Shared by all instances as the placeholder shown whenever there is no frame at the
        /// current position.
        /// </summary>
        private static BitmapImage DEFAULT_IMAGE = new BitmapImage(new Uri(NOIMAGE_PATH, UriKind.RelativeOrAbsolute));
        public static DependencyProperty ImagesetProperty =
                DependencyProperty.Register("Imageset", typeof(IList<byte[]>), typeof(ImagesetPlayer));
        public static DependencyProperty PlayProperty =
                DependencyProperty.Register("Play", typeof(bool), typeof(ImagesetPlayer));
        public ImagesetPlayer()
        {
            // The properties are registered without change callbacks, so change notifications are
            // attached to each instance here.
            DependencyPropertyDescriptor dpd = DependencyPropertyDescriptor.FromProperty(ImagesetProperty,
                                                                                        typeof(ImagesetPlayer));
            dpd.AddValueChanged(this, ImageSet_Changed);

            DependencyPropertyDescriptor dpdPlay = DependencyPropertyDescriptor.FromProperty(PlayProperty,
                                                                        typeof(ImagesetPlayer));
            dpdPlay.AddValueChanged(this, Play_Changed);

            Source = new BitmapImage(new Uri(NOIMAGE_PATH, UriKind.RelativeOrAbsolute));
            InitAnimation();
            // The timer runs only while the control is in a window.
            Loaded += (sender, e) => animationTimer.Start();
            Unloaded += (sender, e) => animationTimer.Stop();
        }

        private void ImageSet_Changed(object d, EventArgs e)
        {
            // A new set starts from its first frame, with none of the old set's frames cached.
            bitmaps = null;
            currentFrameNumber = 0;
            // Queued rather than called directly, so the first frame of the new set is drawn later
            // on the dispatcher's thread.
            Dispatcher.BeginInvoke(new Action(SetImage));
        }

        private void Play_Changed(object d, EventArgs e)
        {
            // Turning Play on resumes from currentFrameNumber, which the still view leaves on the
            // frame it showed; turning it off shows the still frame.
            Dispatcher.BeginInvoke(new Action(SetImage));
        }



        /// <summary>
        /// Replaces any existing timer so two never tick together, shows the image for the current
        /// state, then ticks once per second, which sets the playback rate.
        /// </summary>
        private void InitAnimation()
        {
            if (animationTimer != null)
            {
                animationTimer.Stop();
                animationTimer.Dispose();
                animationTimer = null;
            }
            currentFrameNumber = 0;
            SetImage();
            animationTimer = new Timer(1000);
            animationTimer.Elapsed += animationTimer_Elapsed;
            animationTimer.Start();
        }

        /// <summary>
        /// Elapsed is raised on a thread-pool thread, so the update is passed to the control's
        /// dispatcher before Source is touched.
        /// </summary>
        void animationTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(SetImage));
        }

        /// <summary>
        /// Decoded frames of the current set, cached by index. The array is sized from the set, and
        /// sized again when the set grows.
        /// </summary>
        private BitmapImage[] bitmaps;

        /// <summary>
        /// Shows one image per call and, while playing, advances the position; for a 3-frame set
        /// playing from 0, successive calls show frames 0, 1, 2, 0 and so on.
        /// </summary>
        private void SetImage()
        {
            int frameCount = Imageset == null ? 0 : Imageset.Count;
            // The cache is only created or enlarged here, never shrunk; ImageSet_Changed clears it
            // when the set is replaced.
            if (frameCount > 0 && (bitmaps == null || bitmaps.Length < frameCount))
            {
                bitmaps = new BitmapImage[frameCount];
            }

            if (Play)
            {
                if (frameCount > currentFrameNumber)
                {
                    BitmapImage bi;
                    if (currentFrameNumber > bitmaps.Length || bitmaps[currentFrameNumber] == null)
                    {
                        bi = new BitmapImage();
                        bi.BeginInit();
                        bi.CacheOption = BitmapCacheOption.None;
                        // A frame is decoded at the control's rendered size at its first use and
                        // stays cached at that size.
                        bi.DecodePixelHeight = (int)ActualHeight;
                        bi.DecodePixelWidth = (int)ActualWidth;
                        bi.StreamSource = new MemoryStream(Imageset[currentFrameNumber]);
                        bi.EndInit();
                        bi.Freeze();
                        bitmaps[currentFrameNumber] = bi;
                    }
                    else
                    {
                        bi = bitmaps[currentFrameNumber];
                    }
                    Source = bi;
                    currentFrameNumber += 1;
                    if (currentFrameNumber >= frameCount)
                    {
                        currentFrameNumber = 0;
                    }
                }
                else
                {
                    // Reached when the set is null or empty, or the position lies past the set's
                    // end.
                    Source = DEFAULT_IMAGE;
                }
                
            }
            else
            {
                if (Imageset != null && Imageset.Count>0)
                {
                    // The still view shows the second frame when there is one, else the only
                    // frame; a 5-frame set shows index 1.
                    int staticImageIndex = Imageset.Count<2?0:1;
                    if (bitmaps[staticImageIndex] == null)
                    {
                        BitmapImage bi = new BitmapImage();
                        bi.BeginInit();
                        bi.CacheOption = BitmapCacheOption.None;
                        bi.DecodePixelHeight = (int)ActualHeight;
                        bi.DecodePixelWidth = (int)ActualWidth;
                        bi.StreamSource = new MemoryStream(Imageset[staticImageIndex]);
                        bi.EndInit();
                        bi.Freeze();
                        bitmaps[staticImageIndex] = bi;
                    }
                    Source = bitmaps[staticImageIndex];
                    // Leaves the position on the still frame, so turning Play on starts playback
                    // from that frame.
                    currentFrameNumber = staticImageIndex;
                }
                else
                {
                    Source = DEFAULT_IMAGE;
                    currentFrameNumber = 0;
                }
            }
        }

        /// <summary>
        /// One encoded image per array, in play order; assigning a new list restarts playback from
        /// frame 0.
        /// </summary>
        public IList<byte[]> Imageset
        {
            get { return (IList<byte[]>)GetValue(ImagesetProperty); }
            set { SetValue(ImagesetProperty, value); }
        }

        /// <summary>
        /// When false, each timer tick shows the still frame instead of advancing.
        /// </summary>
        public bool Play
        {
            get { return (bool)GetValue(PlayProperty); }
            set { SetValue(PlayProperty, value); }
        }
    }
}
