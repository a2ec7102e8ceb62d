// Stand-in for the WPFLocalization library (not served by any registry): the Loc markup
// extension, LocalizationManager, LocalizeDictionary and ResxLocalizationProvider, with only the
// members TelmeLinUI calls. Strings are looked up in the resx named by ResxLocalizationProvider.
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.vistaheads.com/wpflocalization", "WPFLocalization")]

namespace WPFLocalization
{
    /// <summary>
    /// Markup extension that gives the localized string of a key.
    /// </summary>
    [MarkupExtensionReturnType(typeof(string))]
    public class LocExtension : MarkupExtension
    {
        public LocExtension()
        {
        }

        public LocExtension(string key)
        {
            Key = key;
        }

        /// <summary>
        /// The resource key.
        /// </summary>
        [ConstructorArgument("key")]
        public string Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return GetString(Key);
        }

        /// <summary>
        /// Returns the string of the key in the current UI culture, or the key itself when the
        /// dictionary has no entry for it.
        /// </summary>
        public static string GetString(string key)
        {
            return ResxLocalizationProvider.Resources.GetString(key, LocalizationManager.UICulture) ?? key;
        }
    }

    /// <summary>
    /// Holds the UI culture that strings are looked up in.
    /// </summary>
    public static class LocalizationManager
    {
        public static CultureInfo UICulture
        {
            get { return Thread.CurrentThread.CurrentUICulture; }
            set
            {
                Thread.CurrentThread.CurrentUICulture = value;
                CultureInfo.DefaultThreadCurrentUICulture = value;
            }
        }
    }

    /// <summary>
    /// Design-time culture of a window.
    /// </summary>
    public static class LocalizeDictionary
    {
        public static readonly DependencyProperty DesignCultureProperty =
            DependencyProperty.RegisterAttached("DesignCulture", typeof(string), typeof(LocalizeDictionary));

        public static string GetDesignCulture(DependencyObject obj)
        {
            return (string)obj.GetValue(DesignCultureProperty);
        }

        public static void SetDesignCulture(DependencyObject obj, string value)
        {
            obj.SetValue(DesignCultureProperty, value);
        }
    }

    /// <summary>
    /// Names the assembly and the resx dictionary that strings come from.
    /// </summary>
    public static class ResxLocalizationProvider
    {
        private static string defaultAssembly = "TelmeLinUI";
        private static string defaultDictionary = "MainRes";
        private static ResourceManager resources;

        public static readonly DependencyProperty DefaultAssemblyProperty =
            DependencyProperty.RegisterAttached("DefaultAssembly", typeof(string), typeof(ResxLocalizationProvider),
                new PropertyMetadata(OnDefaultAssemblyChanged));

        public static readonly DependencyProperty DefaultDictionaryProperty =
            DependencyProperty.RegisterAttached("DefaultDictionary", typeof(string), typeof(ResxLocalizationProvider),
                new PropertyMetadata(OnDefaultDictionaryChanged));

        public static string GetDefaultAssembly(DependencyObject obj)
        {
            return (string)obj.GetValue(DefaultAssemblyProperty);
        }

        public static void SetDefaultAssembly(DependencyObject obj, string value)
        {
            obj.SetValue(DefaultAssemblyProperty, value);
        }

        public static string GetDefaultDictionary(DependencyObject obj)
        {
            return (string)obj.GetValue(DefaultDictionaryProperty);
        }

        public static void SetDefaultDictionary(DependencyObject obj, string value)
        {
            obj.SetValue(DefaultDictionaryProperty, value);
        }

        private static void OnDefaultAssemblyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            defaultAssembly = (string)e.NewValue;
            resources = null;
        }

        private static void OnDefaultDictionaryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            defaultDictionary = (string)e.NewValue;
            resources = null;
        }

        internal static ResourceManager Resources
        {
            get
            {
                if (resources == null)
                {
                    resources = new ResourceManager(defaultAssembly + "." + defaultDictionary, Assembly.Load(defaultAssembly));
                }
                return resources;
            }
        }
    }
}
