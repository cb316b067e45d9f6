using System.Xml;
using Ralmelix.API;
using Ralmelix.AppLogic;
using Ralmelix.Core;
using Xunit;

namespace Ralmelix.Tests;

/// <summary>
/// Jobs 1-8: start, its arguments, exit, the splash and its dialogs. App and VPNApp.Init are WPF; their steps are
/// taken one by one.
/// </summary>
[Collection("APIServer")]
public sealed class JobTestsStart : JobTestBase
{
    [Fact]
    public async Task Job01_StartReadsItsArgumentsLogAndStoredSession()
    {
        string[] args = { " --MINIMIZED", "--after-reset", "quit" };
        Assert.True(AppUtil.HasLaunchMinimizedArgument(args) && AppUtil.HasAfterResetArgument(args));
        Assert.Equal(new[] { "quit" }, AppUtil.StripModifierArguments(args));

        Logger.Init("first run");
        Logger.Info("left by the first run");
        Logger.Init("second run");
        Assert.Contains("left by the first run", ReadShared(Logger.OldLogFilePath!));
        Assert.StartsWith("===== session start", ReadShared(Logger.LogFilePath!));

        await SignedIn("start@example.com");
        var id = Accounts.GenerateOrRecoverUniqueIdentifier();
        Assert.Equal(id, new AccountManager(3, Settings).GenerateOrRecoverUniqueIdentifier());
        Assert.Equal(id, Settings.UniqueIdentifier);
    }

