using System;
using System.Globalization;
using System.Text.RegularExpressions;
using VD.Core.Settings;

namespace VD.Core
{
    /// <summary>
    /// Text helpers for headers, pages and URLs.
    /// </summary>
    public static class TextUtil
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Placeholder that <see cref="EmbedLang"/> replaces.
        /// </summary>
        public const string LangPlaceholder = "{lang}";

        /// <summary>
        /// Placeholder that <see cref="EmbedCountry"/> replaces.
        /// </summary>
        public const string CountryPlaceholder = "{country}";

        /// <summary>
        /// The text before the first <paramref name="marker"/>; "" when the marker (or the text)
        /// is absent.
        /// </summary>
        public static string JustBefore(string text, string marker)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(marker))
            {
                return string.Empty;
            }
            int index = text.IndexOf(marker, StringComparison.Ordinal);
            return index < 0 ? string.Empty : text.Substring(0, index);
        }

        /// <summary>
        /// The text between the first <paramref name="startMarker"/> and the next
        /// <paramref name="endMarker"/>. Null when the start marker is absent; the rest of the
        /// text when the end marker is absent (e.g. the last header of a header block).
        /// </summary>
        public static string JustAfter(string text, string startMarker, string endMarker)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(startMarker))
            {
                return null;
            }
            int start = text.IndexOf(startMarker, StringComparison.Ordinal);
            if (start < 0)
            {
                return null;
            }
            start += startMarker.Length;
            int end = string.IsNullOrEmpty(endMarker) ? -1 : text.IndexOf(endMarker, start, StringComparison.Ordinal);
            return end < 0 ? text.Substring(start) : text.Substring(start, end - start);
        }

        /// <summary>
        /// The host name of a URL ("http://www.site.com:81/a" gives "www.site.com"). A URL
        /// without a scheme is read as http. "" when it is not a URL.
        /// </summary>
        public static string GetDomain(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return string.Empty;
            }
            url = url.Trim();
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.IsFile)
            {
                if (!Uri.TryCreate("http://" + url, UriKind.Absolute, out uri))
                {
                    return string.Empty;
                }
            }
            return uri.Host;
        }

        /// <summary>
        /// True when the whole text is one absolute http, https or ftp URL.
        /// </summary>
        public static bool IsURL(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            text = text.Trim();
            Uri uri;
            return !Regex.IsMatch(text, @"\s")
                && Uri.TryCreate(text, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeFtp)
                && !string.IsNullOrEmpty(uri.Host);
        }

        /// <summary>
        /// Replaces every "{lang}" (any case) with the two-letter code of the user's language:
        /// the language chosen in the settings, else the current UI culture.
        /// </summary>
        public static string EmbedLang(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            CultureInfo culture = CultureInfo.CurrentUICulture;
            try
            {
                string language = ApplicationSettings.Instance.Language;
                if (!string.IsNullOrEmpty(language))
                {
                    culture = CultureInfo.GetCultureInfo(language);
                }
            }
            catch (Exception e)
            {
                logger.TraceException("EmbedLang: unknown language, using the UI culture", e);
            }
            return Replace(text, LangPlaceholder, culture.TwoLetterISOLanguageName);
        }

        /// <summary>
        /// Replaces every "{country}" (any case) with the two-letter code of the user's country
        /// (the current region).
        /// </summary>
        public static string EmbedCountry(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            string country;
            try
            {
                country = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            }
            catch (Exception e)
            {
                logger.TraceException("EmbedCountry: no current region", e);
                country = string.Empty;
            }
            return Replace(text, CountryPlaceholder, country);
        }

        private static string Replace(string text, string placeholder, string value)
        {
            return Regex.Replace(text, Regex.Escape(placeholder), value.Replace("$", "$$"), RegexOptions.IgnoreCase);
        }
    }
}
