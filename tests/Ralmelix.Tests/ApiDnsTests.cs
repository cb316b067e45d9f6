using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ralmelix.Core;
using Xunit;

namespace Ralmelix.Tests;

// Providers and the store live in the test: no resolver is ever asked over the network.
public class ApiDnsTests
{
    const string Host = "api.example";
    const string Url = "https://api.example/v1/config";

    sealed class Provider(string name, params DnsAnswer[] answers) : IDnsProvider
    {
        public int Calls;
        public string Name => name;
        public Task<DnsAnswer> ResolveAsync(string hostname) =>
            Task.FromResult(answers[Math.Min(Interlocked.Increment(ref Calls) - 1, answers.Length - 1)]);
    }

    sealed class MemoryStore : IApiStateStore
    {
        readonly Dictionary<string, string> files = new();
        public string Read(string name) { lock (files) return files.GetValueOrDefault(name)!; }
        public void Write(string name, string contents) { lock (files) files[name] = contents; }
        public string[]? Stored() => JObject.Parse(Read("api-dns.json"))["hosts"]?[Host]?.ToObject<string[]>();
    }

    static string[] Ip(params int[] n) => n.Select(i => "192.0.2." + i).ToArray();
    static DnsAnswer A(double? ttl, params int[] n) => DnsAnswer.Resolved(Ip(n), ttl);

    DateTime clock = DateTime.UtcNow;
    readonly MemoryStore store = new();

    ApiDns Make(params IDnsProvider[] providers) =>
        new(providers, store, staggerSeconds: 0.2, now: () => clock, log: _ => { });

    static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(25);
        Assert.True(condition());
    }

    [Fact]
    public async Task Resolve_FallsPastAnUnreachableProvider_WhichCoolsDownForEveryHost()
    {
        var down = new Provider("down", DnsAnswer.Unavailable);
        var up = new Provider("up", A(null, 1, 2));
        var dns = Make(down, up);

        Assert.Equal(Ip(1)[0], await dns.ResolveUrlAsync(Url));
        Assert.Equal("up", dns.Provenance(Host));
        Assert.Equal(Ip(1, 2), store.Stored());
        var request = dns.ApplyResolvedAddress(Url);
        Assert.Equal(("https://192.0.2.1/v1/config", Host), (request.Url, request.HostHeader));
        Assert.Equal("https://192.0.2.1/v1/config?lang=en", dns.ApplyResolvedAddress(Url + "?lang=en").Url);

        await dns.ResolveAsync(Host);
        await dns.ResolveAsync("other.example");
        Assert.Equal((1, 2), (down.Calls, up.Calls));
    }

    [Fact]
    public async Task Resolve_NoAnswer_IsNullUntilNetworkChangeLiftsCooldowns()
    {
        var none = new Provider("none", DnsAnswer.NoRecord);
        var dns = Make(none);

        Assert.Null(await dns.ResolveAsync(Host));
        Assert.Null(await dns.ResolveAsync(Host));
        dns.NetworkChanged();
        await dns.ResolveAsync(Host);
        Assert.Equal(2, none.Calls);
    }

    [Fact]
    public async Task AdvanceUrl_StepsThroughAddresses_ConfirmPromotes_ThenInvalidatesAndResolvesAnew()
    {
        var dns = Make(new Provider("p", A(null, 1, 2), A(null, 7)));
        await dns.ResolveUrlAsync(Url);

        Assert.False(dns.AdvanceUrl("not a url"));
        Assert.True(dns.AdvanceUrl(Url));
        Assert.Equal(Ip(2)[0], dns.Address(Host));

        dns.Confirm(Host);
        Assert.Equal(Ip(2, 1), dns.Addresses(Host));
        Assert.Equal(Ip(2, 1), store.Stored());
        Assert.Equal(Ip(2)[0], dns.Address(Host));

        Assert.True(dns.AdvanceUrl(Url));
        Assert.False(dns.AdvanceUrl(Url));
        // The store is written after the cache, so the wait watches the store.
        await Until(() => store.Stored()?.SequenceEqual(Ip(7)) == true);
        Assert.Equal(Ip(7)[0], dns.Address(Host));
    }

    [Fact]
    public async Task InvalidateUrl_ProvesAtTheServiceUrl_AndCommitsFromTheFirstAddressThatPasses()
    {
        var dns = Make(new Provider("p", A(null, 1), A(null, 11, 12, 13)));
        await dns.ResolveUrlAsync(Url);
        var proofs = new List<(string, string)>();
        dns.Prove = (url, address) =>
        {
            lock (proofs) proofs.Add((url, address));
            return Task.FromResult(address == Ip(12)[0]);
        };

        dns.InvalidateUrl(Url);
        await Until(() => dns.Address(Host) == Ip(12)[0]);

        Assert.Equal(Ip(12, 13), dns.Addresses(Host));
        Assert.Equal(Ip(11, 12).Select(a => (Url, a)), proofs);
    }

    [Fact]
    public async Task StaleAnswer_IsServedWhileRefreshing_AndDroppedWhenNoCandidatePassesProve()
    {
        var dns = Make(new Provider("p", A(30, 1), A(null, 11, 12, 13, 14, 15)));
        await dns.ResolveAsync(Host);
        var proofs = 0;
        dns.Prove = (_, _) => { Interlocked.Increment(ref proofs); return Task.FromResult(false); };

        clock = clock.AddSeconds(31);
        Assert.Equal(Ip(1)[0], dns.Address(Host));
        await Until(() => store.Stored() == null);
        Assert.Null(dns.Addresses(Host));
        Assert.Equal(3, proofs);
    }

    [Theory]
    [InlineData(1, true)]
    [InlineData(25, false)]
    public async Task StoredAnswers_SeedTheNextLaunch_OnlyWhenUnderADayOld(int ageHours, bool seeded)
    {
        var hosts = new Dictionary<string, string[]> { [Host] = new[] { " 192.0.2.9 ", "10.1.2.3" } };
        store.Write("api-dns.json", JsonConvert.SerializeObject(new { storedAt = clock.AddHours(-ageHours), hosts }));
        var provider = new Provider("p", A(null, 50));
        var dns = Make(provider);

        Assert.Equal(Ip(seeded ? 9 : 50)[0], await dns.ResolveAsync(Host));
        Assert.Equal((seeded ? "seed" : "p", seeded ? 0 : 1), (dns.Provenance(Host), provider.Calls));
    }
}
