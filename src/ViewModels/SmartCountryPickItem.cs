/*
 * Selectable country row that raises change notifications for IsSelected and IsVisible and builds
 * its flag image and domain tooltip on demand. Flag bitmaps are shared across every row through a
 * static cache keyed by code without regard to case, so each code's PNG is decoded once per
 * process. The tooltip maps the country code to one or more domain suffixes and shows each in
 * Unicode form where the IDN mapping accepts it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ralmelix.AppLogic;
using Ralmelix.ViewModels.Utils;

namespace Ralmelix.ViewModels
{
    public class SmartCountryPickItem : PropertyChangedHandler
    {
        public string Code { get; }

        public string Tier { get; }

        public string DisplayName => LocalizationHelper.GetCountryDisplayName(Code);

        public System.Windows.Media.Imaging.BitmapImage FlagImage
        {
            get
            {
                // A cache hit returns the same frozen bitmap instance to every row with that code.
                if (FlagCache.TryGetValue(Code, out var cached))
                    return cached;

                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri($"pack://application:,,,/Resources/CountryFlags/{Code}.png", UriKind.Absolute);
                bitmap.DecodePixelWidth = FlagDecodePixelWidth;
                // OnLoad reads the whole image during EndInit, and Freeze makes the bitmap
                // immutable so one instance can be shared; decoding at 56 pixels wide keeps the
                // cached copies small.
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();

                FlagCache[Code] = bitmap;
                return bitmap;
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
                    // GetUnicode converts ACE-encoded labels to Unicode; a label it rejects with
                    // ArgumentException is shown unchanged.
                    try { return "." + idn.GetUnicode(s); }
                    catch (ArgumentException) { return "." + s; }
                });
                // For "gb" this yields the display name, a dash, then ".uk, .gb".
                return DisplayName + " — " + string.Join(", ", displayed);
            }
        }

        /// <summary>
        /// Any code not listed falls back to the code itself as the only suffix.
        /// </summary>
        private static string[] DomainSuffixesFor(string cc)
        {
            switch (cc)
            {
                case "ru": return new[] { "ru", "su", "xn--p1ai" };
                case "ir": return new[] { "ir", "xn--mgba3a4f16a" };
                case "ae": return new[] { "ae", "xn--mgbaam7a8h" };
                case "gb": return new[] { "uk", "gb" };
                default: return new[] { cc };
            }
        }

        /// <summary>
        /// Static and shared by all instances; nothing in this class removes entries.
        /// </summary>
        private static readonly Dictionary<string, System.Windows.Media.Imaging.BitmapImage> FlagCache
            = new Dictionary<string, System.Windows.Media.Imaging.BitmapImage>(StringComparer.OrdinalIgnoreCase);

        private const int FlagDecodePixelWidth = 56;

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                HandlePropertyChanged(nameof(IsSelected));
            }
        }

        private bool _isVisible = true;
        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                _isVisible = value;
                HandlePropertyChanged(nameof(IsVisible));
            }
        }

        public SmartCountryPickItem(string code, string tier, bool isSelected)
        {
            Code = code;
            Tier = tier;
            // Assigns the field directly, so construction raises no change notification.
            _isSelected = isSelected;
        }
    }
}
