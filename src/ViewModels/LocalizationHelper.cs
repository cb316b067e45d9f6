using System;
using System.Globalization;
using Ralmelix.Localization;
using Ralmelix.Resources;

namespace Ralmelix.ViewModels
{
    /// <summary>
    /// Localized texts for view models, in the current UI culture. The culture itself is set by
    /// VPNApp.SwitchCulture, with a code from the language lists (zh-CHS, zh-CHT, en-US) or from
    /// VPNApp.DetectCulture (zh-CN, zh-TW, en-US).
    /// </summary>
    public static class LocalizationHelper
    {
        private static CultureInfo UICulture => LocalizationManager.ResourceCulture(CultureInfo.CurrentUICulture);

        public static string GetString(string key)
        {
            return Strings.ResourceManager.GetString(key, UICulture) ?? key;
        }

        /// <summary>
        /// The name of a country (alpha-2 code, any case) in the UI language. .NET names countries
        /// in the UI language only inside culture display names, "English (Germany)", so the part in
        /// brackets is taken. An unknown code comes back as it is.
        /// </summary>
        public static string GetCountryDisplayName(string code)
        {
            if (string.IsNullOrEmpty(code))
                return code ?? string.Empty;

            var current = CultureInfo.CurrentUICulture;
            // ICU knows zh-Hans and zh-Hant, not the zh-CHS/zh-CHT aliases.
            CultureInfo.CurrentUICulture = UICulture;
            try
            {
                var name = new CultureInfo("en-" + code).DisplayName;
                int open = name.IndexOfAny(new[] { '(', '（' });
                int close = name.LastIndexOfAny(new[] { ')', '）' });
                return open >= 0 && close > open ? name.Substring(open + 1, close - open - 1) : code.ToUpperInvariant();
            }
            catch (CultureNotFoundException)
            {
                return code.ToUpperInvariant();
            }
            finally
            {
                CultureInfo.CurrentUICulture = current;
            }
        }

        /// <summary>
        /// The culture code of the language lists that stands for the current UI culture.
        /// </summary>
        public static string SelectedCultureName
        {
            get
            {
                switch (CultureInfo.CurrentUICulture.Name)
                {
                    case "zh-CN":
                    case "zh-Hans":
                        return "zh-CHS";
                    case "zh-TW":
                    case "zh-Hant":
                        return "zh-CHT";
                    default:
                        return CultureInfo.CurrentUICulture.Name;
                }
            }
        }

        /// <summary>
        /// The current language as the language lists name it.
        /// </summary>
        public static string CurrentLanguageName
        {
            get
            {
                switch (SelectedCultureName)
                {
                    case "zh-CHS":
                        return "简体中文";
                    case "zh-CHT":
                        return "繁體中文";
                    default:
                        return "English";
                }
            }
        }

        /// <summary>
        /// Called by VPNApp.SwitchCulture once it has set the thread cultures (an empty code: the
        /// defaults). Points the Strings class at the resources of that culture, so its texts are
        /// in that language on every thread.
        /// </summary>
        public static void SwitchCulture(string cultureCode)
        {
            Strings.Culture = string.IsNullOrEmpty(cultureCode) ? null : LocalizationManager.ResourceCulture(new CultureInfo(cultureCode));
        }
    }
}
