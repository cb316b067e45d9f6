using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Ralmelix.API;
using Ralmelix.Core;
using Ralmelix.Stubs;
using Xunit;

namespace Ralmelix.Tests;

/// <summary>
/// APIServer and ApiDomainDiscovery against the API stand-in on loopback. Base URLs are 127.0.0.1 literals, which
/// ApiDns leaves alone (it resolves no host for them).
/// </summary>
[Collection("APIServer")]
public sealed class ApiServerTests : IDisposable
{
    readonly ApiStub stub = new ApiStub(JobTestBase.FreePort(), "DE");
    static readonly HttpClient http = new HttpClient();

    public ApiServerTests()
    {
        APIServer.Init("1.0", "3");
        APIServer.SetAPIBaseUrls(new[] { stub.BaseUrl });
    }

    public void Dispose() => stub.Dispose();

    static async Task<string> Code<T>(Task<T> send, ApiStub stub, string email)
    {
        await send;
        return stub.LastCodeSentTo(email)!;
    }

    static async Task<string> Fails(Func<Task> call) => (await Assert.ThrowsAsync<ApiException>(call)).ErrorCode;

    async Task<string> NewAccount(string email, string password = "secret1")
    {
        var code = await Code(APIServer.SendRegistrationCode(email), stub, email);
        var created = await APIServer.Register("device-1", email, password, code);
        Assert.True(created!.HasData && created.AuthData.IsValid());
        return created.AuthData.AccessToken;
    }

    [Fact]
    public async Task RegisterLoginAndPasswords()
    {
        var code = await Code(APIServer.SendRegistrationCode("ann@example.com"), stub, "ann@example.com");
        Assert.Equal("InvalidVerificationCode", await Fails(() => APIServer.Register("d", "ann@example.com", "secret1", code == "0000" ? "1111" : "0000")));
        var created = await APIServer.Register("d", "ann@example.com", "secret1", code);
        var account = (await APIServer.GetAccountData(created!.AuthData.AccessToken))!.Account;
        Assert.Equal("ann@example.com", account.Email);
        Assert.True(account.IsExpired());
        Assert.Equal("EmailAlreadyTaken", await Fails(() => APIServer.SendRegistrationCode("ann@example.com")));

        Assert.Equal("InvalidCredentials", await Fails(() => APIServer.Login("ann@example.com", "wrong12")));
        var login = await APIServer.Login("ann@example.com", "secret1");
        Assert.True(login!.AuthData.IsValid());

        Assert.True(await APIServer.ChangeMyPassword(login.AuthData.AccessToken, "secret2"));
        await Fails(() => APIServer.Login("ann@example.com", "secret1"));

        code = await Code(APIServer.SendPasswordResetCode("ann@example.com"), stub, "ann@example.com");
        Assert.Equal("TooManyRequests", await Fails(() => APIServer.SendPasswordResetCode("ann@example.com")));
        stub.AdvanceClock(TimeSpan.FromMinutes(11));
        Assert.Equal("InvalidVerificationCode", await Fails(() => APIServer.ChangePassword("ann@example.com", code, "secret3")));
        code = await Code(APIServer.SendPasswordResetCode("ann@example.com"), stub, "ann@example.com");
        Assert.True(await APIServer.ChangePassword("ann@example.com", code, "secret3"));
        Assert.True((await APIServer.Login("ann@example.com", "secret3"))!.HasData);
    }

    [Fact]
    public async Task QrLogin()
    {
        await NewAccount("qr@example.com");
        var token = (await APIServer.GenerateLoginToken())!;
        Assert.True(token.ExpireDate > DateTime.Now);
        Assert.Equal("TokenNotActivated", await Fails(() => APIServer.LoginWithToken(token.LoginToken)));
        var activate = await http.PostAsync(stub.BaseUrl + "/login-tokens/activate",
            new StringContent("{\"token\":\"" + token.LoginToken + "\",\"email\":\"qr@example.com\"}"));
        Assert.True(activate.IsSuccessStatusCode);
        var login = await APIServer.LoginWithToken(token.LoginToken);
        Assert.Equal("qr@example.com", (await APIServer.GetAccountData(login!.AuthData.AccessToken))!.Account.Email);

        var late = (await APIServer.GenerateLoginToken())!;
        stub.AdvanceClock(TimeSpan.FromMinutes(6));
        Assert.Equal("TokenHasExpired", await Fails(() => APIServer.LoginWithToken(late.LoginToken)));
    }

