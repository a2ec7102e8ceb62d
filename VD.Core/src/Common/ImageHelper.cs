using System;
using System.Linq;
using System.Windows.Media.Imaging;
using NLog;
using VD.Core.Video;

namespace VD.Core.Common
{
    /// <summary>
    /// Loads the program's own images (WPF helper; logic classes never call it).
    /// </summary>
    public static class ImageHelper
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Loads an image at the given size. A path starting with "/" names an image inside
        /// TelmeLin.exe (/img/...); any other is a file or an address. Null when it can't be loaded.
        /// </summary>
        public static BitmapImage GetLocalImage(string fileName, int width, int height)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = fileName.StartsWith("/")
                    ? new Uri("pack://application:,,,/TelmeLin;component" + fileName)
                    : new Uri(fileName, UriKind.RelativeOrAbsolute);
                image.DecodePixelWidth = width;
                image.DecodePixelHeight = height;
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                return image;
            }
            catch (Exception ex)
            {
                logger.Trace("GetLocalImage {0}: {1}", fileName, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The icon name of the site a URL belongs to ("unknown" for other sites).
        /// </summary>
        public static string MapProtocolToIcon(string url)
        {
            Uri uri;
            if (url != null && Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                string host = uri.Host.ToLowerInvariant();
                var handler = VideoDownloadHandler.Handlers.FirstOrDefault(h => host == h.SiteHost || host.EndsWith("." + h.SiteHost));
                if (handler != null)
                {
                    return handler.Name;
                }
            }
            return "unknown";
        }
    }
}
