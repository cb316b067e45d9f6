/*
 * Exposes VPN connection state, the node list, routing options and the DNS choice to view models,
 * backed by global managers. Routing and DNS properties write through to the settings manager and
 * raise change events; every routing-related setter raises SelectedRoutingModeChanged. Init
 * subscribes to the connection manager's status callback, which updates the state and elapsed time
 * and looks up the connected node in Nodes, so that lookup needs nodes to be loaded. Connect
 * starts a one-second timer that only raises ConnectionTimerUpdate; ConnectedTime itself changes
 * only on status callbacks and in Connect.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ralmelix.API;
using Ralmelix.Core;
using System;
using Ralmelix.ViewModels;

namespace Ralmelix.AppLogic
{
    public /* for ui testing purposes, should be internal */ class VpnAppConnection : IAppConnection
    {
        public ConnectionState ConnectionState { get; private set; }
        public event EventHandler ConnectStateChanged;

        public NodeInfo[] Nodes { get; private set; }
        public event EventHandler NodesChanged;

        /// <summary>
        /// Marked volatile so a write on one thread is seen by reads on another thread.
        /// </summary>
        private volatile NodeInfo connectedNode;
        public NodeInfo ConnectedNode { get => connectedNode; }

        public event EventHandler SelectedRoutingModeChanged;
        public RoutingMode SelectedRoutingMode
        {
            get
            {
                return VPNApp.SettingsManager.RoutingMode;
            }
            set
            {
                VPNApp.SettingsManager.RoutingMode = value;
                this.SelectedRoutingModeChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool AllowIntranet
        {
            get
            {
                return VPNApp.SettingsManager.AllowIntranet;
            }
            set
            {
                VPNApp.SettingsManager.AllowIntranet = value;
                this.SelectedRoutingModeChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public string SmartRoutingCountries
        {
            get
            {
                return VPNApp.SettingsManager.SmartRoutingCountries;
            }
            set
            {
                VPNApp.SettingsManager.SmartRoutingCountries = value;
                this.SelectedRoutingModeChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool SmartRoutingUseDomainSuffixRules
        {
            get
            {
                return VPNApp.SettingsManager.SmartRoutingUseDomainSuffixRules;
            }
            set
            {
                VPNApp.SettingsManager.SmartRoutingUseDomainSuffixRules = value;
                this.SelectedRoutingModeChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public DnsServer[] DnsServers { get; private set; }
        private DnsServer _SelectedDnsServer;
        public event EventHandler SelectedDnsServerChanged;
        public DnsServer SelectedDnsServer
        {
            get { return this._SelectedDnsServer; }
            // Persists only the server's IDName, which RefreshNodesAndDnsServers later matches to
            // restore the selection.
            set
            {
                this._SelectedDnsServer = value;
                VPNApp.SettingsManager.DnsServerIDName = value.IDName;
                SelectedDnsServerChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public TimeSpan ConnectedTime { get; private set; }
        public event EventHandler ConnectionTimerUpdate;
        private Timer connectionTimer;
        private VmRoot root;

        internal VpnAppConnection(VmRoot root)
        {
            this.root = root;
            this.ConnectedTime = new TimeSpan();
        }

        /// <summary>
        /// Unsubscribing first means repeated calls, such as one per login, leave a single handler
        /// instead of stacking duplicates.
        /// </summary>
        public void Init()
        {
            VPNApp.ConnectionManager.ConnectionStatusChanged -= ConnectionManager_ConnectionStatusChanged;
            VPNApp.ConnectionManager.ConnectionStatusChanged += ConnectionManager_ConnectionStatusChanged;
        }

        private void ConnectionManager_ConnectionStatusChanged(ConnectionState state, DateTime? startDate, string nodeIDName)
        {
            this.ConnectionState = state;
            this.ConnectStateChanged?.Invoke(this, EventArgs.Empty);
            // Elapsed time is the local clock minus the reported start. For example, a start two
            // minutes ago gives 00:02:00.
            if (startDate != null)
                this.ConnectedTime = DateTime.Now - (DateTime)startDate;
            else
                ConnectedTime = new TimeSpan();
            this.ConnectionTimerUpdate?.Invoke(this, EventArgs.Empty);

            // A node ID that is not found in Nodes also gives null, through FirstOrDefault.
            if (string.IsNullOrEmpty(nodeIDName) || Nodes == null)
            {
                connectedNode = null;
            }
            else
            {
                connectedNode = Nodes?.FirstOrDefault(node => node.NodeId == nodeIDName);
            }
        }

        /// <summary>
        /// A null list keeps the previous Nodes and raises no event.
        /// </summary>
        public async Task RefreshNodes()
        {
            var nodes = await VPNApp.LocationsManager.GetNodeList();

            if (nodes != null)
            {
                this.Nodes = nodes.Select((VpnNode node) =>
                {
                    return new NodeInfo(node.IDName, node.Name, node.Region, node.Country);
                }).ToArray();
                this.NodesChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /*
         * Refreshes nodes and DNS servers.
         */
        public async Task RefreshNodesAndDnsServers()
        {
            // Unlike RefreshNodes, this raises no NodesChanged event. The DNS list is always reset
            // to the defaults.
            var nodes = await VPNApp.LocationsManager.GetNodeList();
            if (nodes != null)
            {
                this.Nodes = nodes.Select((VpnNode node) =>
                {
                    return new NodeInfo(node.IDName, node.Name, node.Region, node.Country);
                }).ToArray();
            }

            this.DnsServers = DnsServer.DefaultServers;
            // Matches the saved IDName without regard to case. When nothing matches, the first
            // default server is chosen; for example, a saved name that is no longer listed selects
            // DnsServers[0].
            var selectedServer = this.DnsServers
                .FirstOrDefault(x => x.IDName.ToLower() == VPNApp.SettingsManager.DnsServerIDName.ToLower());
            if (selectedServer == null)
            {
                selectedServer = this.DnsServers[0];
            }
            // Assigning through the setter writes the chosen IDName back to settings and raises
            // SelectedDnsServerChanged.
            this.SelectedDnsServer = selectedServer;
        }

        /// <summary>
        /// A null node returns false without calling StartConnection. On success the node is
        /// recorded at once instead of waiting for a status callback, and any previous timer is
        /// disposed before a new one starts.
        /// </summary>
        public async Task<bool> Connect(NodeInfo nodeInfo)
        {
            if (nodeInfo != null && await VPNApp.StartConnection(root, nodeInfo.NodeId) == true)
            {
                connectedNode = nodeInfo;

                ConnectedTime = new TimeSpan();
                connectionTimer?.Dispose();
                // A due time of 0 fires the first tick immediately, then one every 1000 ms.
                connectionTimer = new Timer(TimerCallback, null, 0, 1000);
                ConnectionState = VPNApp.ConnectionManager.ConnectionState;
                ConnectStateChanged?.Invoke(this, EventArgs.Empty);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Does not update ConnectionState or raise ConnectStateChanged itself; those come from the
        /// manager's status callback.
        /// </summary>
        public async Task Disconnect()
        {
            await VPNApp.StopConnection();

            if (connectionTimer != null)
            {
                connectionTimer.Dispose();
                connectionTimer = null;
            }

            connectedNode = null;
        }

        /// <summary>
        /// Polls every 200 ms until the manager reports disconnected or the timeout passes, then
        /// checks once more, so a disconnect right at the deadline still counts. A null manager
        /// ends the loop and returns true, because a null result is not equal to false.
        /// </summary>
        public async Task<bool> WaitUntilDisconnected(TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (VPNApp.ConnectionManager?.IsDisconnected == false && DateTime.UtcNow < deadline)
            {
                await Task.Delay(200);
            }
            if (VPNApp.ConnectionManager?.IsDisconnected == false)
            {
                Logger.Info($"Teardown wait timed out after {timeout.TotalSeconds}s, still " +
                    $"{VPNApp.ConnectionManager.ConnectionState}; abandoning the reconnect");
                return false;
            }
            return true;
        }

        public void SelectDnsServer(DnsServer server)
        {
            this.SelectedDnsServer = server;
        }

        /// <summary>
        /// System.Threading.Timer runs this on a thread-pool thread, so ConnectionTimerUpdate
        /// handlers are raised off the UI thread.
        /// </summary>
        void TimerCallback(object o)
        {
            ConnectionTimerUpdate?.Invoke(this, EventArgs.Empty);
        }
    }
}
