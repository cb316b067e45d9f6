/*
 * Declares the VPN connection surface: the state, the nodes, and routing and DNS selections with
 * change events, plus connect, disconnect and node refresh operations.
 */
using Ralmelix.Core;
using System;
using System.Threading.Tasks;

namespace Ralmelix.AppLogic
{
    public interface IAppConnection
    {
        event EventHandler ConnectStateChanged;
        event EventHandler NodesChanged;
        event EventHandler SelectedRoutingModeChanged;
        event EventHandler SelectedDnsServerChanged;
        event EventHandler ConnectionTimerUpdate;

        ConnectionState ConnectionState { get; }
        NodeInfo[] Nodes { get; }
        NodeInfo ConnectedNode { get; }
        RoutingMode SelectedRoutingMode { get; set; }
        bool AllowIntranet { get; set; }
        DnsServer[] DnsServers { get; }
        DnsServer SelectedDnsServer { get; set; }
        TimeSpan ConnectedTime { get; }

        Task RefreshNodes();
        Task<bool> Connect(NodeInfo nodeInfo);
        Task Disconnect();
        /// <summary>
        /// Takes a timeout and returns a bool, so callers can tell whether disconnection finished
        /// within it.
        /// </summary>
        Task<bool> WaitUntilDisconnected(TimeSpan timeout);
        void SelectDnsServer(DnsServer server);
    }
}
