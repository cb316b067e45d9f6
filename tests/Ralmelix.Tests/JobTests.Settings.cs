using System.Globalization;
using System.Net.Http;
using Ralmelix.API;
using Ralmelix.Core;
using Ralmelix.ViewModels;
using Xunit;

namespace Ralmelix.Tests;

/// <summary>
/// Jobs 25-34, the settings page. VmSettings and its dialogs are WPF: the tests take the settings the dialogs write
/// through a restart (user.config) and the layers the page calls.
/// </summary>
[Collection("APIServer")]
public sealed class JobTestsSettings : JobTestBase
{
    sealed class Seen : IProgress<double>
    {
        public readonly List<double> Values = new();
        public void Report(double value) => Values.Add(value);
    }

    [Fact]
    public async Task Job25_SmartRoutingCountriesAndGeoDatabase()
    {
        Restart(() =>
        {
            Settings.SmartRoutingCountries = " JP,xx,ir,jp";
            Settings.SmartRoutingUseDomainSuffixRules = false;
            Settings.SmartRoutingUdpDirect = true;
        });
        Assert.Equal(("jp,ir", false, true),
            (Settings.SmartRoutingCountries, Settings.SmartRoutingUseDomainSuffixRules, Settings.SmartRoutingUdpDirect));
        Assert.Equal("cn", CountryCatalog.Entries.First(e => e.Tier == CountryTier.Popular).Code);

        // Check: a newer geo-all offer is remembered, and answered from there while the backend is away.
        var offer = (await VPNApp.ResolveGeoAllDatabaseUpdate())!;
        Assert.True(Settings.IsGeoAllDatabaseUpdateAvailable);
        APIServer.SetAPIBaseUrls(new[] { DeadUrl() });
        Assert.Equal(offer.Url, (await VPNApp.ResolveGeoAllDatabaseUpdate()).Url);

        // Download with progress; staging moves it into the machine-wide data folder, which a test leaves alone.
        var file = Path.GetTempFileName();
        var progress = new Seen();
        await new FileDownloader(null).DownloadFileAsync(offer.Url, file, progress);
        Assert.Equal(1024, new FileInfo(file).Length);
        Assert.Equal(100, progress.Values.Last());
        File.Delete(file);
        Settings.CommitGeoAllDatabaseVersion(offer.Version, true);
        Assert.False(Settings.IsGeoAllDatabaseUpdateAvailable);
    }

