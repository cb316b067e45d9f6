using Newtonsoft.Json;
using Ralmelix.Core;
using Xunit;

namespace Ralmelix.Tests;

public class CustomServerTests
{
    static CustomServer Sample() => new CustomServer
    {
        Name = "Home box",
        Country = "de",
        Transport = "wss",
        Host = "::1",
        Port = 8443,
        Path = "/tunnel",
        ServerName = "front.example",
        Username = "alice",
    };

    static void AssertSameFields(CustomServer expected, CustomServer actual)
    {
        Assert.Equal(
            (expected.Name, expected.Country, expected.Transport, expected.Host, expected.Port, expected.Path, expected.ServerName, expected.Username),
            (actual.Name, actual.Country, actual.Transport, actual.Host, actual.Port, actual.Path, actual.ServerName, actual.Username));
    }

    [Fact]
    public void ShareLink_RoundTripsServerAndPassword_WithoutID()
    {
        var server = Sample();
        var link = CustomServerLink.Make(new CustomServerEntry(server, "p@ss:+/word"));

        var entry = Assert.Single(CustomServerLink.ParseLink(link));
        AssertSameFields(server, entry.Server);
        Assert.Equal("p@ss:+/word", entry.Password);
        // Links carry no id: the import matches by endpoint instead.
        Assert.NotEqual(server.ID, entry.Server.ID);
        Assert.True(entry.Server.SameEndpoint(server));
    }

    [Fact]
    public void DirectLink_ParsesIntoValidServer()
    {
        var entry = CustomServerLink.Parse("ralmelix+wss://bob:s%3Acret@[::1]:443/ws?sni=cdn.example&country=NL#My%20box");

        Assert.NotNull(entry);
        Assert.True(entry.Server.IsValid);
        Assert.Equal(("::1", 443, "/ws", "cdn.example", "nl", "My box", "bob", "s:cret"),
            (entry.Server.Host, entry.Server.Port, entry.Server.Path, entry.Server.EffectiveServerName,
             entry.Server.Country, entry.Server.Name, entry.Server.Username, entry.Password));
        Assert.Equal("wss://[::1]:443/ws", entry.Server.Summary);
    }

    [Theory]
    [InlineData(1, true)]
    [InlineData(2, false)]
    public void Export_RoundTrips_IDKeptOnlyInVersion1(int version, bool keepsID)
    {
        var withPassword = Sample();
        var withoutPassword = new CustomServer { Name = "Plain", Transport = "ws", Host = "127.0.0.1", Port = 80 };
        var text = CustomServerExport.Serialize(
            new[] { new CustomServerEntry(withPassword, "secret"), new CustomServerEntry(withoutPassword, null) },
            version, Formatting.Indented);

        var entries = CustomServerExport.Parse(text);

        Assert.NotNull(entries);
        Assert.Equal(2, entries.Count);
        AssertSameFields(withPassword, entries[0].Server);
        AssertSameFields(withoutPassword, entries[1].Server);
        Assert.Equal("secret", entries[0].Password);
        Assert.Null(entries[1].Password);
        Assert.Equal(keepsID, entries[0].Server.ID == withPassword.ID);
        Assert.All(entries, e => Assert.True(e.Server.IsValid));
    }

    [Theory]
    [InlineData("")]
    [InlineData("ralmelix+ws://127.0.0.1:80#x")]
    [InlineData("[1, 2]")]
    [InlineData("{\"format\":\"ralmelix-servers-encrypted\",\"version\":1,\"servers\":[]}")]
    [InlineData("{\"format\":\"ralmelix-servers\",\"version\":3,\"servers\":[]}")]
    [InlineData("{\"format\":\"ralmelix-servers\",\"version\":1}")]
    public void Export_ParseOfNonDocument_IsNull(string text)
    {
        Assert.Null(CustomServerExport.Parse(text));
    }

    [Fact]
    public void EncryptedExport_OpensWithItsPasswordOnly()
    {
        var plain = CustomServerExport.Serialize(new[] { new CustomServerEntry(Sample(), "secret") }, 1, Formatting.Indented);
        var encoded = EncryptedServerList.Seal(plain, "correct horse", 1000).Encode();

        var list = EncryptedServerList.Decode(encoded);
        Assert.NotNull(list);
        Assert.Null(CustomServerExport.Parse(encoded));
        var entry = Assert.Single(CustomServerExport.Parse(list.Open("correct horse"))!);
        AssertSameFields(Sample(), entry.Server);
        Assert.Equal("secret", entry.Password);

        Assert.Throws<EncryptedServerList.WrongPasswordException>(() => list.Open("wrong horse"));
    }

    [Fact]
    public void IDName_IdentifiesCustomServers()
    {
        var server = Sample();

        Assert.True(CustomServer.IsCustomIDName(server.IDName));
        Assert.Equal(server.ID, CustomServer.IDFromIDName(server.IDName));
        Assert.Equal(server.IDName, server.ToFullVpnNode().IDName);
        foreach (var other in new[] { null, "", "custom:", "de-frankfurt-1", "xcustom:abc" })
        {
            Assert.False(CustomServer.IsCustomIDName(other));
            Assert.Null(CustomServer.IDFromIDName(other));
        }
    }

    [Theory]
    [InlineData("::1", "[::1]")]
    [InlineData("[::1]", "[::1]")]
    [InlineData("127.0.0.1", "127.0.0.1")]
    [InlineData("vpn.example", "vpn.example")]
    public void FormatHost_BracketsIPv6Only(string host, string expected)
    {
        Assert.Equal(expected, CustomServer.FormatHost(host));
    }

    [Theory]
    [InlineData(" DE ", "de")]
    [InlineData("cn", "cn")]
    [InlineData("deu", null)]
    [InlineData("d1", null)]
    [InlineData("", null)]
    [InlineData(null, null)]
    public void CountryCatalog_NormalizesAlpha2(string? input, string? expected)
    {
        Assert.Equal(expected, CountryCatalog.NormalizeAlpha2(input));
        if (expected != null)
            Assert.True(CountryCatalog.Contains(expected));
    }
}
