using System.Net.Http;
using Ralmelix.API;
using Ralmelix.AppLogic;
using Ralmelix.Core;
using Ralmelix.ViewModels;
using Xunit;

namespace Ralmelix.Tests;

/// <summary>
/// Jobs 9-13, 15 and 36-39: the account through VpnAppAccount, VpnAppPayments and AccountManager. A sign-in ends in
/// storing the tokens (DPAPI) and the AccountChanged hop (WPF): the tests check what comes before.
/// </summary>
[Collection("APIServer")]
public sealed class JobTestsAccount : JobTestBase
{
    static readonly HttpClient http = new HttpClient();

    [Fact]
    public async Task Job09_SignInWithEmailAndPassword()
    {
        await NewAccount("ann@example.com");
        Assert.Equal(NetworkActionResult.Failure, await App.Account.Login("ann@example.com", "wrong12"));
        Assert.False(Accounts.IsAuthenticated);

        await App.Account.Login("ann@example.com", "secret1");
        Assert.Equal("ann@example.com", (await APIServer.GetAccountData(Accounts.AuthData!.AccessToken))!.Account.Email);

        APIServer.SetAPIBaseUrls(new[] { DeadUrl() });
        Assert.Equal(NetworkActionResult.ConnectionError, await App.Account.Login("ann@example.com", "secret1"));
    }

    [Fact]
    public async Task Job10_SignInWithQrCode()
    {
        await NewAccount("qr@example.com");
        async Task<string> Scanned()
        {
            var qr = await App.Account.GenerateLoginToken();
            Assert.Contains(qr.Data.LoginToken, qr.Data.QrCode); // the image of it is WPF (XamlQRCode)
            Assert.Equal(NetworkActionResult.LoginTokenNotActivated, await App.Account.LoginWithToken(qr.Data.LoginToken));
            var scan = await http.PostAsync(Api.BaseUrl + "/login-tokens/activate",
                new StringContent("{\"token\":\"" + qr.Data.LoginToken + "\",\"email\":\"qr@example.com\"}"));
            Assert.True(scan.IsSuccessStatusCode);
            return qr.Data.LoginToken;
        }

        // Left the QR screen meanwhile: nothing is taken.
        Assert.Equal(NetworkActionResult.Failure, await App.Account.LoginWithToken(await Scanned(), new CancellationToken(true)));
        Assert.False(Accounts.IsAuthenticated);
        await App.Account.LoginWithToken(await Scanned());
        Assert.Equal("qr@example.com", (await APIServer.GetAccountData(Accounts.AuthData!.AccessToken))!.Account.Email);

        var late = (await App.Account.GenerateLoginToken()).Data.LoginToken;
        Api.AdvanceClock(TimeSpan.FromMinutes(6));
        Assert.Equal(NetworkActionResult.LoginTokenHasExpired, await App.Account.LoginWithToken(late));
    }

    [Fact]
    public async Task Job11_ForgotPassword()
    {
        await NewAccount("pw@example.com");
        Assert.Equal(NetworkActionResult.Success, await App.Account.ChangePasswordByEmailBegin("pw@example.com"));
        Assert.Equal(NetworkActionResult.TooManyRequests, await App.Account.ChangePasswordByEmailBegin("pw@example.com"));
        var code = Api.LastCodeSentTo("pw@example.com")!;
        // The code is checked with the new password; a wrong one can be entered again.
        Assert.True(await App.Account.ChangePasswordByEmailCheckCode(code == "0000" ? "1111" : "0000"));
        Assert.Equal(NetworkActionResult.InvalidCode, await App.Account.ChangePasswordByEmailPerform("secret2"));
        await App.Account.ChangePasswordByEmailCheckCode(code);
        Assert.Equal(NetworkActionResult.Success, await App.Account.ChangePasswordByEmailPerform("secret2"));
        Assert.True((await APIServer.Login("pw@example.com", "secret2"))!.HasData);
    }

    [Fact]
    public async Task Job12_Register()
    {
        Assert.False(InputValidator.IsValidEmail("new@example"));
        Assert.True(await App.Account.RegisterBegin("new@example.com", "secret1"));
        var code = Api.LastCodeSentTo("new@example.com")!;
        // The code screen takes the code as it was sent.
        var screen = new VmVerificationCode("new@example.com", App.Account.RegisterConfirm, () => { }, () => { }) { CodeText = code };
        Assert.True(screen.ConfirmCommand.CanExecute(null!));
        Assert.False(await App.Account.RegisterConfirm(code == "0000" ? "1111" : "0000"));
        Assert.False(Accounts.IsAuthenticated);

        await App.Account.RegisterConfirm(code);
        Assert.Equal("new@example.com", (await APIServer.GetAccountData(Accounts.AuthData!.AccessToken))!.Account.Email);
        Assert.False(string.IsNullOrEmpty(Settings.UniqueIdentifier));
        Assert.False(await App.Account.RegisterBegin("new@example.com", "secret1"));
    }

