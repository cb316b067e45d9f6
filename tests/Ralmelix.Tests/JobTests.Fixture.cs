using System.Configuration;
using System.Net;
using System.Net.Sockets;
using Ralmelix.API;
using Ralmelix.AppLogic;
using Ralmelix.Core;
using Ralmelix.Stubs;
using Xunit;

// The tests share the process-wide settings, VPNApp and APIServer state: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralmelix.Tests;

/// <summary>
/// What each job test starts from: both stand-ins on free loopback ports, APIServer pointed at the API stand-in, the
/// settings at their defaults (kept in memory; user data goes to a temporary XDG_DATA_HOME), and VPNApp's managers
/// built as VPNApp.Init builds them (Init itself shows WPF dialogs, so its steps are taken here).
/// </summary>
public abstract class JobTestBase : IDisposable
{
    static readonly string Home = Directory.CreateTempSubdirectory("ralmelix-jobs").FullName;

    static JobTestBase()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        SettingsManager.SuppressPersistence = true;
        AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
        {
            try
            {
                Directory.Delete(Home, true);
            }
            catch (IOException)
            {
            }
        };
    }

    protected readonly ApiStub Api = new ApiStub(FreePort(), "DE");
    protected readonly ServiceStub Service;
    protected readonly string ServiceLogFolder = Path.Combine(Home, Guid.NewGuid().ToString("N"));
    protected readonly SettingsManager Settings = new SettingsManager();
    protected readonly ConnectionManager Connection;
    protected readonly CustomServerStore Servers;
    protected readonly VpnAppStub App = new VpnAppStub(null!);
    protected AccountManager Accounts = null!;

    protected static SettingsBase Raw => Ralmelix.Properties.Settings.Default;

    protected static string ConfigFile =>
        ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;

    protected JobTestBase()
    {
        var port = FreePort();
        Service = new ServiceStub(port, ServiceLogFolder);
        APIServer.Init("1.0", "3");
        APIServer.SetAPIBaseUrls(new[] { Api.BaseUrl });
        Ralmelix.Properties.Settings.Default.Reload();
        VPNApp.SettingsManager = Settings;
        Servers = new CustomServerStore(Settings);
        Connection = new ConnectionManager("RalmelixService", "ralmelix-service.exe", port, "");
        SetStatic(nameof(VPNApp.CustomServers), Servers);
        SetStatic(nameof(VPNApp.ConnectionManager), Connection);
        SetStatic(nameof(VPNApp.DetectedCountryIsoCode), null);
        SetStatic(nameof(VPNApp.IsInitialized), true);
        SetAccounts(new AccountManager(3, Settings));
    }

    public void Dispose()
    {
        Connection.StopConnectionStatusChecks();
        Api.Dispose();
        Service.Dispose();
        Directory.Delete(ServiceLogFolder, true);
        if (File.Exists(ConfigFile))
            File.Delete(ConfigFile);
    }

    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// A log file as the debug log reads it, while the logger still writes it.
    /// </summary>
    protected static string ReadShared(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(stream).ReadToEnd();
    }

    protected static string DeadUrl() => "http://127.0.0.1:" + FreePort();

    static void SetStatic(string name, object? value) => typeof(VPNApp).GetProperty(name)!.SetValue(null, value);

    void SetAccounts(AccountManager accounts)
    {
        Accounts = accounts;
        SetStatic(nameof(VPNApp.AccountManager), accounts);
        SetStatic(nameof(VPNApp.LocationsManager), new LocationsManager(accounts));
    }

    /// <summary>
    /// A step whose end stores tokens (DPAPI) or hops to the UI thread (VPNApp.InvokeOnMainThread, WPF). Linux has
    /// neither, so there the step throws at that point; the test checks what the step did before it.
    /// </summary>
    protected static async Task UpToPlatform(Func<Task> step)
    {
        try
        {
            await step();
        }
        catch (Exception e) when (e is PlatformNotSupportedException
                                  || e is FileNotFoundException f && f.FileName?.StartsWith("Presentation") == true)
        {
        }
    }

    /// <summary>
    /// An account made at the API stand-in; its access token.
    /// </summary>
    protected async Task<string> NewAccount(string email, string password = "secret1")
    {
        await APIServer.SendRegistrationCode(email);
        return (await APIServer.Register("device", email, password, Api.LastCodeSentTo(email)!))!.AuthData.AccessToken;
    }

    /// <summary>
    /// What the next start finds after a sign-in: the tokens in the settings (plain text, as stored before DPAPI,
    /// which SettingsManager still reads) and the managers VPNApp.Init builds on them.
    /// </summary>
    protected async Task<string> SignedIn(string email)
    {
        var token = await NewAccount(email);
        StoreSession(token);
        Assert.True(VPNApp.IsAuthenticated);
        return token;
    }

    protected void StoreSession(string token)
    {
        Raw["AccessToken"] = token;
        Raw["RefreshToken"] = "refresh";
        SetAccounts(new AccountManager(3, Settings));
    }

    /// <summary>
    /// Settings written to user.config and read back by LoadSettings, as on the next start.
    /// </summary>
    protected void Restart(Action change)
    {
        SettingsManager.SuppressPersistence = false;
        try
        {
            change();
            Ralmelix.Properties.Settings.Default.Reload();
            Assert.Equal(SettingsManager.LoadResult.Loaded, Settings.LoadSettings());
        }
        finally
        {
            SettingsManager.SuppressPersistence = true;
        }
    }

    protected static TunnelStartRequest Request(string node, RoutingMode routing = RoutingMode.Global) => new TunnelStartRequest
    {
        Node = new FullVpnNode { IDName = node, Host = "127.0.0.1", Port = 443 },
        DnsServer = DnsServer.Google,
        RoutingMode = routing,
        VpnMode = VpnMode.Wintun,
        SmartCountries = new[] { "cn" },
    };
}