    [Fact]
    public async Task GeoDownloadFailuresAreTransientAndReleaseTheFile()
    {
        var missing = Api.BaseUrl + "/files/none.mmdb";
        var failure = await Assert.ThrowsAsync<HttpRequestException>(() => SmartCountryDatabaseDownloader.DownloadAndStageAsync(missing, "geo-all.mmdb"));
        Assert.True(SmartCountryDatabaseDownloader.IsTransientNetworkFailure(failure));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            SmartCountryDatabaseDownloader.DownloadAndStageAsync(missing, "geo-all.mmdb", null, new CancellationToken(true)));
        // Neither left the file's gate taken.
        var again = SmartCountryDatabaseDownloader.DownloadAndStageAsync(missing, "GEO-ALL.mmdb");
        Assert.Same(again, await Task.WhenAny(again, Task.Delay(5000)));
        await Assert.ThrowsAsync<HttpRequestException>(() => again);
        Assert.False(SmartCountryDatabaseDownloader.IsTransientNetworkFailure(new InvalidOperationException()));
    }

    [Fact]
    public void Job26_BypassDomains()
    {
        // The list is normalised by VmSettings (WPF) before it is stored.
        Restart(() =>
        {
            Settings.BypassDomains = new[] { "example.com", "10.0.0.0/8" };
            Settings.ResolveBypassLocally = true;
        });
        Assert.Equal(new[] { "example.com", "10.0.0.0/8" }, Settings.BypassDomains);
        Assert.True(Settings.ResolveBypassLocally);
        Settings.BypassDomains = null!;
        Assert.Empty(Settings.BypassDomains);
    }

    [Fact]
    public void Job27_MtuOutOfRangeReadsAsDefault()
    {
        Restart(() => Settings.TunnelMtu = 9000);
        Assert.Equal(9000, Settings.TunnelMtu);
        foreach (var (stored, read) in new[] { (1280, 1280), (1279, 1500), (9001, 1500) })
        {
            Settings.TunnelMtu = stored;
            Assert.Equal(read, Settings.TunnelMtu);
        }
    }

    [Fact]
    public void Job28_VpnModeAndSocksPort()
    {
        Restart(() =>
        {
            Settings.VpnMode = VpnMode.Wintun;
            Settings.LocalSOCKS5Port = 65535;
            Settings.SystemWideProxy = false;
        });
        Assert.Equal((VpnMode.Wintun, 65535, false), (Settings.VpnMode, Settings.LocalSOCKS5Port, Settings.SystemWideProxy));
        Settings.LocalSOCKS5Port = 80;
        Assert.Equal(1080, Settings.LocalSOCKS5Port);
        // The dashboard's label; the in-use answer comes from the service (LocalServiceManagerTests).
        Assert.Contains("1080", VPNApp.BuildSocksModeLabel());
        Assert.Contains(LocalizationHelper.GetString("loc_SocksScopeLocalOnly"), VPNApp.BuildSocksModeLabel());
    }

    [Fact]
    public void Job29_OutboundAdapter()
    {
        var adapters = NetworkAdapters.GetSelectableAdapters().ToList();
        Assert.DoesNotContain(adapters, a => a.IPv4.StartsWith("127."));
        foreach (var adapter in adapters)
            Assert.True(NetworkAdapters.IsAvailable(adapter.Guid, null!) && NetworkAdapters.IsAvailable("gone", adapter.Name));
        Assert.False(NetworkAdapters.IsAvailable("gone", "gone"));
        Restart(() =>
        {
            Settings.OutboundInterfaceGuid = "{guid}";
            Settings.OutboundInterfaceName = "Ethernet 2";
        });
        Assert.Equal(("{guid}", "Ethernet 2"), (Settings.OutboundInterfaceGuid, Settings.OutboundInterfaceName));
    }

    [Fact]
    public void Job30_PerAppSplitTunnel()
    {
        // The running-process picker and file browser are WPF.
        Restart(() =>
        {
            Settings.PerAppExclude = new[] { "chrome.exe", "game.exe" };
            Settings.PerAppIncludeMode = true;
            Settings.PerAppIncludeLocalDns = true;
        });
        Assert.Equal(new[] { "chrome.exe", "game.exe" }, Settings.PerAppExclude);
        Assert.True(Settings.PerAppIncludeMode && Settings.PerAppIncludeLocalDns);
        Settings.PerAppExclude = null!;
        Assert.Empty(Settings.PerAppExclude);
    }

    [Fact]
    public void Job31_Language()
    {
        var (culture, uiCulture) = (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);
        try
        {
            // The texts on screen follow through LocalizationManager.UpdateValues (WPF).
            VPNApp.SwitchCulture("zh-CHT");
            Assert.Equal(("zh-CHT", "繁體中文", "全域"),
                (Settings.CultureCode, LocalizationHelper.CurrentLanguageName, LocalizationHelper.GetString("loc_RouteModeGlobal")));
            VPNApp.SwitchCulture("not a culture");
            Assert.Equal("zh-CHT", Settings.CultureCode);

            CultureInfo.CurrentUICulture = new CultureInfo("zh-TW");
            VPNApp.DetectCulture();
            Assert.Equal("zh-TW", Settings.CultureCode);
            CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
            VPNApp.DetectCulture();
            Assert.Equal("en-US", Settings.CultureCode);
        }
        finally
        {
            (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture) = (culture, uiCulture);
            LocalizationHelper.SwitchCulture("");
        }
    }

    [Fact]
    public void Job32_DebugLog()
    {
        Logger.Init("debug log");
        Logger.Enabled = false;
        Logger.Info("while off");
        Logger.Enabled = true;
        Logger.Warn("twice");
        Logger.Warn("twice");
        var log = ReadShared(Logger.LogFilePath!);
        Assert.DoesNotContain("while off", log);
        // DebugLogCollector.Collect reads the app's version off App (WPF); it condenses each log like this.
        Assert.Contains("[WARN] twice" + Environment.NewLine + "    (previous line repeated 1 more times",
            LogCondenser.Condense(new StringReader(log), "===== session start", 200 * 1024, 16 * 1024));

        Logger.Clear();
        Assert.False(File.Exists(Logger.OldLogFilePath));
        Logger.Info("after clear");
        Assert.Matches(@"^\d{4}-\d\d-\d\d [^\n]* \[INFO\] after clear\s*$", ReadShared(Logger.LogFilePath!));
    }

    [Fact]
    public async Task Job33_UpdatesFromTheAccountData()
    {
        var token = await SignedIn("updates@example.com");
        async Task Refresh() => await UpToPlatform(async () => Accounts.AppUpdateData = (await APIServer.GetAccountData(token))!.AppUpdateData);
        Api.LatestBuild = 4;
        await Refresh();
        Assert.True(Accounts.HasAppUpdate()); // NewVersionAvailable is raised on the UI thread (WPF)
        Api.LatestBuild = 3;
        await Refresh();
        Assert.False(Accounts.HasAppUpdate());
        Restart(() => Settings.CheckForUpdates = false);
        Assert.False(Settings.CheckForUpdates);
    }

    [Fact]
    public void Job34_StartWithWindowsCommand()
    {
        const string exe = @"C:\Program Files\Ralmelix\Ralmelix.exe";
        Assert.Equal("\"" + exe + "\" --minimized", AppUtil.BuildStartupCommand(exe, true));
        Assert.True(AppUtil.IsStartupCommandForApp(" \"c:\\program files\\ralmelix\\ralmelix.exe\" --MINIMIZED ", exe));
        Assert.True(AppUtil.IsStartupCommandMinimized(AppUtil.BuildStartupCommand(exe, true), exe));
        Assert.False(AppUtil.IsStartupCommandMinimized(AppUtil.BuildStartupCommand(exe), exe));
        Assert.False(AppUtil.IsStartupCommandForApp("\"" + exe + "\" --other", exe));
        Assert.False(AppUtil.IsStartupCommandForApp("\"D:\\Ralmelix.exe\"", exe));
        // The Run key and the service's start type: registry and service manager.
        Assert.False(Connection.LocalServiceManager.IsServiceAutoStartEnabled());
    }
}