    [Fact]
    public void Job02_CorruptSettingsAreOfferedAReset()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
        File.WriteAllText(ConfigFile, "<configuration><userSettings");
        Assert.Equal(SettingsManager.LoadResult.Corrupt, Settings.LoadSettings());
        // Reset deletes the file and asks for the restart with --after-reset (a WPF dialog and a new process).
        Assert.True(Settings.ResetSettings());
        Assert.False(File.Exists(ConfigFile));
        Assert.Equal(SettingsManager.LoadResult.Loaded, Settings.LoadSettings());
        // Anything else is "unreadable": an error and exit, the file is kept.
        Assert.Equal(SettingsManager.LoadResult.Unreadable, SettingsManager.ClassifyLoadFailure(new IOException("locked")));
        Assert.Equal(SettingsManager.LoadResult.Corrupt,
            SettingsManager.ClassifyLoadFailure(new System.Configuration.ConfigurationErrorsException("bad", new XmlException())));
    }

    [Fact]
    public async Task Job03_ExitStopsTheTunnelWithinItsBound()
    {
        await Connection.LocalServiceManager.StartConnection(Request("de-1"));
        VPNApp.Shutdown();
        Assert.Equal(ConnectionState.Disconnected, (await Connection.LocalServiceManager.GetConnectionStatus())!.State);

        // A stop that hangs or fails never holds up or breaks the exit.
        Assert.False(VPNApp.WaitForStop(() => new TaskCompletionSource().Task, TimeSpan.FromMilliseconds(100)));
        Assert.False(VPNApp.WaitForStop(() => throw new IOException("gone"), TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void Job04_ServiceCommandsEndQuietlyWithoutTheServiceFile()
    {
        // Stops at AppUtil.IsAdministrator and the service manager (Windows); no ralmelix-service.exe beside the app.
        Assert.False(LocalServiceManager.InstallLocalService("ralmelix-service.exe"));
        Assert.False(LocalServiceManager.SetServiceAutoStart("ralmelix-service.exe", true));
        LocalServiceManager.StartLocalService("RalmelixService");
    }

    [Fact]
    public void Job05_ScreenshotRunWritesNoSettings()
    {
        // The run sets SuppressPersistence, as the fixture does; the captures themselves are WPF.
        Settings.NodeIDName = "de-1";
        Assert.False(File.Exists(ConfigFile));
        Restart(() => Settings.NodeIDName = "fr-1");
        Assert.True(File.Exists(ConfigFile));
        Assert.Equal("fr-1", Settings.NodeIDName);
    }

    [Fact]
    public async Task Job06_SplashFindsTheApiCountryUpdatesAndStoredSession()
    {
        async Task<ApiDomainDiscovery.ProbeOutcome> Probe(string domain, bool apply)
        {
            var config = await APIServer.GetAppConfig(domain);
            if (config != null && apply)
                VPNApp.SetDetectedCountryIsoCode(config.UserCountryIsoCode);
            return config != null ? ApiDomainDiscovery.ProbeOutcome.Served : ApiDomainDiscovery.ProbeOutcome.Failed;
        }

        // Discovery as the splash runs it; RALMELIX_API_URL points it at the stand-in.
        APIServer.SetAPIBaseUrls(new[] { DeadUrl() });
        Environment.SetEnvironmentVariable("RALMELIX_API_URL", Api.BaseUrl);
        try
        {
            Assert.True(await new ApiDomainDiscovery(null, null).DetectAsync(d => Probe(d, true), d => Probe(d, false), VPNApp.SetAPIUrls));
        }
        finally
        {
            Environment.SetEnvironmentVariable("RALMELIX_API_URL", null);
        }
        Assert.Equal("de", VPNApp.DetectedCountryIsoCode);
        // Through a tunnel already up the API sees the server's country: not trusted, the last trusted one stays.
        await Connection.LocalServiceManager.StartConnection(Request("fr-1"));
        var status = await Connection.LocalServiceManager.GetConnectionStatus();
        VPNApp.SetDetectedCountryIsoCode("FR", status!.State != ConnectionState.Connected);
        Assert.Equal("de", VPNApp.DetectedCountryIsoCode);

        Assert.Contains((await App.Account.GetAppUpdateWithFiles()).Files, f => f.Filename == "geo-all.mmdb");
        // Auto sign-in: a token the backend no longer knows leads to the sign-in screen; a good one loads the account
        // (up to the AccountChanged hop, WPF).
        StoreSession("stale");
        Assert.Equal(NetworkActionResult.Failure, await App.Account.TryLogin());
        await SignedIn("splash@example.com");
        await App.Account.TryLogin();
        Assert.Equal("splash@example.com", Settings.Account!.Email);
        Assert.Equal("splash@example.com", App.Account.DisplayName);
    }

    [Fact]
    public async Task Job07_FailedDetectionIsRetried()
    {
        var url = DeadUrl();
        Func<string, Task<ApiDomainDiscovery.ProbeOutcome>> probe = async domain =>
            await APIServer.GetAppConfig(domain) != null ? ApiDomainDiscovery.ProbeOutcome.Served : ApiDomainDiscovery.ProbeOutcome.Failed;
        try
        {
            Environment.SetEnvironmentVariable("RALMELIX_API_URL", url);
            Assert.False(await new ApiDomainDiscovery(null, null).DetectAsync(probe, probe, VPNApp.SetAPIUrls));
            // Retry once the API answers.
            Environment.SetEnvironmentVariable("RALMELIX_API_URL", Api.BaseUrl);
            APIServer.SetAPIBaseUrls(new[] { url });
            Assert.True(await new ApiDomainDiscovery(null, null).DetectAsync(probe, probe, VPNApp.SetAPIUrls));
            Assert.NotNull(await APIServer.GetBindReferrerScreenConfig());
        }
        finally
        {
            Environment.SetEnvironmentVariable("RALMELIX_API_URL", null);
        }
        Assert.True(VPNApp.IsWebUrl(VpnAppAccount.SupportUri.ToString()));
    }

    [Fact]
    public async Task Job08_UpdateOfferedToOlderBuildsOnly()
    {
        Api.LatestBuild = 5;
        var offer = (await App.Account.GetAppUpdateWithFiles()).App;
        Assert.Contains("5", offer.Version);
        Assert.True(VPNApp.IsWebUrl(offer.Url));
        APIServer.Init("1.0", "5");
        Assert.Null((await App.Account.GetAppUpdateWithFiles()).App);
        // No reply at all is null, which the settings' "check now" reports as a failed check.
        APIServer.SetAPIBaseUrls(new[] { DeadUrl() });
        Assert.Null(await App.Account.GetAppUpdateWithFiles());
    }
}
