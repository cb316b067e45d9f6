using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;
using Ralmelix.API;
using Ralmelix.AppLogic;
using Ralmelix.Core;
using Ralmelix.ViewModels;
using Xunit;

namespace Ralmelix.Tests;

/// <summary>
/// Jobs 14, 16-24, 35 and 40: the server list, the tunnel and custom servers. VPNApp.StartConnection begins with the
/// service check (service manager, WPF dialogs), so connecting goes through the layers it calls; every state change
/// of ConnectionManager ends in the status hop (WPF), after the state is set.
/// </summary>
[Collection("APIServer")]
public sealed class JobTestsConnection : JobTestBase
{
    static CustomServer Box(string name, string host, int port = 80) =>
        new CustomServer { Name = name, Transport = "ws", Host = host, Port = port };

    static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 50 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }

    [Fact]
    public void Job14_ShellOpensWebPagesOnly()
    {
        // Links from the backend and the support link go to the browser; anything else is refused.
        foreach (var url in new[] { "", "file:///etc/passwd", "javascript:alert(1)", "calc.exe", "ftp://example.com/" })
            Assert.False(VPNApp.OpenWebPageUrl(url));
        Assert.True(VPNApp.IsWebUrl(VpnAppAccount.SupportUri.ToString()));
    }

    [Fact]
    public async Task Job16_ServerListCustomServersFirstFavoritesRemembered()
    {
        await SignedIn("list@example.com");
        var home = Box("Home", "127.0.0.1");
        Servers.Save(home, "");
        App.Connection.Init();
        var changes = 0;
        App.Connection.NodesChanged += (sender, e) => changes++;
        await App.Connection.RefreshNodesAndDnsServers();
        var nodes = App.Connection.Nodes;
        Assert.Equal((home.IDName, "custom"), (nodes[0].NodeId, nodes[0].Region));
        Assert.Equal(new[] { "north_america", "europe", "asia" }, nodes.Skip(1).Select(n => n.Region).Distinct());

        Servers.Delete(home);
        Assert.Equal(1, changes);
        Assert.DoesNotContain(App.Connection.Nodes, n => n.Region == "custom");

        Restart(() =>
        {
            Settings.ToggleFavoriteNode(nodes[3].NodeId);
            Settings.ToggleFavoriteNode(nodes[1].NodeId);
            Settings.ToggleExpandedRegion("asia", true);
            Settings.NodeIDName = nodes[1].NodeId;
        });
        Assert.Equal(new[] { nodes[3].NodeId, nodes[1].NodeId }, Settings.FavoriteNodeIDNames.Cast<string>());
        Assert.Equal(new[] { "asia" }, Settings.ExpandedRegions.Cast<string>());
        Assert.Equal(nodes[1].NodeId, Settings.NodeIDName);
    }

    [Fact]
    public async Task Job17_ConnectAndDisconnect()
    {
        await SignedIn("vpn@example.com");
        var device = Accounts.GenerateOrRecoverUniqueIdentifier();
        var connect = () => Accounts.Connect(device, Environment.MachineName, "nl-ams-1", Settings.EnhancedMode);
        var subscribe = await connect();
        Assert.Equal("subscribe", subscribe!.Action); // VPNApp shows its dialog, then the purchase screen
        Api.MarkPaid("vpn@example.com");
        var reply = (await connect())!;
        await UpToPlatform(() => Task.Run(() => Accounts.SaveConnectAuthData(reply.AuthData)));
        Assert.Equal(reply.AuthData.AccessToken, Accounts.AuthData!.AccessToken);

        var request = Request("", RoutingMode.Smart);
        request.Node = reply.ServerNode;
        request.ProxyToken = reply.ProxyToken;
        request.SmartCountries = VPNApp.ResolveEffectiveSmartCountries().ToArray();
        await UpToPlatform(() => Connection.StartConnection(request));
        Assert.True(Connection.IsConnected);
        Assert.Equal("nl-ams-1", Connection.NodeIDName);
        Assert.Equal(request.SmartCountries, Connection.SmartCountriesApplied);

        await App.Connection.Disconnect();
        Assert.True(Connection.IsDisconnected);
        Assert.Equal(ConnectionState.Disconnected, (await Connection.LocalServiceManager.GetConnectionStatus())!.State);
    }

    [Fact]
    public async Task StartFailureKeepsTheServiceErrorAndNoReplyKeepsTheState()
    {
        var request = Request("de-fra-free");
        request.Node.Host = "";
        await UpToPlatform(() => Connection.StartConnection(request));
        Assert.Equal("invalid_node_address", Connection.LastStartError);
        Assert.True(Connection.IsDisconnected);

        await UpToPlatform(() => Connection.StartConnection(Request("de-fra-free")));
        Service.Dispose();
        Assert.False(await Connection.StartConnection(Request("nl-ams-1")));
        Assert.Null(Connection.LastStartError);
        Assert.Equal("de-fra-free", Connection.NodeIDName);
        Assert.False(await App.Connection.WaitUntilDisconnected(TimeSpan.FromMilliseconds(300)));
    }

    [Fact]
    public void Job18_NoServiceManagerNothingToRepair()
    {
        // The shield and the recovery banner follow these; off Windows the service manager can't be asked.
        var service = Connection.LocalServiceManager;
        Assert.False(service.IsLocalServiceInstalled() || service.CanStartLocalService()
                     || service.IsUnrecoverableStartupFailure() || service.IsLocalServiceFileExists());
    }

    [Fact]
    public async Task Job19_DnsServerPicked()
    {
        Settings.DnsServerIDName = "CloudFlare";
        await App.Connection.RefreshNodesAndDnsServers();
        Assert.Equal("cloudflare", App.Connection.SelectedDnsServer.IDName);
        var changed = false;
        App.Connection.SelectedDnsServerChanged += (sender, e) => changed = true;
        App.Connection.SelectDnsServer(App.Connection.DnsServers.Single(d => d.ServerType == DnsServerType.AdGuard));
        Assert.True(changed);

        var request = Request("de-fra-free");
        request.DnsServer = DnsServer.GetServerByIDName(Settings.DnsServerIDName);
        await UpToPlatform(() => Connection.StartConnection(request));
        Assert.True(Connection.IsConnected);
        Assert.Same(DnsServer.Google, DnsServer.GetServerByIDName("removed"));
    }

    [Fact]
    public void Job20_RoutingMode()
    {
        var changes = 0;
        App.Connection.SelectedRoutingModeChanged += (sender, e) => changes++;
        Restart(() =>
        {
            App.Connection.SelectedRoutingMode = RoutingMode.Global;
            App.Connection.AllowIntranet = false;
        });
        Assert.Equal((RoutingMode.Global, false, 2), (App.Connection.SelectedRoutingMode, App.Connection.AllowIntranet, changes));
        Raw["RoutingModeIDName"] = "cn";
        Assert.Equal(RoutingMode.Smart, App.Connection.SelectedRoutingMode);

        // Smart routing applies the user's countries, else the detected country, else cn.
        Assert.Equal(new[] { "cn" }, VPNApp.ResolveEffectiveSmartCountries());
        VPNApp.SetDetectedCountryIsoCode("KE");
        Assert.Equal(new[] { "ke" }, VPNApp.ResolveEffectiveSmartCountries());
        App.Connection.SmartRoutingCountries = " JP,xx,ir,jp";
        Assert.Equal(new[] { "jp", "ir" }, VPNApp.ResolveEffectiveSmartCountries());
    }

    [Fact]
    public async Task Job21_CustomServerAddEditDeleteTest()
    {
        var target = new TcpListener(IPAddress.Loopback, 0);
        target.Start();
        var box = Box("Box", "127.0.0.1", ((IPEndPoint)target.LocalEndpoint).Port);
        var changes = 0;
        Servers.Changed += (sender, e) => changes++;
        Servers.Save(Box("First", "first.example"), "");
        Servers.Save(box, "");
        var edited = box.Clone();
        edited.Name = "Box 2";
        Servers.Save(edited, "");
        Assert.Equal(new[] { "First", "Box 2" }, Servers.All.Select(s => s.Name));

        var test = await Connection.LocalServiceManager.TestServer(Servers.Find(box.IDName), Servers.Password(box), Settings.DebugLoggingEnabled);
        target.Stop();
        Assert.True(test.Ok);

        Settings.ToggleFavoriteNode(box.IDName);
        Servers.Delete(box);
        Assert.Null(Servers.Find(box.IDName));
        Assert.Empty(Settings.FavoriteNodeIDNames);
        Assert.Equal(4, changes);
    }

    [Fact]
    public void Job22_ShareCustomServer()
    {
        var box = new CustomServer { Name = "Shared", Host = "vpn.example", ServerName = "cdn.example", Username = "ann" };
        Servers.Save(box, "");
        // The password as stored before DPAPI (plain text); DPAPI can't run here.
        Raw["CustomServerSecrets"] = "{\"" + box.ID + "\":\"p@ss:+/word\"}";
        // The same link is copied or shown as a QR code (WPF); the receiver pastes it.
        var entry = Assert.Single(CustomServerTransfer.ReadText(CustomServerLink.Make(Servers.Entry(box))).Entries);
        Assert.True(entry.Server.SameEndpoint(box));
        Assert.Equal(("Shared", "cdn.example", "ann", "p@ss:+/word"),
            (entry.Server.Name, entry.Server.ServerName, entry.Server.Username, entry.Password));
    }

    [Fact]
    public void Job23_ImportCustomServers()
    {
        Servers.Save(Box("Old", "10.0.0.1"), "");
        var read = CustomServerTransfer.ReadText("ralmelix+ws://10.0.0.1:80/#Renamed\n\nralmelix+wss://b.example:443/ws#B\nnot a link");
        Assert.Equal(2, Servers.Import(read.Entries));
        Assert.Equal(new[] { "Renamed", "B" }, Servers.All.Select(s => s.Name));

        var export = CustomServerExport.Serialize(new[] { new CustomServerEntry(Box("C", "c.example"), null) }, 1, Formatting.None);
        var encrypted = CustomServerTransfer.ReadText(EncryptedServerList.Seal(export, "pw", 1000).Encode()).Encrypted;
        Assert.Equal(1, Servers.Import(CustomServerTransfer.ReadText(encrypted.Open("pw")).Entries));
        Assert.Equal(3, Servers.All.Count);
        Assert.NotNull(CustomServerTransfer.ReadText("nothing to import").Failure);
    }

    [Fact]
    public void Job24_ExportCustomServers()
    {
        Servers.Save(Box("A", "a.example"), "");
        Servers.Save(Box("B", "b.example"), "");
        var export = CustomServerExport.Serialize(Servers.All.Select(Servers.Entry), 1, Formatting.Indented);
        var file = EncryptedServerList.Seal(export, "pw", 1000).Encode();
        // Importing the file again updates the same servers instead of adding copies.
        var entries = CustomServerTransfer.ReadText(CustomServerTransfer.ReadText(file).Encrypted.Open("pw")).Entries;
        entries[1].Server.Name = "B 2";
        Assert.Equal(2, Servers.Import(entries));
        Assert.Equal(new[] { "A", "B 2" }, Servers.All.Select(s => s.Name));
    }

    [Fact]
    public async Task Job35_EnhancedModeSentWithConnect()
    {
        await SignedIn("fast@example.com");
        Api.MarkPaid("fast@example.com");
        Restart(() => Settings.EnhancedMode = true);
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            await Accounts.Connect(Accounts.GenerateOrRecoverUniqueIdentifier(), "pc", "jp-tyo-1", Settings.EnhancedMode);
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Contains("to jp-tyo-1 (device pc, enhanced True)", output.ToString());
    }

    [Fact]
    public async Task Job40_StatusPolledAndApiAddressRefreshed()
    {
        await Connection.LocalServiceManager.StartConnection(Request("hk-hkg-1"));
        Connection.StartConnectionStatusChecks();
        await Until(() => Connection.IsConnected && Connection.NodeIDName == "hk-hkg-1");
        Service.Dispose();
        await Until(() => Connection.IsDisconnected); // after three polls without a reply

        // ApiDns: after a network change the old address is served while the new answer is proved.
        var answer = "198.51.100.1";
        var dns = new ApiDns(new IDnsProvider[] { new Provider(() => answer) }, staggerSeconds: 0, log: _ => { });
        dns.Prove = (url, address) => Task.FromResult(true);
        Assert.Equal(answer, await dns.ResolveAsync("api.example"));
        answer = "198.51.100.2";
        dns.NetworkChanged();
        Assert.Equal("198.51.100.1", dns.Address("api.example"));
        await Until(() => dns.Address("api.example") == "198.51.100.2");
    }

    sealed class Provider(Func<string> answer) : IDnsProvider
    {
        public string Name => "loopback-test";
        public Task<DnsAnswer> ResolveAsync(string hostname) => Task.FromResult(DnsAnswer.Resolved(new[] { answer() }, null));
    }
}
