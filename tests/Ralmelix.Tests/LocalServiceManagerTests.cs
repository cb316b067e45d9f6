using System.Net;
using System.Net.Sockets;
using Ralmelix.API;
using Ralmelix.Core;
using Ralmelix.Stubs;
using Xunit;

namespace Ralmelix.Tests;

// LocalServiceManager against the service stand-in on a free loopback port.
public sealed class LocalServiceManagerTests : IDisposable
{
    private readonly string logFolder = Path.Combine(Path.GetTempPath(), "ralmelix-service-" + Guid.NewGuid().ToString("N"));
    private readonly ServiceStub stub;
    private readonly LocalServiceManager manager;

    public LocalServiceManagerTests()
    {
        int port = JobTestBase.FreePort();
        stub = new ServiceStub(port, logFolder);
        // The registry discovery path can't be read here, so the default port is used.
        manager = new LocalServiceManager("RalmelixService", "ralmelix-service.exe", port, "Ralmelix");
    }

    public void Dispose()
    {
        stub.Dispose();
        Directory.Delete(logFolder, true);
    }

    private static TunnelStartRequest Request(RoutingMode routing = RoutingMode.Global) => new TunnelStartRequest
    {
        Node = new FullVpnNode { IDName = "us-1", Host = "127.0.0.1", Port = 443 },
        DnsServer = DnsServer.Google,
        RoutingMode = routing,
        VpnMode = VpnMode.Socks,
        Socks5Port = JobTestBase.FreePort(),
        SmartCountries = new[] { "KE", "CN" },
        SmartDomainSuffixEnabled = true,
    };

    [Fact]
    public async Task StartConnectsWithTheNodeAndStopDisconnects()
    {
        var started = await manager.StartConnection(Request());
        Assert.Equal(ConnectionState.Connected, started!.State);
        Assert.Equal("us-1", started.NodeIDName);
        Assert.InRange(started.StartDate!.Value, DateTime.Now.AddMinutes(-1), DateTime.Now);
        Assert.Null(started.SmartCountriesApplied);
        Assert.Equal("us-1", (await manager.GetConnectionStatus())!.NodeIDName);

        Assert.Equal(ConnectionState.Disconnected, (await manager.StopConnection())!.State);
        var status = await manager.GetConnectionStatus();
        Assert.Equal(ConnectionState.Disconnected, status!.State);
        Assert.Null(status.StartDate);
    }

    [Theory]
    [InlineData("no-host", "invalid_node_address")]
    [InlineData("no-port", "invalid_node_address")]
    [InlineData("bad-dns", "invalid_dns_server")]
    [InlineData("socks-busy", "socks_port_in_use")]
    public async Task StartErrorsComeFromTheRequest(string fault, string error)
    {
        var request = Request();
        var busy = new TcpListener(IPAddress.Loopback, 0);
        busy.Start();
        switch (fault)
        {
            case "no-host": request.Node.Host = ""; break;
            case "no-port": request.Node.Port = 0; break;
            case "bad-dns": request.DnsServer = new DnsServer("bad", "Bad", DnsServerType.Google, "not-an-address", ""); break;
            case "socks-busy": request.Socks5Port = ((IPEndPoint)busy.LocalEndpoint).Port; break;
        }

        var reply = await manager.StartConnection(request);
        busy.Stop();

        Assert.Equal(ConnectionState.Disconnected, reply!.State);
        Assert.Equal(error, reply.Error);
    }

    [Fact]
    public async Task SmartModeEchoesWhatWasApplied()
    {
        var reply = await manager.StartConnection(Request(RoutingMode.Smart));
        Assert.Equal(new[] { "KE", "CN" }, reply!.SmartCountriesApplied);
        Assert.True(reply.SmartDomainSuffixEnabledApplied);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task TestServerConnectsToTheHost(bool listening)
    {
        var target = new TcpListener(IPAddress.Loopback, 0);
        target.Start();
        int port = ((IPEndPoint)target.LocalEndpoint).Port;
        if (!listening)
            target.Stop();

        var result = await manager.TestServer(new CustomServer { Host = "127.0.0.1", Port = port, Transport = "ws" }, "secret", false);
        target.Stop();

        Assert.Equal(listening, result.Ok);
        Assert.Equal(listening ? null : "unreachable", result.Error);
        Assert.Equal(listening, result.Milliseconds.HasValue);
    }

    [Fact]
    public async Task ClearServiceLogEmptiesTheLog()
    {
        var log = Path.Combine(logFolder, ServiceStub.LogFileName);
        Assert.Contains("starting RPC listener", File.ReadAllText(log));

        await manager.ClearServiceLog();

        Assert.DoesNotContain("starting RPC listener", File.ReadAllText(log));
    }

    [Fact]
    public async Task NothingListeningGivesNoReply()
    {
        var absent = new LocalServiceManager("RalmelixService", "ralmelix-service.exe", JobTestBase.FreePort(), "");

        Assert.Null(await absent.GetConnectionStatus());
        Assert.Null(await absent.StartConnection(Request()));
        Assert.Null(await absent.StopConnection());
        Assert.Equal(ServerTestResult.ServiceUnavailable, (await absent.TestServer(new CustomServer { Host = "127.0.0.1", Port = 1 }, "", false)).Error);
    }
}
