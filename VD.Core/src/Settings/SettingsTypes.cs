using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace VD.Core.Settings
{
    /// <summary>
    /// How the scheduler works: 0 = it only starts tasks, 1 = it starts and stops them.
    /// </summary>
    public enum SchedulerTypes
    {
        Start = 0,
        StartStop = 1
    }

    /// <summary>
    /// A user interface language.
    /// </summary>
    public class SupportedLanguage
    {
        public SupportedLanguage(CultureInfo code)
        {
            Code = code;
            Name = code.NativeName;
        }

        /// <summary>
        /// Name shown in the language list.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The culture; its Name is what the settings store.
        /// </summary>
        public CultureInfo Code { get; private set; }
    }

    /// <summary>
    /// The languages the program has texts for.
    /// </summary>
    public static class SupportedLanguages
    {
        /// <summary>
        /// The built-in English texts ("en-US"), then every culture that has a satellite resource
        /// folder ("de-DE\*.resources.dll") beside the program.
        /// </summary>
        public static IEnumerable<SupportedLanguage> Languages
        {
            get
            {
                List<SupportedLanguage> languages = new List<SupportedLanguage> { new SupportedLanguage(CultureInfo.GetCultureInfo("en-US")) };
                foreach (string folder in Directory.GetDirectories(AppDomain.CurrentDomain.BaseDirectory))
                {
                    string name = Path.GetFileName(folder);
                    CultureInfo culture;
                    try
                    {
                        culture = CultureInfo.GetCultureInfo(name);
                    }
                    catch (ArgumentException)
                    {
                        continue;
                    }
                    if (!culture.IsNeutralCulture && culture.Name != "en-US" && Directory.GetFiles(folder, "*.resources.dll").Any())
                    {
                        languages.Add(new SupportedLanguage(culture));
                    }
                }
                return languages;
            }
        }
    }
}