    [Fact]
    public async Task Job13_ChangeMyPassword()
    {
        await SignedIn("me@example.com");
        Assert.True(await App.Account.ChangeMyPassword("secret2"));
        Assert.True((await APIServer.Login("me@example.com", "secret2"))!.HasData);
        Assert.False(await App.Account.ChangeMyPassword("short"));
    }

    [Fact]
    public async Task Job15_PortalAndAffiliateLinks()
    {
        await SignedIn("portal@example.com");
        // Opened with VPNApp.OpenWebPageUrl (a browser: not here).
        var portal = await Accounts.GenerateUrl(APIServer.UrlKind.ClientPortal);
        var affiliate = await Accounts.GenerateUrl(APIServer.UrlKind.Affiliate);
        Assert.True(VPNApp.IsWebUrl(portal) && VPNApp.IsWebUrl(affiliate));
        Assert.Contains("client_portal", portal);
        Assert.Contains("affiliate", affiliate);
    }

    [Fact]
    public async Task Job36_Purchase()
    {
        await SignedIn("buy@example.com");
        await App.Payments.RefreshPaymentPlans();
        await App.Payments.RefreshPaymentMethods();
        var method = App.Payments.PaymentMethods[0];
        // PayWithUrl opens the page in the browser (not here).
        var payment = await Accounts.Purchase(App.Payments.PaymentPlans[0], method);
        Assert.Contains(payment!.OrderUid, await http.GetStringAsync(payment.PaymentUrl));
        Assert.False(await App.Payments.PayWithUrl(new PaymentPlan { UID = "no-such-plan" }, method));
    }

    [Fact]
    public async Task Job37_ShareThisApp()
    {
        await SignedIn("share@example.com");
        await App.Account.TryLogin();
        // The QR code and e-mail of it are WPF and the mail client.
        Assert.StartsWith(Api.BaseUrl, App.Account.ShareUri.ToString());
        Assert.Contains(App.Account.ReferralCode, App.Account.ShareUri.Query);
        Assert.Contains(App.Account.ReferralCode, App.Account.ShareText);
    }

    [Fact]
    public async Task Job38_AccountSettingsBindEmailAndReferrer()
    {
        var friend = (await APIServer.GetAccountData(await NewAccount("friend@example.com")))!.Account.ReferralCode;
        await SignedIn("bob@example.com");
        await App.Account.TryLogin();
        Assert.True(App.Account.IsExpired && App.Account.CanBindReferrer);

        Assert.False(string.IsNullOrEmpty(await App.Account.GetBindReferrerHint()));
        Assert.Equal(NetworkActionResult.InvalidCode, await App.Account.BindReferralCode("x"));
        Assert.Equal(NetworkActionResult.CantBindToOwnCode, await App.Account.BindReferralCode(App.Account.ReferralCode));
        Assert.Equal(NetworkActionResult.Success, await App.Account.BindReferralCode(friend));
        Assert.False(App.Account.CanBindReferrer);
        Assert.Equal(NetworkActionResult.AlreadyBound, await App.Account.BindReferralCode(friend));

        Assert.Equal(NetworkActionResult.AlreadyExists, await App.Account.BindEmailBegin("friend@example.com"));
        Assert.Equal(NetworkActionResult.Success, await App.Account.BindEmailBegin("bob2@example.com"));
        Assert.Equal(NetworkActionResult.TooManyRequests, await App.Account.BindEmailBegin("bob2@example.com"));
        await App.Account.BindEmailConfirm(Api.LastCodeSentTo("bob2@example.com")!);
        Assert.Equal("bob2@example.com", App.Account.DisplayName);
    }

    [Fact]
    public async Task Job39_LogOut()
    {
        await SignedIn("out@example.com");
        Settings.NodeIDName = "de-fra-free";
        await UpToPlatform(() => Connection.StartConnection(Request("de-fra-free")));

        // VpnAppStub's logout hook runs VPNApp.Logout; it ends at the status hop after the service's stop reply.
        await UpToPlatform(() => App.Account.Logout());
        Assert.False(VPNApp.IsAuthenticated);
        Assert.Null(Settings.AccessToken);
        Assert.Null(Settings.NodeIDName);
        Assert.Equal(ConnectionState.Disconnected, (await Connection.LocalServiceManager.GetConnectionStatus())!.State);
    }
}
