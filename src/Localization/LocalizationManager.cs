using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace Ralmelix.Localization
{
    /// <summary>
    /// Hands out the resource managers that views name in XAML and refreshes the localized texts
    /// on screen after a culture switch.
    /// </summary>
    public static class LocalizationManager
    {
        private static readonly Dictionary<string, ResourceManager> managers = new Dictionary<string, ResourceManager>();

        /// <summary>
        /// The language lists use the old codes zh-CHS and zh-CHT. With ICU their parent chain
        /// skips zh-Hans/zh-Hant, so resources (and ICU display names) are looked up under these.
        /// </summary>
        private static readonly Dictionary<string, string> resourceCultureNames =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["zh-CHS"] = "zh-Hans", ["zh-CHT"] = "zh-Hant" };

        /// <summary>
        /// The managers are cached, so every view that names the same resources shares one.
        /// </summary>
        public static ResourceManager LoadResourceManager(Type type)
        {
            return Cached(type.AssemblyQualifiedName!, () => new ResourceManager(type));
        }

        public static ResourceManager LoadResourceManager(string assemblyName, string baseName)
        {
            return Cached(assemblyName + "|" + baseName, () => new ResourceManager(baseName, Assembly.Load(assemblyName)));
        }

        private static ResourceManager Cached(string key, Func<ResourceManager> create)
        {
            lock (managers)
            {
                if (!managers.TryGetValue(key, out var manager))
                    managers[key] = manager = create();
                return manager;
            }
        }

        /// <summary>
        /// The culture whose resources stand for the given UI culture: zh-CHS and zh-CHT map to
        /// zh-Hans and zh-Hant, every other culture is itself.
        /// </summary>
        public static CultureInfo ResourceCulture(CultureInfo culture)
        {
            return resourceCultureNames.TryGetValue(culture.Name, out var name) ? CultureInfo.GetCultureInfo(name) : culture;
        }

        /// <summary>
        /// Sets every live localized text on screen again in the current UI culture. Runs on the
        /// UI thread.
        /// </summary>
        public static void UpdateValues()
        {
            LocExtension.UpdateTargets();
        }
    }
}