    [Fact]
    public async Task BindEmailAndReferrer()
    {
        var ann = await NewAccount("a@example.com");
        var bob = await NewAccount("b@example.com");
        var annCode = (await APIServer.GetAccountData(ann))!.Account.ReferralCode;
        var bobCode = (await APIServer.GetAccountData(bob))!.Account.ReferralCode;
        Assert.False(string.IsNullOrEmpty((await APIServer.GetBindReferrerScreenConfig())!.ReferralCodeHint));

        Assert.Equal("BadParameters", await Fails(() => APIServer.BindReferralCode(ann, "x")));
        Assert.Equal("CantBindToOwnReferralCode", await Fails(() => APIServer.BindReferralCode(ann, annCode)));
        Assert.Equal("InvalidReferralCode", await Fails(() => APIServer.BindReferralCode(ann, "000000")));
        Assert.True(await APIServer.BindReferralCode(ann, bobCode));
        Assert.False((await APIServer.GetAccountData(ann))!.Account.canBindReferrer);
        Assert.Equal("ReferrerAlreadyBinded", await Fails(() => APIServer.BindReferralCode(ann, bobCode)));
        stub.AdvanceClock(TimeSpan.FromDays(8));
        Assert.Equal("BindPeriodExpired", await Fails(() => APIServer.BindReferralCode(bob, annCode)));

        Assert.Equal("EmailAlreadyTaken", await Fails(() => APIServer.SendRegistrationCode("b@example.com")));
        var code = await Code(APIServer.SendRegistrationCode("new@example.com"), stub, "new@example.com");
        Assert.Equal("InvalidVerificationCode", await Fails(() => APIServer.BindAccountEmail(ann, "new@example.com", "x")));
        Assert.True(await APIServer.BindAccountEmail(ann, "new@example.com", code));
        Assert.Equal("new@example.com", (await APIServer.GetAccountData(ann))!.Account.Email);
    }

    [Fact]
    public async Task NodesConnectAndPurchase()
    {
        var token = await NewAccount("pay@example.com");
        var nodes = (await APIServer.GetNodeList(token))!.Nodes;
        Assert.Contains(nodes, n => n.NodeType == VpnNodeType.FREE);
        Assert.Contains(nodes, n => n.NodeType == VpnNodeType.PRO);
        Assert.True(nodes.Select(n => n.Region).Distinct().Count() >= 3);
        var free = nodes.First(n => n.NodeType == VpnNodeType.FREE).IDName;
        var pro = nodes.First(n => n.NodeType == VpnNodeType.PRO).IDName;

        Assert.Equal("FreeTrialHasExpired", await Fails(() => APIServer.Connect(token, "d", "pc", free, false)));
        var subscribe = await APIServer.Connect(token, "d", "pc", pro, false);
        Assert.Equal("subscribe", subscribe!.Action);
        Assert.NotNull(subscribe.Dialog.Title);

        var plans = await APIServer.GetPaymentPlans();
        var methods = await APIServer.GetPaymentMethods(token);
        Assert.NotEmpty(plans);
        var payment = await APIServer.Purchase(token, plans[0], methods[0]);
        Assert.StartsWith(stub.BaseUrl + "/", payment!.PaymentUrl);
        Assert.Contains(payment.OrderUid, await http.GetStringAsync(payment.PaymentUrl));
        Assert.StartsWith(stub.BaseUrl, await APIServer.GenerateUrl(token, APIServer.UrlKind.Affiliate));

        stub.MarkPaid("pay@example.com");
        var connect = await APIServer.Connect(token, "d", "pc", pro, true);
        Assert.Equal("connect", connect!.Action);
        Assert.Equal("127.0.0.1", connect.ServerNode.Host);
        Assert.Equal(pro, connect.ServerNode.IDName);
        Assert.True(connect.AuthData.IsValid() && !connect.Account.IsExpired());
        Assert.Equal(AccountType.PRO, (await APIServer.GetAccountData(connect.AuthData.AccessToken))!.Account.Type);
        Assert.Equal("Unauthorized", await Fails(() => APIServer.GetAccountData("nobody")));
    }

