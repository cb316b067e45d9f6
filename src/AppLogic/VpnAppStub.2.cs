/*
 * Builds the connection, payments and account objects and routes the account's login and logout
 * hooks back into them. After a successful login it subscribes to connection status and starts
 * status checks. It then refreshes nodes, plans and payment methods in sequence, each wrapped so
 * that one failure does not skip the rest. Logout stops the checks, logs out globally and
 * disconnects an active connection.
 */
using System;
using System.Diagnostics;
using Ralmelix.Core;
using Ralmelix.ViewModels;
using System.Threading.Tasks;

namespace Ralmelix.AppLogic
{
    public class VpnAppStub : IAppStub
    {
        public VpnAppAccount Account { get; }
        public VpnAppConnection Connection { get; }
        public VpnAppPayments Payments { get; }
        IAppConnection IAppStub.Connection => Connection;
        IAppAccount IAppStub.Account => Account;
        IAppPayments IAppStub.Payments => Payments;

        public VpnAppStub(VmRoot root)
        {
            Connection = new VpnAppConnection(root);
            Payments = new VpnAppPayments();
            Account = new VpnAppAccount(OnLoginSuccess, OnLogout);
        }
        public static void OpenUri(Uri url)
        {
            Process.Start(new ProcessStartInfo { FileName = url.ToString(), UseShellExecute = true });
        }

        /// <summary>
        /// Only the Connected state triggers Disconnect; any other state is left alone.
        /// </summary>
        public async Task Shutdown()
        {
            if (Connection.ConnectionState == ConnectionState.Connected)
            {
                await Connection.Disconnect();
            }
        }

        async Task OnLoginSuccess()
        {
            // Subscribing before starting the checks means their status callbacks reach
            // Connection. Nodes load only after that, so an early callback finds Nodes null and
            // clears the connected node.
            Connection.Init();
            VPNApp.ConnectionManager.StartConnectionStatusChecks();
            await RunRefresh("nodes", Connection.RefreshNodesAndDnsServers);
            await RunRefresh("payment plans", Payments.RefreshPaymentPlans);
            await RunRefresh("payment methods", Payments.RefreshPaymentMethods);
        }

        static async Task RunRefresh(string what, Func<Task> refresh)
        {
            try { await refresh(); }
            catch (Exception e)
            {
                Logger.Warn($"Post-login {what} refresh failed: {e.GetType().Name}: {e.Message}");
            }
        }

        async Task OnLogout()
        {
            VPNApp.ConnectionManager?.StopConnectionStatusChecks();
            await VPNApp.Logout();
            // The state is checked after the global logout and only a Connected state is
            // disconnected.
            if (Connection.ConnectionState == ConnectionState.Connected)
            {
                await Connection.Disconnect();
            }
        }
    }
}
