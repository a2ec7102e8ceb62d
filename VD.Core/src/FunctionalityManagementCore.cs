using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using VD.Core.ErrorManagement;

namespace VD.Core
{
    /// <summary>
    /// The edition of the running program and the functions it allows. The program starts as the
    /// free edition; only a key that the licence server accepts raises it to Plus.
    /// </summary>
    public class FunctionalityManagementCore
    {
        /// <summary>
        /// Editions, as WindowAbout names them: Free, Beta and the licensed Plus.
        /// </summary>
        public enum ApplicationVersion
        {
            Free,
            Beta,
            Plus
        }

        /// <summary>
        /// Functions that the free edition does not offer.
        /// </summary>
        public enum LimitedFunctions
        {
            FlvCatcherIntegration,
            CreateProfiles,
            CustomProxySettings,
            OutputProfiles,
            DownloadScheduler,
            RssSupportIntegration,
            PageSize50
        }

        /// <summary>
        /// The licence server's validation address; {0} is the key, {1} the current edition.
        /// </summary>
        public const string LICENSE_SERVICE_URL = "http://licensing.example/LicenseService/Validate.aspx?key={0}&edition={1}";

        private const string PROMPT_TEXT = "This function is available only in the licensed edition. Register a licence key to use it.";

        private static readonly Regex KeyFormat = new Regex("^[A-Za-z0-9-]+$");
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private static readonly object syncRoot = new object();
        private static FunctionalityManagementCore instance;

        private FunctionalityManagementCore()
        {
            Version = ApplicationVersion.Free;
        }

        public static FunctionalityManagementCore Instance
        {
            get
            {
                lock (syncRoot)
                {
                    if (instance == null)
                    {
                        instance = new FunctionalityManagementCore();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// The running edition.
        /// </summary>
        public ApplicationVersion Version { get; private set; }

        /// <summary>
        /// True when the program is installed for the current user only (its folder lies in the
        /// user's profile), so an activation cannot apply to the other users of the machine.
        /// </summary>
        public bool CurrentUserOnly
        {
            get
            {
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (string.IsNullOrEmpty(profile))
                {
                    return false;
                }
                profile = Path.GetFullPath(profile).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).StartsWith(profile, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Whether the running edition offers the function. When it does not and showPrompt is
        /// set, the user is told so in a message box owned by owner (a WPF Window, or null).
        /// </summary>
        public bool CheckAvailability(LimitedFunctions function, bool showPrompt = false, object owner = null)
        {
            logger.Trace("CheckAvailability " + function);
            bool available = Version != ApplicationVersion.Free;
            if (!available && showPrompt)
            {
                ShowPrompt(owner);
            }
            return available;
        }

        /// <summary>
        /// Asks the licence server about the key. Returns false, without asking, for an empty or
        /// malformed key; throws InvalidLicenseException when the server refuses the key, and
        /// TelmeLinException when the server cannot be reached or its answer cannot be read.
        /// Only an accepted key raises the edition to Plus.
        /// </summary>
        public bool ValidateLicense(string key)
        {
            logger.Trace("ValidateLicense");
            if (string.IsNullOrEmpty(key) || !KeyFormat.IsMatch(key))
            {
                LogManager.Instance.Add(new LogItem { Type = LogItemType.Warning, Description = "The licence key is empty or malformed.", Occured = DateTime.Now });
                return false;
            }
            string url = string.Format(LICENSE_SERVICE_URL, Uri.EscapeDataString(key), Version);
            string answer;
            try
            {
                answer = ProtocolProviderFactory.GetProvider(url).GetData(new ResourceLocation(url));
            }
            catch (Exception e)
            {
                throw new TelmeLinException("The licence server could not be reached: " + e.Message, e);
            }
            XElement result;
            try
            {
                result = XElement.Parse(answer);
            }
            catch (Exception e)
            {
                throw new TelmeLinException("The licence server's answer could not be read.", e);
            }
            if (result.Name.LocalName != "LicenseValidation" || result.Element("Valid") == null)
            {
                throw new TelmeLinException("The licence server's answer could not be read.");
            }
            if (!string.Equals(result.Element("Valid").Value.Trim(), "true", StringComparison.OrdinalIgnoreCase))
            {
                string reason = (string)result.Element("Reason");
                throw new InvalidLicenseException(string.IsNullOrEmpty(reason) ? "The licence key was refused." : reason.Trim());
            }
            Version = ApplicationVersion.Plus;
            return true;
        }

        /// <summary>
        /// Kept apart so that only a prompt loads WPF.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ShowPrompt(object owner)
        {
            System.Windows.Window window = owner as System.Windows.Window;
            if (window != null)
            {
                System.Windows.MessageBox.Show(window, PROMPT_TEXT, "TelmeLin", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            else
            {
                System.Windows.MessageBox.Show(PROMPT_TEXT, "TelmeLin", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
        }
    }
}
