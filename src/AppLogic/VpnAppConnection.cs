/*
 * Keeps the UI's view of the tunnel: the merged node list, the connected node, the connection
 * state and the elapsed time. It also holds routing and DNS choices, which are written through to
 * the shared settings. Init subscribes to the connection manager's status events and to
 * custom-server changes; those callbacks and the refresh, connect and disconnect methods update
 * the state and raise this class's change events. RefreshNodesAndDnsServers should run before a
 * DNS server is read, because SelectedDnsServer stays null until it or SelectDnsServer sets one.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ralmelix.Core;
using Ralmelix.ViewModels;

namespace Ralmelix.AppLogic
{
    public class VpnAppConnection : IAppConnection
    {
        public ConnectionState ConnectionState { get; private set; }

        public NodeInfo[] Nodes { get; private set; }

        /// <summary>
        /// Last node list from the API, kept so that a custom-server change can rebuild Nodes
        /// without fetching again.
        /// </summary>
        private NodeInfo[] apiNodes;

        /// <summary>
        /// Volatile, so a write made on one thread is visible to readers on other threads.
        /// </summary>
        private volatile NodeInfo connectedNode;
        public NodeInfo ConnectedNode => connectedNode;

        /// <summary>
        /// This setter and the next three each save to settings first and then raise
        /// SelectedRoutingModeChanged, so listeners read the new value.
        /// </summary>
        public RoutingMode SelectedRoutingMode
        {
            get
            {
                return VPNApp.SettingsManager.RoutingMode;
            }
            set
            {
                VPNApp.SettingsManager.RoutingMode = value;

                this.SelectedRoutingModeChanged?.Invoke(this, new EventArgs());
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

                this.SelectedRoutingModeChanged?.Invoke(this, new EventArgs());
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

                this.SelectedRoutingModeChanged?.Invoke(this, new EventArgs());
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

                this.SelectedRoutingModeChanged?.Invoke(this, new EventArgs());
            }
        }

        public DnsServer[] DnsServers { get; private set; }

        private DnsServer _SelectedDnsServer;
        public DnsServer SelectedDnsServer
        {
            get
            {
                return this._SelectedDnsServer;
            }
            // value must be non-null, because its IDName is persisted as the saved choice before
            // SelectedDnsServerChanged is raised.
            set
            {
                this._SelectedDnsServer = value;
                VPNApp.SettingsManager.DnsServerIDName = value.IDName;

                this.SelectedDnsServerChanged?.Invoke(this, new EventArgs());
            }
        }

        public TimeSpan ConnectedTime { get; private set; }

        /// <summary>
        /// Created on a successful Connect and disposed on Disconnect. It only raises
        /// ConnectionTimerUpdate each second and does not change ConnectedTime.
        /// </summary>
        private Timer connectionTimer;

        private VmRoot root;

        internal VpnAppConnection(VmRoot root)
        {
            this.root = root;

            ConnectedTime = TimeSpan.Zero;
        }

        /// <summary>
        /// Removing each handler before adding it keeps Init idempotent, so calling it on every
        /// login never attaches a handler twice.
        /// </summary>
        public void Init()
        {
            VPNApp.ConnectionManager.ConnectionStatusChanged -= this.ConnectionManager_ConnectionStatusChanged;
            VPNApp.ConnectionManager.ConnectionStatusChanged += this.ConnectionManager_ConnectionStatusChanged;

            if (VPNApp.CustomServers != null)
            {
                VPNApp.CustomServers.Changed -= CustomServers_Changed;
                VPNApp.CustomServers.Changed += CustomServers_Changed;
            }
        }

        private void CustomServers_Changed(object sender, EventArgs e)
        {
            ComposeNodes();
            NodesChanged?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Example: two custom servers and three API nodes yield five entries, with the custom ones
        /// at indices 0 and 1 and their region set to "custom". A null custom list or an API list
        /// not yet fetched counts as empty.
        /// </summary>
        private void ComposeNodes()
        {
            var custom = VPNApp.CustomServers?.All.Select(s =>
                new NodeInfo(s.IDName, s.Name, "custom", s.Country))
                ?? Enumerable.Empty<NodeInfo>();
            Nodes = custom.Concat(apiNodes ?? Array.Empty<NodeInfo>()).ToArray();
        }

        public event EventHandler NodesChanged;

        public event EventHandler ConnectStateChanged;

        public event EventHandler SelectedRoutingModeChanged;

        public event EventHandler SelectedDnsServerChanged;

        public event EventHandler ConnectionTimerUpdate;

        /// <summary>
        /// Elapsed time is derived from the reported start. Example: a start at 10:00:00 read at
        /// 10:01:30 gives 90 seconds, and no start date resets it to zero. The connected node is
        /// looked up by ID in Nodes; it becomes null if the ID is empty, no nodes are loaded or
        /// nothing matches.
        /// </summary>
        private void ConnectionManager_ConnectionStatusChanged(ConnectionState state, DateTime? startDate, string nodeIDName)
        {
            ConnectionState = state;

            this.ConnectStateChanged?.Invoke(this, new EventArgs());

            if (startDate != null)
            {
                ConnectedTime = DateTime.Now - startDate.Value;
            }
            else
            {
                ConnectedTime = TimeSpan.Zero;
            }
            ConnectionTimerUpdate?.Invoke(this, new EventArgs());

            if (string.IsNullOrEmpty(nodeIDName) || Nodes == null)
            {
                connectedNode = null;
                return;
            }
            connectedNode = Nodes?.FirstOrDefault(node => node.NodeId == nodeIDName);
        }

        /// <summary>
        /// When the manager returns null, the list is left as it was and no event is raised.
        /// </summary>
        public async Task RefreshNodes()
        {
            var nodes = await VPNApp.LocationsManager.GetNodeList();
            if (nodes != null)
            {
                apiNodes = nodes.Select(node => new NodeInfo(node.IDName, node.Name, node.Region, node.Country)).ToArray();
                ComposeNodes();
                NodesChanged?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Unlike RefreshNodes, this rebuilds Nodes even when fetching fails, and it raises no
        /// NodesChanged. The DNS choice is restored from settings by a case-insensitive match,
        /// falling back to the first default server, and assigning it raises
        /// SelectedDnsServerChanged.
        /// </summary>
        public async Task RefreshNodesAndDnsServers()
        {
            var nodes = await VPNApp.LocationsManager.GetNodeList();
            if (nodes != null)
            {
                apiNodes = nodes.Select(node => new NodeInfo(node.IDName, node.Name, node.Region, node.Country))
                    .ToArray();
            }
            ComposeNodes();

            DnsServers = DnsServer.DefaultServers;
            var selected = DnsServers.FirstOrDefault(x => x.IDName.ToLower() == VPNApp.SettingsManager.DnsServerIDName.ToLower());
            if (selected == null)
            {
                selected = DnsServers[0];
            }
            this.SelectedDnsServer = selected;
        }

        /// <summary>
        /// On success it resets the elapsed time, replaces any running timer with one that fires at
        /// once and then every second, and copies the manager's current state. A null node or a
        /// failed start returns false and changes nothing.
        /// </summary>
        public async Task<bool> Connect(NodeInfo nodeInfo)
        {
            if (nodeInfo != null)
            {
                if (await VPNApp.StartConnection(this.root, nodeInfo.NodeId))
                {
                    this.connectedNode = nodeInfo;
                    ConnectedTime = TimeSpan.Zero;
                    connectionTimer?.Dispose();
                    connectionTimer = new Timer(TimerCallback, null, 0, 1000);

                    this.ConnectionState = VPNApp.ConnectionManager.ConnectionState;
                    this.ConnectStateChanged?.Invoke(this, new EventArgs());

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Stops the timer and forgets the node, but leaves ConnectionState to the next status
        /// callback.
        /// </summary>
        public async Task Disconnect()
        {
            await VPNApp.StopConnection();
            if (connectionTimer != null)
            {
                connectionTimer.Dispose();
                connectionTimer = null;
            }
            this.connectedNode = null;
        }

        // Block until the service reports the tunnel as not connected,
        // or give up after timeout.
        public async Task<bool> WaitUntilDisconnected(TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;

            // Polls every 200 ms, and a missing manager counts as disconnected. Example: a
            // 5-second timeout allows about 25 checks.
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

        private void TimerCallback(object o)
        {
            ConnectionTimerUpdate?.Invoke(this, new EventArgs());
        }
    }
}
