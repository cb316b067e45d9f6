/*
 * Represents one selectable country in a picker list, keyed by a country code and a tier string.
 * It supplies a localized display name, a flag image loaded from the application's resources and
 * shared through a static cache, and a tooltip listing the country's domain suffixes in Unicode
 * form. IsSelected and IsVisible raise change notifications so bound views update whenever either
 * is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media.Imaging;
using Ralmelix.ViewModels.Utils;


namespace Ralmelix.ViewModels
{
    public class SmartCountryPickItem : PropertyChangedHandler
    {
        private const int FlagDecodePixelWidth = 56;

        /// <summary>
        /// Shared by every item in the process, and its keys compare case-insensitively, so "GB"
        /// and "gb" reuse one image; entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, BitmapImage> FlagCache =
            new Dictionary<string, BitmapImage>(StringComparer.OrdinalIgnoreCase);

        public string Code { get; }
        public string Tier { get; }

        public string DisplayName => LocalizationHelper.GetCountryDisplayName(Code);

        public BitmapImage FlagImage
        {
            get
            {
                BitmapImage cached;
                // The first access for a code builds the image, and later accesses for the same
                // code from any item return the cached instance.
                if (FlagCache.TryGetValue(Code, out cached))
                    return cached;

                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri($"pack://application:,,,/Resources/CountryFlags/{Code}.png", UriKind.Absolute);
                // Decodes at 56 pixels wide with the height scaled to keep the aspect ratio, so
                // the full-size PNG is not held in memory.
                image.DecodePixelWidth = FlagDecodePixelWidth;
                // OnLoad reads the whole file during EndInit, and Freeze makes the image read-only
                // so one instance can be shared between items and threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();

                FlagCache[Code] = image;
                return image;
            }
        }

        /// <summary>
        /// The match is case-sensitive, so only lowercase codes get the extra entries: "gb" yields
        /// uk and gb, while "GB" or "fr" yields just the code itself.
        /// </summary>
        private static string[] DomainSuffixesFor(string cc)
        {
            switch (cc)
            {
                case "ru":
                    return new[] { "ru", "su", "xn--p1ai" };
                case "ir":
                    return new[] { "ir", "xn--mgba3a4f16a" };
                case "ae":
                    return new[] { "ae", "xn--mgbaam7a8h" };
                case "gb":
                    return new[] { "uk", "gb" };
                default:
                    return new[] { cc };
            }
        }

        public string DomainsTooltip
        {
            get
            {
                var suffixes = DomainSuffixesFor(Code);
                var idn = new IdnMapping();
                var displayed = suffixes.Select(s =>
                {
                    // GetUnicode turns labels beginning with xn-- into Unicode and leaves plain
                    // ASCII labels unchanged; a label it rejects is shown raw instead of breaking
                    // the tooltip. For "gb" the result is the display name, a dash, then ".uk,
                    // .gb".
                    try { return "." + idn.GetUnicode(s); }
                    catch (ArgumentException) { return "." + s; }
                });

                return DisplayName + " — " + string.Join(", ", displayed);
            }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                // Raises the notification on every set, even when the value is unchanged.
                HandlePropertyChanged(() => IsSelected);
            }
        }

        private bool _isVisible = true;
        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                _isVisible = value;
                HandlePropertyChanged(() => IsVisible);
            }
        }

        public SmartCountryPickItem(string code, string tier, bool isSelected)
        {
            Code = code;
            Tier = tier;
            // Assigned to the field directly, so construction raises no change notification.
            _isSelected = isSelected;
        }
    }
}
