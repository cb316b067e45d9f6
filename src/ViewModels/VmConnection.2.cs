/*
 * Presents the VPN connection screen: it mirrors appConnection and settings into bindable
 * properties, keeps a grouped server list with favorites, and runs connect, disconnect and server
 * switching through ConnectCommand. The constructor subscribes to appConnection events and
 * SettingsManager changes, and Dispose removes the same handlers. RefreshServerList rebuilds every
 * ServerItem and re-resolves the selection whenever nodes, favorites, culture or the displayed
 * connection state change. ConnectToServer sets switchTarget before executing the command.
 * PreConnectDisconnect turns that and the live state into pendingRequest, PerformConnectDisconnect
 * acts on it, and PostConnectDisconnect clears it so the displayed state follows appConnection
 * again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Ralmelix.AppLogic;
using Ralmelix.Controls;
using Ralmelix.Core;
using Ralmelix.ViewModels.Utils;
using Ralmelix.Views.Main;
using Ralmelix.Resources;

namespace Ralmelix.ViewModels
{
    public class VmConnection : PropertyChangedHandler, IDisposable
    {
        readonly IAppConnection appConnection;
        readonly VmMain.DialogControls dialogControls;

        public ServerItem[] Servers_Items { get; private set; }

        ServerItem _Servers_SelectedItem;
        public ServerItem Servers_SelectedItem
        {
            get
            {
                return _Servers_SelectedItem;
            }
            set
            {
                // Setting the selection also saves its NodeId in settings. A null value, as when
                // the node list is still empty, keeps the saved node for a later restore.
                _Servers_SelectedItem = value;
                if (VPNApp.SettingsManager != null && value?.Node != null)
                {
                    VPNApp.SettingsManager.NodeIDName = value.Node.NodeId;
                }

                HandlePropertyChanged(nameof(VmConnection.Servers_SelectedItem));
                HandlePropertyChanged(nameof(VmConnection.Servers_ConnectedItem));
            }
        }

        /// <summary>
        /// Whenever the state is anything but Disconnected and a connected node is known, this is
        /// the list item with that node's NodeId, or null if that node is not in Servers_Items. In
        /// every other case it is the current selection.
        /// </summary>
        public ServerItem Servers_ConnectedItem
        {
            get
            {
                if (appConnection.ConnectionState != ConnectionState.Disconnected && appConnection.ConnectedNode != null)
                {
                    return Servers_Items.FirstOrDefault(x => x.Node.NodeId == appConnection.ConnectedNode.NodeId);
                }
                return Servers_SelectedItem;
            }
        }

        public event EventHandler ServerListChanged;

        /// <summary>
        /// Yields favorites in list order, which RefreshServerList sorts by the saved favorite
        /// order; before the first list build it is empty.
        /// </summary>
        public IEnumerable<ServerItem> FavoriteServers
        {
            get
            {
                return (Servers_Items ?? Array.Empty<ServerItem>()).Where(x => x.IsFavorite);
            }
        }

        // Command executing selection of DNS server
        public ICommand SelectDnsCommand { get; private set; }

        // Command executing selection of routing mode
        public ICommand SelectRouteModeCommand { get; private set; }

        public ICommand ReorderFavoriteCommand { get; private set; }

        // Command executing (dis)connect request of the client to the selected VPN server
        public ICommand ConnectCommand { get; }

        /// <summary>
        /// Set from RefreshConnectRequiresElevation after a background probe and cleared whenever a
        /// connect or switch starts; the setter notifies only on an actual change.
        /// </summary>
        bool _ConnectRequiresElevation;
        public bool ConnectRequiresElevation
        {
            get { return _ConnectRequiresElevation; }
            private set
            {
                if (_ConnectRequiresElevation == value) return;
                _ConnectRequiresElevation = value;
                HandlePropertyChanged(nameof(ConnectRequiresElevation));
            }
        }

        internal void SetConnectRequiresElevationForScreenshot(bool value) => ConnectRequiresElevation = value;

        public ImageSource UacShieldIcon { get; } = CustomMessageBoxWindow.GetAdministrativeShieldImageSource(48);

        bool _ServiceRecoveryFailed;
        public bool ServiceRecoveryFailed
        {
            get { return _ServiceRecoveryFailed; }
            private set
            {
                if (_ServiceRecoveryFailed == value) return;
                _ServiceRecoveryFailed = value;
                HandlePropertyChanged(nameof(ServiceRecoveryFailed));
            }
        }

        internal void SetServiceRecoveryFailedForScreenshot(bool value) => ServiceRecoveryFailed = value;

        /// <summary>
        /// A field rather than a direct call, so assigning it changes what PostConnectDisconnect
        /// shows after a timed-out switch.
        /// </summary>
        internal Action<string> ShowErrorDialog = VPNApp.ShowErrorDialog;
        /// <summary>
        /// Upper bound that a switch waits for the old tunnel to report Disconnected before it
        /// connects to the new node.
        /// </summary>
        static readonly TimeSpan SwitchTeardownTimeout = TimeSpan.FromSeconds(15);

        public bool IsConnected => appConnection.ConnectionState == ConnectionState.Connected;

        /// <summary>
        /// Displayed state, which can differ from appConnection's: while a request is pending it
        /// stays Connecting or Disconnecting (see UpdateConnectStateText). The setter notifies on
        /// every assignment, even of an unchanged value.
        /// </summary>
        ConnectionState _ConnectionState;
        public ConnectionState ConnectionState
        {
            get { return _ConnectionState; }
            set
            {
                _ConnectionState = value;
                HandlePropertyChanged(nameof(VmConnection.ConnectionState));
            }
        }

        public string ConnectedTimerText { get; private set; }

        /// <summary>
        /// Recomputed on each read; assignments are ignored, as with the other display properties
        /// that have empty setters.
        /// </summary>
        public string SelectedRouteModeName
        {
            get
            {
                switch(appConnection.SelectedRoutingMode)
                {
                    case RoutingMode.Smart:
                        var countries = VPNApp.ResolveEffectiveSmartCountries();
                        var firstCountry = LocalizationHelper.GetCountryDisplayName(countries[0]);
                        // With three effective countries, the second format gets the first one's
                        // display name and 2.
                        if (countries.Count == 1)
                            return string.Format(LocalizationHelper.GetString("loc_RouteModeSmartWithCountry"), firstCountry);
                        else
                            return string.Format(LocalizationHelper.GetString("loc_RouteModeSmartWithCountries"), firstCountry, countries.Count - 1);
                    case RoutingMode.Global:
                        return LocalizationHelper.GetString("loc_RouteModeGlobal");
                    default:
                        return LocalizationHelper.GetString("loc_SelectRouteMode");
                }
            }
            set
            {
                // Do nothing
            }
        }

        public string VpnModeName
        {
            get
            {
                // Without a SettingsManager the mode counts as Wintun, so the TUN label shows; any
                // mode other than Socks5 or Wintun gets the generic label.
                VpnMode currentMode = VPNApp.SettingsManager?.VpnMode ?? VpnMode.Wintun;
                if (currentMode == VpnMode.Socks5)
                {
                    return VPNApp.BuildSocksModeLabel();
                }
                if (currentMode == VpnMode.Wintun)
                {
                    return LocalizationHelper.GetString("loc_VpnModeTun");
                }

                return LocalizationHelper.GetString("loc_VpnMode");
            }
            set
            {
                // Do nothing
            }
        }

        public string OutboundAdapterText
        {
            get
            {
                // The format receives the stored adapter name, or an empty string when none is
                // stored; the fallback label is chosen only while connected (see
                // IsOutboundAdapterFallback).
                var labelKey = IsOutboundAdapterFallback ? "loc_OutboundAdapterFallbackIndicator" : "loc_OutboundAdapterIndicator";
                var adapterName = VPNApp.SettingsManager?.OutboundInterfaceName ?? string.Empty;
                return string.Format(LocalizationHelper.GetString(labelKey), adapterName);
            }
            set
            {
                // Do nothing
            }
        }

        public bool IsOutboundAdapterFallback
        {
            // True only when a ConnectionManager exists, reports a connection and reports the
            // fallback adapter in use; a null manager counts as false.
            get => (VPNApp.ConnectionManager?.IsConnected ?? false) && (VPNApp.ConnectionManager?.OutboundAdapterFallback ?? false);
            set
            {
                // Do nothing
            }
        }

        public Visibility OutboundAdapterVisibility
        {
            get
            {
                // Visibility follows the stored adapter GUID, not the name: collapsed when no GUID
                // or an empty one is stored.
                var adapterGuid = VPNApp.SettingsManager?.OutboundInterfaceGuid ?? string.Empty;
                return string.IsNullOrEmpty(adapterGuid) ? Visibility.Collapsed : Visibility.Visible;
            }
            set
            {
                // Do nothing
            }
        }

        public DnsServerType SelectedDnsServerType
        {
            get
            {
                // Reports Google while no DNS server has been chosen.
                if (appConnection.SelectedDnsServer == null)
                    return DnsServerType.Google;
                else
                    return appConnection.SelectedDnsServer.ServerType;
            }
            set
            {
                // Do nothing
            }
        }

        public VmConnection(IAppConnection appConnection, VmMain.DialogControls dialogControls)
        {
            this.appConnection = appConnection;
            this.dialogControls = dialogControls;
            this.appConnection.ConnectionTimerUpdate += ConnectionTimerUpdate;
            this.appConnection.ConnectStateChanged += OnConnectStateChanged;
            this.appConnection.NodesChanged += this.AppConnection_NodesChanged;
            this.appConnection.SelectedRoutingModeChanged += AppConnection_SelectedRoutingModeChanged;
            this.appConnection.SelectedDnsServerChanged += AppConnection_SelectedDnsServerChanged;
            if (VPNApp.SettingsManager != null)
            {
                VPNApp.SettingsManager.PropertyChanged += SettingsManager_PropertyChanged;
            }
            // Builds the list before the command exists, and the initial state text is taken from
            // appConnection because pendingRequest is still None.
            this.RefreshServerList();

            // PerformConnectDisconnect throws on a None request, so PreConnectDisconnect must have
            // set pendingRequest before it runs; PostConnectDisconnect resets it to None.
            this.ConnectCommand = new AsyncCommand<bool>(PerformConnectDisconnect, PreConnectDisconnect, PostConnectDisconnect);
            this.UpdateConnectStateText();
            // The elevation probe is not awaited; its result arrives later in
            // ConnectRequiresElevation and ServiceRecoveryFailed.
            _ = this.RefreshConnectRequiresElevation();

            this.SelectRouteModeCommand = new ActionCommand(Cmd_SelectRouteMode);
            this.SelectDnsCommand = new ActionCommand(Cmd_SelectDns);
            // A favorite may be dropped at the end of the list (no target) or onto a different
            // favorite; dragging a non-favorite, or dropping onto a non-favorite or onto itself,
            // is refused.
            this.ReorderFavoriteCommand = new ActionCommand<ListBoxReorderRequest>(ReorderFavorite, request =>
            {
                if (request?.Source is ServerItem s && s.IsFavorite)
                    return request.Target != null
                        ? (request.Target is ServerItem t && t.IsFavorite && s != t)
                        : true;
                return false;
            });
        }

        /// <summary>
        /// Moves the source NodeId within the saved favorite list, then rebuilds the list so the
        /// new order shows. For [A,B,C], dropping A after C first gives [B,C], finds C at 1 and
        /// inserts at 2, giving [B,C,A]; dropping C before B gives [A,C,B]. InsertAfter counts as
        /// after unless it is explicitly false, and a missing target appends at the end.
        /// </summary>
        void ReorderFavorite(ListBoxReorderRequest request)
        {
            var source = (ServerItem)request.Source;
            var target = (ServerItem)request.Target;

            var favoriteNames = VPNApp.SettingsManager.FavoriteNodeIDNames;
            // Removal comes before IndexOf, so the target index refers to the list without the
            // source.
            favoriteNames.Remove(source.Node.NodeId);
            if (target == null)
            {
                favoriteNames.Add(source.Node.NodeId);
            }
            else
            {
                var targetIndex = favoriteNames.IndexOf(target.Node.NodeId);
                favoriteNames.Insert(targetIndex + (request.InsertAfter != false ? 1 : 0), source.Node.NodeId);
            }
            VPNApp.SettingsManager.FavoriteNodeIDNames = favoriteNames;

            RefreshServerList();
        }

        /// <summary>
        /// Detaches every handler the constructor attached; the settings handler is removed only if
        /// a SettingsManager is present at this point.
        /// </summary>
        public void Dispose()
        {
            this.appConnection.ConnectionTimerUpdate -= ConnectionTimerUpdate;
            this.appConnection.ConnectStateChanged -= OnConnectStateChanged;
            this.appConnection.NodesChanged -= this.AppConnection_NodesChanged;
            this.appConnection.SelectedRoutingModeChanged -= AppConnection_SelectedRoutingModeChanged;
            this.appConnection.SelectedDnsServerChanged -= AppConnection_SelectedDnsServerChanged;
            if (VPNApp.SettingsManager != null)
            {
                VPNApp.SettingsManager.PropertyChanged -= SettingsManager_PropertyChanged;
            }
        }

        private void AppConnection_SelectedRoutingModeChanged(object sender, EventArgs e)
        {
            HandlePropertyChanged(nameof(VmConnection.SelectedRouteModeName));
        }

        /// <summary>
        /// Maps settings changes to the display properties built from them. A CultureCode change
        /// refreshes all localized texts and rebuilds the server list, because group headers are
        /// localized strings fixed inside each ServerItem.
        /// </summary>
        private void SettingsManager_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SettingsManager.VpnMode) || e.PropertyName == nameof(SettingsManager.LocalSOCKS5Port) || e.PropertyName == nameof(SettingsManager.SystemWideProxy) || e.PropertyName == nameof(SettingsManager.CultureCode))
            {
                HandlePropertyChanged(nameof(VmConnection.VpnModeName));
            }
            if (e.PropertyName == nameof(SettingsManager.OutboundInterfaceGuid) || e.PropertyName == nameof(SettingsManager.OutboundInterfaceName) || e.PropertyName == nameof(SettingsManager.CultureCode))
            {
                HandlePropertyChanged(nameof(VmConnection.OutboundAdapterText));
                HandlePropertyChanged(nameof(VmConnection.OutboundAdapterVisibility));
                HandlePropertyChanged(nameof(VmConnection.IsOutboundAdapterFallback));
            }
            if (e.PropertyName == nameof(SettingsManager.SmartRoutingCountries) || e.PropertyName == nameof(SettingsManager.CultureCode))
            {
                HandlePropertyChanged(nameof(VmConnection.SelectedRouteModeName));
            }
            if (e.PropertyName == nameof(SettingsManager.CultureCode))
            {
                RefreshServerList();
            }
        }

        private void AppConnection_SelectedDnsServerChanged(object sender, EventArgs e)
        {
            HandlePropertyChanged(nameof(VmConnection.SelectedDnsServerType));
        }

        private void AppConnection_NodesChanged(object sender, EventArgs e)
        {
            RefreshServerList();
        }

        private void OnConnectStateChanged(object sender, EventArgs e)
        {
            // Marshals onto the UI dispatcher without waiting; with no Application running, the
            // change is dropped.
            var dispatcher = Application.Current;
            if (dispatcher == null) return;
            dispatcher.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Captured before UpdateConnectStateText so the comparison below shows whether the
                // displayed state moved. While a request is pending, the displayed state stays
                // Connecting or Disconnecting, so intermediate events skip the list rebuild.
                var prevState = ConnectionState;

                UpdateConnectStateText();

                HandlePropertyChanged(nameof(VmConnection.IsConnected));
                HandlePropertyChanged(nameof(VmConnection.ConnectionState));
                HandlePropertyChanged(nameof(VmConnection.IsOutboundAdapterFallback));
                HandlePropertyChanged(nameof(VmConnection.OutboundAdapterText));

                if (prevState != ConnectionState)
                {
                    RefreshServerList();

                    // The elevation probe reruns only when the displayed state arrives at
                    // Disconnected.
                    if (ConnectionState == ConnectionState.Disconnected)
                    {
                        _ = RefreshConnectRequiresElevation();
                    }
                }
            }));
        }

        /// <summary>
        /// Probes the local service off the UI thread. When the service is installed, requires
        /// comes from CanStartLocalService and exitFailed from IsUnrecoverableStartupFailure; when
        /// it is not installed, requires is whether the service file exists and exitFailed is
        /// false. Without a LocalServiceManager both are false.
        /// </summary>
        private async Task RefreshConnectRequiresElevation()
        {
            // Any state but Disconnected clears both flags at once, without probing.
            if (appConnection.ConnectionState != ConnectionState.Disconnected)
            {
                ConnectRequiresElevation = false;
                ServiceRecoveryFailed = false;
                return;
            }
            var probeResult = await Task.Run(() =>
            {
                var lsm = VPNApp.ConnectionManager?.LocalServiceManager;
                if (lsm == null) return (requires: false, exitFailed: false);
                bool installed = lsm.IsLocalServiceInstalled();
                bool requires = installed ? lsm.CanStartLocalService() : lsm.IsLocalServiceFileExists();
                bool exitFailed = installed && lsm.IsUnrecoverableStartupFailure();
                return (requires, exitFailed);
            });
            // The state is read again after the await because a connection may have started during
            // the probe; the flags are set only if it is still disconnected.
            bool disconnected = appConnection.ConnectionState == ConnectionState.Disconnected;
            ConnectRequiresElevation = disconnected && probeResult.requires;
            ServiceRecoveryFailed = disconnected && probeResult.exitFailed;
        }

        private void ConnectionTimerUpdate(object sender, EventArgs e)
        {
            var dispatcher = Application.Current;
            if (dispatcher == null) return;
            // Invoke blocks the raising thread until the UI thread has updated the text.
            dispatcher.Dispatcher.Invoke(() =>
            {
                var connTime = appConnection.ConnectedTime;
                // For example, 1h05m03s shows "01:05:03", 5m03s shows "05:03", and 25h05m03s
                // shows "25:05:03".
                ConnectedTimerText = connTime.TotalHours >= 1
                    ? ((int)connTime.TotalHours).ToString("00") + connTime.ToString(@"\:mm\:ss")
                    : connTime.ToString(@"mm\:ss");
                HandlePropertyChanged(nameof(VmConnection.ConnectedTimerText));
            });
        }

        void RefreshServerList()
        {
            // The sets give fast lookups; favoriteIDs stays an array because its order sets each
            // favorite's sort position.
            var expandedRegions = VPNApp.SettingsManager?.ExpandedRegions != null ? new HashSet<string>(VPNApp.SettingsManager.ExpandedRegions.
                                                    Cast<string>().
                                                    ToList()) : new HashSet<string>();
            var favoriteIDs = VPNApp.SettingsManager?.FavoriteNodeIDNames != null ? VPNApp.SettingsManager.FavoriteNodeIDNames.
                                                    Cast<string>().
                                                    ToArray() : new string[0];
            var favoriteSet = new HashSet<string>(favoriteIDs);

            var nodes = appConnection.Nodes ?? Array.Empty<NodeInfo>();
            // Counts favorites present among the current nodes, not the saved IDs, so the header
            // shows 2 when three IDs are saved but one node is gone.
            var favoriteCount = nodes.Count(n => favoriteSet.Contains(n.NodeId));

            // Every favorite goes into the single "favorites" group and is always expanded; other
            // nodes group by region and expand only if that region is saved as expanded. OrderBy
            // is stable, so favorites follow the saved order and all other nodes keep
            // appConnection's order after them.
            var items = nodes.
                            Select(n => new ServerItem {
                                Node = n,
                                Name = n.Name,
                                Region = n.Region,
                                GroupKey = favoriteSet.Contains(n.NodeId) ? "favorites" : n.Region,
                                GroupHeader = favoriteSet.Contains(n.NodeId) ? String.Format(LocalizationHelper.GetString("loc_FavoritesWithCount"), favoriteCount) : LocalizationHelper.GetString("loc_Region_" + RegionLocalizationSuffix(n.Region)),
                                IsExpanded = favoriteSet.Contains(n.NodeId) || expandedRegions.Contains(n.Region),
                                FlagSource = new Uri($"/Resources/CountryFlags/{n.CountryCode}.png", UriKind.Relative),
                                ConnectedTo = n.NodeId == (this.appConnection.ConnectedNode?.NodeId),
                                IsFavorite = favoriteSet.Contains(n.NodeId)
                            }).
                            OrderBy(item => item.IsFavorite ? Array.IndexOf(favoriteIDs, item.Node.NodeId) : int.MaxValue).
                            ToArray();
            foreach (var server in items)
            {
                // Each command captures its own server; toggling saves the change and rebuilds the
                // whole list, replacing these items.
                server.ToggleFavoriteCommand = new ActionCommand(() => {
                    VPNApp.SettingsManager?.ToggleFavoriteNode(server.Node.NodeId);
                    RefreshServerList();
                });
            }

            // New item instances are made on every build, so the selection is matched again by
            // NodeId: the current selection first, else the saved NodeIDName, else the first item.
            // An empty list gives null, which the setter does not save.
            ServerItem selectedItem = null;
            if (Servers_SelectedItem != null) {
                selectedItem = items.FirstOrDefault(x => x.Node.NodeId == Servers_SelectedItem.Node.NodeId);
            } else {
                var savedNode = VPNApp.SettingsManager?.NodeIDName;
                selectedItem = items.FirstOrDefault(x => x.Node.NodeId == savedNode);
            }
            if (selectedItem == null && items.Length > 0)
                selectedItem = items[0];
            Servers_SelectedItem = selectedItem;

            Servers_Items = items;
            HandlePropertyChanged(nameof(Servers_Items));
            // Raised again now that the connected item is looked up in the new list.
            HandlePropertyChanged(nameof(VmConnection.Servers_ConnectedItem));
            ServerListChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The item passed in may come from an earlier list build, so it is looked up again by
        /// NodeId; an unknown node, or a command that cannot execute, returns without effect.
        /// </summary>
        public void ConnectToServer(ServerItem item)
        {
            try
            {
                var nodeID = item?.Node?.NodeId;
                var itemSelected = nodeID == null ? null : Servers_Items?.FirstOrDefault(x => x.Node.NodeId == nodeID);
                if (itemSelected == null || !ConnectCommand.CanExecute(null))
                {
                    return;
                }

                Servers_SelectedItem = itemSelected;
                // switchTarget is set only when connected to a different node. Choosing the node
                // already connected leaves it null while IsConnected is true, so the command
                // disconnects; while disconnected it connects.
                this.switchTarget = IsConnected && appConnection.ConnectedNode?.NodeId != itemSelected.Node.NodeId ? itemSelected : null;

                ConnectCommand.Execute(null);
            }
            catch (Exception ex)
            {
                // Cleared so that a later command is not taken as a switch.
                switchTarget = null;

                ExceptionManager.CaptureException(ex);
            }
        }

        /// <summary>
        /// Turns region IDs into resource key suffixes, so north_america looks up
        /// loc_Region_NorthAmerica; unknown regions pass through unchanged.
        /// </summary>
        static string RegionLocalizationSuffix(string region) =>
            region switch
            {
                "europe" => "Europe",
                "asia" => "Asia",
                "north_america" => "NorthAmerica",
                "south_america" => "SouthAmerica",
                "africa" => "Africa",
                "oceania" => "Oceania",
                _ => region
            };

        /// <summary>
        /// The request chosen by PreConnectDisconnect for one command run; it is None between runs,
        /// when UpdateConnectStateText follows appConnection.
        /// </summary>
        enum ConnectionRequest { None, Connect, Disconnect, Switch }

        ConnectionRequest pendingRequest;
        ServerItem switchTarget;
        /// <summary>
        /// Set by a switch whose teardown timed out, and read once by PostConnectDisconnect.
        /// </summary>
        bool switchTeardownTimedOut;

        // ConnectCommand: pre-connect checks and UI switch
        private bool PreConnectDisconnect()
        {
            // A switch takes precedence over IsConnected, since the old tunnel is still up when it
            // starts. Starting a connect or switch clears the elevation and recovery flags; the
            // method always returns true.
            if (this.switchTarget != null)
            {
                pendingRequest = ConnectionRequest.Switch;
                ConnectionState = ConnectionState.Connecting;
                ConnectRequiresElevation = false;
                ServiceRecoveryFailed = false;
            }
            else if (IsConnected)
            {
                pendingRequest = ConnectionRequest.Disconnect;
                ConnectionState = ConnectionState.Disconnecting;
            }
            else
            {
                pendingRequest = ConnectionRequest.Connect;
                ConnectionState = ConnectionState.Connecting;
                ConnectRequiresElevation = false;
                ServiceRecoveryFailed = false;
            }
            return true;
        }

        // ConnectCommand: async connect/disconnect logic
        private async Task<bool> PerformConnectDisconnect(object parameter)
        {
            try
            {
                var actionResult = false;

                switch (pendingRequest)
                {
                    case ConnectionRequest.Connect:
                        // With no selection, a Connect request returns false without calling
                        // appConnection.
                        if (this.Servers_SelectedItem != null)
                        {
                            actionResult = await appConnection.Connect(this.Servers_SelectedItem.Node);
                        }
                        break;
                    case ConnectionRequest.Disconnect:
                        await appConnection.Disconnect();
                        actionResult = true;
                        break;
                    // A switch disconnects first and waits up to SwitchTeardownTimeout. Only a
                    // confirmed teardown connects to switchTarget; otherwise the result is false
                    // and the timeout flag tells PostConnectDisconnect to show an error.
                    case ConnectionRequest.Switch:
                        await appConnection.Disconnect();
                        if (await appConnection.WaitUntilDisconnected(SwitchTeardownTimeout))
                        {
                            actionResult = await appConnection.Connect(switchTarget.Node);
                        }
                        else
                        {
                            switchTeardownTimedOut = true;
                        }
                        break;
                    default:
                        // None reaches here only if the command ran without PreConnectDisconnect;
                        // the exception is captured below and the result is false.
                        throw new Exception("bad status");
                }
                return actionResult;
            }
            catch (Exception ex)
            {
                // Any failure is reported to ExceptionManager and returned as false rather than
                // propagating to the command.
                ExceptionManager.CaptureException(ex);
                return false;
            }
        }

        // ConnectCommand: post-connect/disconnect UI update
        private void PostConnectDisconnect(bool success)
        {
            // Copied to a local so the field can be reset before the dialog shows, leaving clean
            // state for the next run.
            var switchTeardownTimedOut = this.switchTeardownTimedOut;
            this.switchTarget = null;
            this.switchTeardownTimedOut = false;

            RefreshServerList();
            // pendingRequest is reset after the list rebuild and before the probe, which checks
            // appConnection's own state.
            this.pendingRequest = ConnectionRequest.None;
            // State events that came during the command kept Connecting or Disconnecting; the
            // state text follows the connection again.
            this.UpdateConnectStateText();
            _ = this.RefreshConnectRequiresElevation();

            if (switchTeardownTimedOut)
            {
                ShowErrorDialog(Resources.Strings.MainScreenFailedToStartConnection);
            }
        }

        /// <summary>
        /// A pending request wins over the live state. With none, Connected also refreshes the
        /// timer text at once, and any other state is copied from appConnection.
        /// </summary>
        internal void UpdateConnectStateText()
        {
            if (pendingRequest == ConnectionRequest.Connect || pendingRequest == ConnectionRequest.Switch)
            {
                ConnectionState = ConnectionState.Connecting;
            }
            else if (pendingRequest == ConnectionRequest.Disconnect)
            {
                ConnectionState = ConnectionState.Disconnecting;
            }
            else
            {
                if (IsConnected)
                {
                    ConnectionState = ConnectionState.Connected;
                    ConnectionTimerUpdate(this, EventArgs.Empty);
                }
                else
                {
                    ConnectionState = appConnection.ConnectionState;
                }
            }
        }

        private void Cmd_SelectDns()
        {
            // HideDialog is passed to the selection model as its close action.
            var selectModel = new DnsServerSelection(appConnection, this.dialogControls.HideDialog);
            var selectView = ViewInstantiation.MkView<ConnectionSelectDnsViewControl, DnsServerSelection>(selectModel);

            this.dialogControls.ShowDialog(selectView);
        }

        private void Cmd_SelectRouteMode()
        {
            // The callback applies both choices directly to appConnection.
            VmRoutingModeSelection vmRoutingModeSelection = new VmRoutingModeSelection(VPNApp.ResolveEffectiveSmartCountries(), (mode, allowIntranet) =>
            {
                appConnection.SelectedRoutingMode = mode;
                appConnection.AllowIntranet = allowIntranet;
            }, this.dialogControls.HideDialog, this.dialogControls.GoToSmartRoutingSettings);

            // Only Smart and Global can open the dialog; any other routing mode throws
            // ArgumentException after the view model has been built.
            RoutingMode currentMode;
            switch (appConnection.SelectedRoutingMode)
            {
                case RoutingMode.Smart:
                    currentMode = RoutingMode.Smart;
                    break;
                case RoutingMode.Global:
                    currentMode = RoutingMode.Global;
                    break;
                default:
                    throw new ArgumentException("unexpected routing mode");
            }

            RoutingModeItem modeItem = vmRoutingModeSelection.Modes.FirstOrDefault(x => x.Mode == currentMode);
            // Falls back to the first mode if the list lacks the current one.
            if (modeItem == null)
                modeItem = vmRoutingModeSelection.Modes[0];
            modeItem.IsSelected = true;
            vmRoutingModeSelection.AllowIntranet = appConnection.AllowIntranet;

            var view = ViewInstantiation.MkView<ConnectionRoutingModeViewControl, VmRoutingModeSelection>(vmRoutingModeSelection);

            this.dialogControls.ShowDialog(view);
        }
    }
}
