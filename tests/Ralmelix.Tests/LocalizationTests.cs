using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using Ralmelix.ViewModels;
using Xunit;

namespace Ralmelix.Tests
{
    public class LocalizationTests
    {
        private static readonly Type StringsType = typeof(LocalizationHelper).Assembly.GetType("Ralmelix.Resources.Strings")!;

        private static readonly ResourceManager Manager = (ResourceManager)StringsType
            .GetProperty("ResourceManager", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;

        private static readonly CultureInfo[] Languages = { CultureInfo.InvariantCulture, new("zh-Hans"), new("zh-Hant") };

        // The loc_* keys that the code asks LocalizationHelper.GetString for (VmConnection builds the Region_ ones).
        private static readonly string[] LocKeys = (
            "AppIsUpToDate CheckForUpdatesFailed DebugLogStatusOff DebugLogStatusOn FavoritesWithCount OutboundAdapterAutomatic " +
            "OutboundAdapterFallbackIndicator OutboundAdapterIndicator RouteModeGlobal RouteModeSmartWithCountries " +
            "RouteModeSmartWithCountry SelectRouteMode ServiceAutoStartOff ServiceAutoStartOn SmartCountryTierOther " +
            "SmartCountryTierPopular SmartCountryTierYourCountry SocksScopeLocalOnly SocksScopeSystemWide SocksSummaryFormat " +
            "UpdateSettingsHeader VpnMode VpnModeSocks VpnModeTun").Split(' ')
            .Concat("AddTitle CountryNone Delete DeleteConfirm DeleteTitle EditTitle Invalid TestBusy TestOk TestProxyFailed TestServiceUnavailable TestStartFailed TestUnreachable Testing".Split(' ').Select(k => "CustomServer_" + k))
            .Concat("ExportTitle Exported ImportTitle Imported New NothingFound OpenFilter ReadFailed SaveFilter Unsupported Updates WriteFailed WrongPassword".Split(' ').Select(k => "CustomServers_" + k))
            .Concat("CheckFailed NotDownloaded UpdateFailed Updated VersionHint".Split(' ').Select(k => "SmartRoutingDatabase" + k))
            .Concat("Europe Asia NorthAmerica SouthAmerica Africa Oceania CustomServers".Split(' ').Select(k => "Region_" + k))
            .Select(k => "loc_" + k).ToArray();

        [Fact]
        public void EveryKeyHasAValueInEachLanguage()
        {
            var keys = StringsType.GetProperties(BindingFlags.Static | BindingFlags.NonPublic)
                .Where(p => p.PropertyType == typeof(string)).Select(p => p.Name).Concat(LocKeys).ToList();
            foreach (var language in Languages)
            {
                // Only the language's own file, without falling back to English.
                var set = Manager.GetResourceSet(language, true, false)!;
                Assert.Empty(keys.Where(k => string.IsNullOrWhiteSpace(set.GetString(k))));
            }
        }

        [Fact]
        public void EveryKeyOfTheViewsHasAValueInEachLanguage()
        {
            // The XAML files of the source tree, found above the test assembly.
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "src", "Ralmelix.csproj")))
                root = root.Parent!;
            var keys = Directory.GetFiles(Path.Combine(root.FullName, "src"), "*.xaml", SearchOption.AllDirectories)
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"\{loc:Loc\s+(\w+)").Select(m => m.Groups[1].Value))
                .Distinct().ToList();
            Assert.NotEmpty(keys);
            foreach (var language in Languages)
            {
                var set = Manager.GetResourceSet(language, true, false)!;
                Assert.Empty(keys.Where(k => string.IsNullOrWhiteSpace(set.GetString(k))));
            }
        }

        [Fact]
        public void FormattedStringsTakeTheCallersArguments()
        {
            // Each string that the code formats, with the number of arguments it passes.
            foreach (var entry in ("AppSettingsUnreadableErrorDialogText:1 AppStartupFailedDialogText:1 OutboundAdapterMissingWarningText:1 " +
                "SmartCountryAppliedMismatchUnknownText:1 SmartCountryAppliedMismatchWarningText:2 SocksPortScreenPortInUseWarningText:1 " +
                "PurchaseScreenPriceAmountTotalTemplate:1 PurchaseScreenPriceAmountPerDayTemplate:1 loc_RouteModeSmartWithCountry:1 " +
                "loc_RouteModeSmartWithCountries:2 loc_OutboundAdapterIndicator:1 loc_OutboundAdapterFallbackIndicator:1 " +
                "loc_FavoritesWithCount:1 loc_CustomServers_Exported:1 loc_CustomServers_Imported:1 loc_CustomServer_DeleteConfirm:1 " +
                "loc_CustomServer_TestOk:1 loc_CustomServer_TestUnreachable:1 loc_AppIsUpToDate:1 loc_SmartRoutingDatabaseVersionHint:1 " +
                "loc_SmartRoutingDatabaseUpdated:1 loc_SocksSummaryFormat:2").Split(' '))
            {
                var key = entry.Split(':')[0];
                int count = int.Parse(entry.Split(':')[1]);
                foreach (var language in Languages)
                {
                    var text = Manager.GetString(key, language)!;
                    _ = string.Format(text, Enumerable.Range(1, count).Select(i => (object)i).ToArray());
                    for (int i = 0; i < count; i++)
                        Assert.Matches(@"\{" + i + "[:}]", text);
                }
            }
        }

        [Fact]
        public void CultureCodesMapBothWays()
        {
            var saved = CultureInfo.CurrentUICulture;
            try
            {
                // UI culture > code of the language lists > the text that code reads.
                foreach (var entry in "zh-CN>zh-CHS>全局 zh-Hans>zh-CHS>全局 zh-CHS>zh-CHS>全局 zh-TW>zh-CHT>全域 zh-Hant>zh-CHT>全域 zh-CHT>zh-CHT>全域 en-US>en-US>Global".Split(' '))
                {
                    var parts = entry.Split('>');
                    CultureInfo.CurrentUICulture = new CultureInfo(parts[0]);
                    Assert.Equal(parts[1], LocalizationHelper.SelectedCultureName);
                    CultureInfo.CurrentUICulture = new CultureInfo(parts[1]);
                    Assert.Equal(parts[2], LocalizationHelper.GetString("loc_RouteModeGlobal"));
                }
            }
            finally
            {
                CultureInfo.CurrentUICulture = saved;
            }
        }
    }
}
