/*
 * Builds the connection, payment and account parts, wires the account's login and logout hooks to
 * them, and exposes each part through IAppStub. After a login, the hook attaches connection
 * events, starts status checks, and refreshes nodes and DNS, then payment plans, then payment
 * methods. Logout stops the checks, logs out and disconnects a live tunnel.
 */
using System;
using System.Threading.Tasks;
using Ralmelix.Core;
using Ralmelix.Localization;
using Ralmelix.ViewModels;

namespace Ralmelix.AppLogic
{
    public class VpnAppStub : IAppStub
    {
        public VpnAppAccount Account { get; }
        public VpnAppConnection Connection { get; }
        public VpnAppPayments Payments { get; }

        IAppConnection IAppStub.Connection => this.Connection;
        IAppAccount IAppStub.Account => this.Account;

        IAppPayments IAppStub.Payments => this.Payments;

        public VpnAppStub(VmRoot root)
        {
            this.Connection = new VpnAppConnection(root);
            this.Payments = new VpnAppPayments();
            this.Account = new VpnAppAccount(
                onLoginSuccess: this.OnLoginSuccess,
                onLogout: this.OnLogout);
        }

        /// <summary>
        /// Shell execution makes the system's default handler open the URL.
        /// </summary>
        public static void OpenUri(Uri url)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url.ToString(),
                UseShellExecute = true,
            });
        }

        public async Task Shutdown()
        {
            if (this.Connection.ConnectionState == ConnectionState.Connected)
            {
                await this.Connection.Disconnect();
            }
        }

        /// <summary>
        /// Init runs first, so status events reach the connection before checks start and before
        /// the refreshes raise events.
        /// </summary>
        private async Task OnLoginSuccess()
        {
            this.Connection.Init();

            VPNApp.ConnectionManager.StartConnectionStatusChecks();

            // Refresh startup data independently. A failure in one refresh (eg. a
            // transient API/network error fetching servers) must not abort the
            // login flow or masquerade as a failed login attempt.
            await RunRefresh("nodes", this.Connection.RefreshNodesAndDnsServers);
            await RunRefresh("payment plans", this.Payments.RefreshPaymentPlans);
            await RunRefresh("payment methods", this.Payments.RefreshPaymentMethods);
        }

        /// <summary>
        /// Each refresh is awaited in its own try, so one failure is logged and the next refresh
        /// still runs.
        /// </summary>
        private static async Task RunRefresh(string what, Func<Task> refresh)
        {
            try
            {
                await refresh();
            }
            catch (Exception ex)
            {
                Logger.Warn($"Post-login {what} refresh failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Status checks stop before logging out, and the tunnel is torn down only if it was
        /// reported connected.
        /// </summary>
        private async Task OnLogout()
        {
            VPNApp.ConnectionManager?.StopConnectionStatusChecks();

            await VPNApp.Logout();

            if (this.Connection.ConnectionState == ConnectionState.Connected)
            {
                await this.Connection.Disconnect();
            }
        }
    }
}