    [Fact]
    public async Task ConfigUpdatesAndFailover()
    {
        var dead = "http://127.0.0.1:" + JobTestBase.FreePort();
        Assert.Equal("DE", (await APIServer.GetAppConfig(stub.BaseUrl))!.UserCountryIsoCode);
        Assert.Null(await APIServer.GetAppConfig(dead));

        stub.LatestBuild = 5;
        APIServer.SetAPIBaseUrls(new[] { dead, stub.BaseUrl });
        var updates = await APIServer.GetAppUpdateWithFiles(null);
        Assert.NotNull(updates!.App);
        foreach (var name in new[] { "geo.mmdb", "geo-all.mmdb" })
            Assert.NotEmpty(await http.GetByteArrayAsync(updates.Files.Single(f => f.Filename == name).Url));

        APIServer.SetAPIBaseUrls(new[] { dead });
        await Assert.ThrowsAsync<HttpRequestException>(() => APIServer.Login("a@example.com", "secret1"));
        Assert.Null(await APIServer.Connect("t", "d", "pc", "n", false));
        Assert.Null(await APIServer.GetNodeList("t"));
    }

    [Fact]
    public async Task ProbeAtAddressCarriesTheHostHeader()
    {
        var port = new Uri(stub.BaseUrl).Port;
        Assert.True(await APIServer.ProbeConfigAtAddress("http://localhost:" + port, "127.0.0.1"));
        Assert.False(await APIServer.ProbeConfigAtAddress("http://localhost:" + JobTestBase.FreePort(), "127.0.0.1"));
    }

    [Fact]
    public async Task DiscoveryTakesTheFirstServingDomain()
    {
        var dead = "http://127.0.0.1:" + JobTestBase.FreePort();
        using var second = new ApiStub(JobTestBase.FreePort(), "FR");
        var store = new MemoryStore();
        var sources = new List<Func<Task<IList<string>?>>>
        {
            () => throw new InvalidOperationException("source down"),
            () => Task.FromResult<IList<string>?>(new[] { dead }),
            () => Task.FromResult<IList<string>?>(new[] { dead, second.BaseUrl, stub.BaseUrl }),
        };
        string? applied = null;
        IList<string>? urls = null;
        Func<string, Task<ApiDomainDiscovery.ProbeOutcome>> probe = async domain =>
            await APIServer.GetAppConfig(domain) != null ? ApiDomainDiscovery.ProbeOutcome.Served : ApiDomainDiscovery.ProbeOutcome.Failed;

        Assert.True(await new ApiDomainDiscovery(sources, store).DetectAsync(
            async d => { var outcome = await probe(d); applied = d; return outcome; }, probe, u => urls = u));
        Assert.Equal(second.BaseUrl, applied);
        Assert.Equal(new[] { second.BaseUrl, stub.BaseUrl, dead }, urls);

        // The next run starts from the list that served.
        Assert.True(await new ApiDomainDiscovery(sources.Take(0).ToList(), store).DetectAsync(probe, probe, u => urls = u));
        Assert.Equal(second.BaseUrl, urls![0]);
    }

    sealed class MemoryStore : IApiStateStore
    {
        readonly Dictionary<string, string> entries = new();
        public string Read(string name) => entries.GetValueOrDefault(name)!;
        public void Write(string name, string contents) => entries[name] = contents;
    }
}
