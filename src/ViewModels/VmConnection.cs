/*
 * Backs the connection screen: it turns the app connection's node list into grouped, ordered
 * server rows and keeps the selected and connected rows in step with settings. Connect, disconnect
 * and switch all run through one async command. PreConnectDisconnect picks a pending request from
 * switchTarget and the live state, PerformConnectDisconnect carries it out, and
 * PostConnectDisconnect clears it and refreshes the screen. Events from the app connection and the
 * settings manager are hooked in the constructor and unhooked in Dispose; most of them only
 * re-raise property changes, while node, culture and displayed-state changes rebuild the whole
 * list. Favorite changes reorder the existing collection in place, and custom server actions open
 * dialogs through the shared dialog controls.
 */
using Ralmelix.Controls;
using Ralmelix.Core;
using Ralmelix.Resources;
using Ralmelix.Views.Main;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Ralmelix.ViewModels.Utils;
using Ralmelix.AppLogic;

namespace Ralmelix.ViewModels
{
    using Ralmelix.Views.Main;

    /// <summary>
    /// The app connection and the settings manager keep a reference to this object through their
    /// event handlers until Dispose removes them.
    /// </summary>
    public class VmConnection : PropertyChangedHandler, IDisposable
    {
        IAppConnection appConnection;
        VmMain.DialogControls dialogControls;

        /// <summary>
        /// Set only while ApplyFavoritesInPlace moves rows, so the Servers_SelectedItem setter can
        /// ignore the null the ListBox pushes back during those moves.
        /// </summary>
        bool isRegroupingServers;
        ServerItem _Servers_SelectedItem;
        public ObservableCollection<ServerItem> Servers_Items { get; private set; }
        /// <summary>
        /// The setter also raises Servers_ConnectedItem, because that property falls back to the
        /// selection when there is no connection.
        /// </summary>
        public ServerItem Servers_SelectedItem
        {
            get => _Servers_SelectedItem;
            set
            {
                // A null source value happens while the ListBox regroups (items
                // rebinding); keep the current selection instead of dropping it.
                if (value == null && isRegroupingServers)
                    return;
                // Saving the selection persists it as the last used node. A null selection, as
                // while the node list is still empty, keeps the saved node for a later restore.
                _Servers_SelectedItem = value;
                // Only a row with a node is saved, so a null selection never clears NodeIDName.
                if (VPNApp.SettingsManager != null && value?.Node != null)
                    VPNApp.SettingsManager.NodeIDName = value.Node.NodeId;
                HandlePropertyChanged("Servers_SelectedItem");
                HandlePropertyChanged("Servers_ConnectedItem");
            }
        }
        /// <summary>
        /// While the connection is in any state but Disconnected and has a known node, this is the
        /// row whose NodeId matches that node, or null if no row matches. Otherwise it is the
        /// selected row, so the view always has one row to mark.
        /// </summary>
        public ServerItem Servers_ConnectedItem
        {
            get
            {
                if (appConnection.ConnectionState != ConnectionState.Disconnected
                    && appConnection.ConnectedNode != null)
                {
                    return Servers_Items.FirstOrDefault(x => x.Node.NodeId == appConnection.ConnectedNode.NodeId);
                }
                return _Servers_SelectedItem;
            }
        }

        // Raised after the server list is rebuilt or its display order changes, so
        // the view can recompute its groups and keep the selection in view.
        public event EventHandler ServerListChanged;

        /// <summary>
        /// Keeps the Servers_Items order, so favorites appear in their saved order. It is empty
        /// before the first list is built.
        /// </summary>
        public IEnumerable<ServerItem> FavoriteServers =>
            (Servers_Items ?? Enumerable.Empty<ServerItem>()).Where(x => x.IsFavorite);

        public ICommand SelectDnsCommand { get; private set; }
        public ICommand SelectRouteModeCommand { get; private set; }
        public ICommand ReorderFavoriteCommand { get; private set; }

        public ICommand AddCustomServerCommand { get; private set; }
        public ICommand PasteCustomServersCommand { get; private set; }
        public ICommand ImportCustomServersCommand { get; private set; }
        public ICommand ExportCustomServersCommand { get; private set; }
        public ICommand ConnectCommand { get; }

        bool _ConnectRequiresElevation;
        /// <summary>
        /// Changes only raise a notification when the value really differs.
        /// RefreshConnectRequiresElevation sets it, and the start of a connect or switch clears it.
        /// </summary>
        public bool ConnectRequiresElevation { get => _ConnectRequiresElevation; private set
            {
                if (_ConnectRequiresElevation == value)
                    return;

                _ConnectRequiresElevation = value;
                HandlePropertyChanged("ConnectRequiresElevation");
            }
        }

        /// <summary>
        /// Writes the flag directly and skips the service check that normally decides it.
        /// </summary>
        internal void SetConnectRequiresElevationForScreenshot(bool value)
        {
            ConnectRequiresElevation = value;
        }

        // True when the local VPN service is installed but its last startup
        // failed in a way it cannot recover from.
        bool _ServiceRecoveryFailed;
        /// <summary>
        /// Set and cleared together with ConnectRequiresElevation, from the same background
        /// analysis.
        /// </summary>
        public bool ServiceRecoveryFailed
        {
            get { return _ServiceRecoveryFailed; }
            private set
            {
                if (_ServiceRecoveryFailed == value)
                    return;

                _ServiceRecoveryFailed = value;
                HandlePropertyChanged("ServiceRecoveryFailed");
            }
        }

        internal void SetServiceRecoveryFailedForScreenshot(bool value)
        {
            ServiceRecoveryFailed = value;
        }

        /// <summary>
        /// Reads the live connection state. The ConnectionState property below is the displayed
        /// state, which can say Connecting or Disconnecting while a request is still pending.
        /// </summary>
        public bool IsConnected => appConnection.ConnectionState == ConnectionState.Connected;

        ConnectionState _ConnectionState;
        /// <summary>
        /// The displayed state, written by PreConnectDisconnect and UpdateConnectStateText. It
        /// raises a change on every write, even when unchanged, and OnConnectStateChanged compares
        /// old and new values to detect real transitions.
        /// </summary>
        public ConnectionState ConnectionState
        {
            get => _ConnectionState;
            set
            {
                _ConnectionState = value;
                HandlePropertyChanged("ConnectionState");
            }
        }

        public string ConnectedTimerText { get; private set; }

        /// <summary>
        /// Built fresh on every read. The empty setter discards any written value; the same holds
        /// for the other label properties below.
        /// </summary>
        public string SelectedRouteModeName
        {
            get
            {
                switch (appConnection.SelectedRoutingMode)
                {
                    case RoutingMode.Smart:
                        var countries = VPNApp.ResolveEffectiveSmartCountries();
                        var first = LocalizationHelper.GetCountryDisplayName(countries[0]);
                        // Example: countries [X, Y, Z] give X's display name and 2 to the plural
                        // format; a single country uses the singular format with just its name.
                        if (countries.Count == 1)
                            return string.Format(LocalizationHelper.GetString("loc_RouteModeSmartWithCountry"), first);
                        return string.Format(LocalizationHelper.GetString("loc_RouteModeSmartWithCountries"),
                            first, countries.Count - 1);

                    case RoutingMode.Global:
                        return LocalizationHelper.GetString("loc_RouteModeGlobal");

                    default:
                        return LocalizationHelper.GetString("loc_SelectRouteMode");
                }
            }
            set { }
        }

        /// <summary>
        /// SettingsManager_PropertyChanged re-raises this when the mode, the SOCKS port, the
        /// system-wide proxy setting or the culture changes.
        /// </summary>
        public string VpnModeName
        {
            get
            {
                // Fall back to TUN rather than SOCKS so a transient null settings-manager
                // never drags the label to proxy while the connection is really in TUN.
                var mode = VPNApp.SettingsManager?.VpnMode ?? VpnMode.Wintun;
                switch (mode)
                {
                    case VpnMode.Socks:
                        return VPNApp.BuildSocksModeLabel();
                    case VpnMode.Wintun:
                        return LocalizationHelper.GetString("loc_VpnModeTun");
                    default:
                        return LocalizationHelper.GetString("loc_VpnMode");
                }
            }
            set { }
        }

        /// <summary>
        /// Chooses the fallback wording when IsOutboundAdapterFallback is true. The adapter name
        /// becomes an empty string when there is no settings manager.
        /// </summary>
        public string OutboundAdapterText
        {
            get
            {
                var key = IsOutboundAdapterFallback
                    ? "loc_OutboundAdapterFallbackIndicator"
                    : "loc_OutboundAdapterIndicator";
                var name = VPNApp.SettingsManager?.OutboundInterfaceName ?? string.Empty;
                return string.Format(LocalizationHelper.GetString(key), name);
            }
            set { }
        }

        /// <summary>
        /// False whenever there is no connection manager or it is not connected, so the fallback
        /// wording can only show during a connection.
        /// </summary>
        public bool IsOutboundAdapterFallback
        {
            get => (VPNApp.ConnectionManager?.IsConnected ?? false) &&
                   VPNApp.ConnectionManager.OutboundAdapterFallback;
            set { }
        }

        /// <summary>
        /// Depends only on whether an adapter GUID is saved, not on the name, so a saved GUID with
        /// an empty name still shows the row.
        /// </summary>
        public Visibility OutboundAdapterVisibility
        {
            get
            {
                var guid = VPNApp.SettingsManager?.OutboundInterfaceGuid ?? string.Empty;
                return string.IsNullOrEmpty(guid) ? Visibility.Collapsed : Visibility.Visible;
            }
            set { }
        }
        /// <summary>
        /// Reports Google when no DNS server is selected.
        /// </summary>
        public DnsServerType SelectedDnsServerType
        {
            get
            {
                var server = appConnection.SelectedDnsServer;
                return server == null ? DnsServerType.Google : server.ServerType;
            }
            set { }
        }

        // How long a favorited server waits in its old spot before animating to its
        // new position. Settable so tests can remove the wait.
        internal TimeSpan FavoriteMoveDelay { get; set; } = TimeSpan.FromMilliseconds(300);
        /// <summary>
        /// The two waits ToggleFavorite uses: first with IsLeaving set on the row, then with
        /// IsArriving set on it.
        /// </summary>
        static readonly TimeSpan FavoriteCollapseDuration = TimeSpan.FromMilliseconds(200);
        static readonly TimeSpan FavoriteExpandDuration = TimeSpan.FromMilliseconds(400);
        /// <summary>
        /// The longest a switch waits for the old connection to finish tearing down. When it runs
        /// out, no new connection is attempted and PostConnectDisconnect shows an error.
        /// </summary>
        static readonly TimeSpan SwitchTeardownTimeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Built once for each view model, at size 48.
        /// </summary>
        public ImageSource UacShieldIcon { get; } = CustomMessageBoxWindow.GetAdministrativeShieldImageSource(48);

        /// <summary>
        /// PostConnectDisconnect calls this for a timed-out switch. Internal code can assign
        /// another action in its place.
        /// </summary>
        internal Action<string> ShowErrorDialog = VPNApp.ShowErrorDialog;

        /// <summary>
        /// Order matters here. The handlers are hooked first and the list is built next, so the
        /// saved node is restored as the selection. The command and the state text come after that,
        /// and the elevation check runs last. That check is started but not awaited; it sets its
        /// flags whenever the background work finishes.
        /// </summary>
        public VmConnection(IAppConnection appConnection, VmMain.DialogControls dialogControls)
        {
            this.appConnection = appConnection;
            this.dialogControls = dialogControls;
            this.appConnection.ConnectionTimerUpdate += ConnectionTimerUpdate;
            this.appConnection.ConnectStateChanged += OnConnectStateChanged;
            this.appConnection.NodesChanged += AppConnection_NodesChanged;
            this.appConnection.SelectedRoutingModeChanged += AppConnection_SelectedRoutingModeChanged;
            this.appConnection.SelectedDnsServerChanged += AppConnection_SelectedDnsServerChanged;
            if (VPNApp.SettingsManager != null)
                VPNApp.SettingsManager.PropertyChanged += SettingsManager_PropertyChanged;

            RefreshServerList();

            // The connect command takes its pre-step, its work and its post-step as three separate
            // callbacks, which share the pendingRequest and switchTarget fields.
            ConnectCommand = new AsyncCommand<bool>(PerformConnectDisconnect, PreConnectDisconnect, PostConnectDisconnect);
            UpdateConnectStateText();

            RefreshConnectRequiresElevation();

            SelectRouteModeCommand = new ActionCommand(Cmd_SelectRouteMode);
            SelectDnsCommand = new ActionCommand(Cmd_SelectDns);
            AddCustomServerCommand = new ActionCommand(AddCustomServer);
            PasteCustomServersCommand = new ActionCommand(() => ShowImport(CustomServerTransfer.ReadClipboard()));
            ImportCustomServersCommand = new ActionCommand(() => ShowImport(CustomServerTransfer.ReadFile()));
            ExportCustomServersCommand = new ActionCommand(ExportCustomServers);
            // A drag is only accepted when the source is a favorite row. The target must either be
            // null, which means a drop past the last row, or a different favorite row.
            // Non-favorite rows therefore never reorder.
            ReorderFavoriteCommand = new ActionCommand<ListBoxReorderRequest>(
                ReorderFavorite, request =>
                    request?.Source is ServerItem { IsFavorite: true } source
                    && (request.Target == null || (request.Target is ServerItem { IsFavorite: true } target && !ReferenceEquals(source, target))));
        }

        /// <summary>
        /// Relies on the CanExecute rule above: both casts succeed, and the source is a favorite.
        /// </summary>
        void ReorderFavorite(ListBoxReorderRequest request)
        {
            var source = (ServerItem)request.Source;
            var target = (ServerItem)request.Target;

            // The edited list is written back through the same setting, which is what stores the
            // new order.
            var ids = VPNApp.SettingsManager.FavoriteNodeIDNames;
            // The source is removed before the target is looked up, so the index is measured
            // without it. Example: [A,B,C], moving A after C: removing A gives [B,C], IndexOf(C)
            // is 1, plus 1 gives 2, result [B,C,A]. A drop on no row moves it to the end.
            ids.Remove(source.Node.NodeId);
            int index = target == null ? ids.Count : ids.IndexOf(target.Node.NodeId) + (request.InsertAfter ? 1 : 0);
            ids.Insert(index, source.Node.NodeId);
            VPNApp.SettingsManager.FavoriteNodeIDNames = ids;

            // Reuse the same in-place refresh a star click does: re-seating the
            // whole list would tear down the row being dragged.
            ApplyFavoritesInPlace();
        }

        /// <summary>
        /// Mirrors the subscriptions made in the constructor. The settings manager is checked again
        /// because it may be null.
        /// </summary>
        public void Dispose()
        {
            appConnection.ConnectionTimerUpdate -= ConnectionTimerUpdate;
            appConnection.ConnectStateChanged -= OnConnectStateChanged;
            appConnection.NodesChanged -= AppConnection_NodesChanged;
            appConnection.SelectedRoutingModeChanged -= AppConnection_SelectedRoutingModeChanged;
            appConnection.SelectedDnsServerChanged -= AppConnection_SelectedDnsServerChanged;
            if (VPNApp.SettingsManager != null)
                VPNApp.SettingsManager.PropertyChanged -= SettingsManager_PropertyChanged;
        }

        private void AppConnection_SelectedRoutingModeChanged(object sender, EventArgs e)
        {
            HandlePropertyChanged(nameof(SelectedRouteModeName));
        }

        /// <summary>
        /// A CultureCode change passes all four checks. Every localized label is re-raised, and the
        /// list is rebuilt so group headers pick up strings in the new language.
        /// </summary>
        private void SettingsManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "VpnMode" ||
                e.PropertyName == "LocalSOCKS5Port" ||
                e.PropertyName == nameof(SettingsManager.SystemWideProxy) ||
                e.PropertyName == "CultureCode")
            {
                HandlePropertyChanged(nameof(VpnModeName));
            }
            // The fallback flag is re-raised with the text because the text's wording depends on
            // it.
            if (e.PropertyName == "OutboundInterfaceGuid" ||
                e.PropertyName == "OutboundInterfaceName" ||
                e.PropertyName == "CultureCode")
            {
                HandlePropertyChanged(nameof(OutboundAdapterText));
                HandlePropertyChanged(nameof(OutboundAdapterVisibility));
                HandlePropertyChanged(nameof(IsOutboundAdapterFallback));
            }
            if (e.PropertyName == nameof(SettingsManager.SmartRoutingCountries) || e.PropertyName == "CultureCode")
            {
                HandlePropertyChanged(nameof(SelectedRouteModeName));
            }
            if (e.PropertyName == "CultureCode")
            {
                RefreshServerList();
            }
        }

        private void AppConnection_SelectedDnsServerChanged(object sender, EventArgs e)
        {
            HandlePropertyChanged(nameof(SelectedDnsServerType));
        }

        private void AppConnection_NodesChanged(object sender, EventArgs e)
        {
            RefreshServerList();
        }

        /// <summary>
        /// The event can arrive on any thread, so the work is queued on the UI dispatcher without
        /// waiting. When no Application exists, the event is ignored.
        /// </summary>
        private void OnConnectStateChanged(object sender, EventArgs e)
        {
            var app = Application.Current;
            if (app == null)
                return;
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Captured before UpdateConnectStateText so a change in the displayed state can be
                // seen. While a request is pending that state stays Connecting or Disconnecting,
                // so this branch does not rebuild the list until the request ends.
                var previousState = ConnectionState;
                UpdateConnectStateText();
                HandlePropertyChanged(nameof(IsConnected));
                HandlePropertyChanged(nameof(ConnectionState));
                // The tunnel asserts the bound adapter as it starts and releases it as it stops.
                HandlePropertyChanged(nameof(IsOutboundAdapterFallback));
                HandlePropertyChanged(nameof(OutboundAdapterText));

                if (previousState != ConnectionState)
                {
                    // Rebuilding recomputes each row's ConnectedTo flag and the connected row.
                    RefreshServerList();

                    if (ConnectionState == ConnectionState.Disconnected)
                    {
                        // Services state may have changed (e.g. user toggled "run as service" or installed service)
                        RefreshConnectRequiresElevation();
                    }
                }
            }));
        }

        /// <summary>
        /// Only checks while disconnected; any other state just clears both flags. The service
        /// queries run on a thread pool thread.
        /// </summary>
        async Task RefreshConnectRequiresElevation()
        {
            if (appConnection.ConnectionState != ConnectionState.Disconnected)
            {
                ConnectRequiresElevation = false;
                ServiceRecoveryFailed = false;
                return;
            }

            var analysis = await Task.Run(() =>
            {
                var serviceManager = VPNApp.ConnectionManager?.LocalServiceManager;
                if (serviceManager == null)
                    return Tuple.Create(false, false);

                bool installed = serviceManager.IsLocalServiceInstalled();
                // Item1 comes from CanStartLocalService when the service is installed and from
                // IsLocalServiceFileExists otherwise. Item2 can only be true for an installed
                // service.
                return Tuple.Create(
                    installed ? serviceManager.CanStartLocalService() : serviceManager.IsLocalServiceFileExists(),
                    installed && serviceManager.IsUnrecoverableStartupFailure());
            });
            // The state is checked again after the await, because a connection may have started
            // while the background work ran; in that case both flags are cleared.
            bool canConnect = appConnection.ConnectionState == ConnectionState.Disconnected;
            ConnectRequiresElevation = canConnect && analysis.Item1;
            ServiceRecoveryFailed = canConnect && analysis.Item2;
        }


        /// <summary>
        /// Invoke blocks the raising thread until the UI has the new text. When
        /// UpdateConnectStateText calls this on the UI thread, the delegate runs inline.
        /// </summary>
        private void ConnectionTimerUpdate(object sender, EventArgs e)
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                var time = appConnection.ConnectedTime;
                // Example: 1h 2m 3s shows "01:02:03"; 5m 7s shows "05:07"; 25h 2m 3s shows
                // "25:02:03", as the hours go on past a day.
                ConnectedTimerText = time.TotalHours >= 1
                    ? ((int)time.TotalHours).ToString("00") + time.ToString(@"\:mm\:ss")
                    : time.ToString(@"mm\:ss");
                HandlePropertyChanged(nameof(ConnectedTimerText));
            });
        }

        /// <summary>
        /// Builds a new row for each node in node order and attaches its commands. It applies the
        /// favorite and group state, sorts favorites first, restores the selection and then
        /// replaces the whole collection. Because every row is a new object, rows are matched to
        /// old ones by NodeId.
        /// </summary>
        void RefreshServerList()
        {
            var nodes = appConnection.Nodes ?? Array.Empty<NodeInfo>();
            // A node whose NodeId matches a custom server's IDName gets that server's Summary as
            // its subtitle.
            var customServers = VPNApp.CustomServers?.All
                .ToDictionary(c => c.IDName) ?? new Dictionary<string, CustomServer>();
            // A node with country code DE gets the relative image path
            // /Resources/CountryFlags/DE.png; a node without a code shows the globe instead.
            var servers = nodes.Select(n => new ServerItem
            {
                Node = n,
                Name = n.Name,
                Region = n.Region,
                FlagSource = string.IsNullOrEmpty(n.CountryCode)
                    ? null
                    : new Uri("/Resources/CountryFlags/" + n.CountryCode + ".png", UriKind.Relative),
                ShowGlobe = string.IsNullOrEmpty(n.CountryCode),
                Subtitle = customServers.TryGetValue(n.NodeId, out var custom) ? custom.Summary : null,
                ConnectedTo = n.NodeId == appConnection.ConnectedNode?.NodeId,
            }).ToArray();

            // A static table shared by every instance. Regions are ranked by first appearance, so
            // nodes in regions [asia, europe, asia] give asia 0 and europe 1.
            ServerGroupOrderComparer.RegionOrder = nodes.Select(n => n.Region).Distinct()
                .Select((region, index) => new { region, index })
                .ToDictionary(x => x.region, x => x.index);

            foreach (var server in servers)
            {
                // Each lambda captures its own row. Only custom rows get the edit, copy-link, QR
                // and test commands; the others leave those null.
                server.ToggleFavoriteCommand = new ActionCommand(() => ToggleFavorite(server));
                if (server.IsCustom)
                {
                    server.EditCommand = new ActionCommand(() => EditCustomServer(server));
                    server.CopyLinkCommand = new ActionCommand(() => CopyCustomServerLink(server));
                    server.ShowQrCommand = new ActionCommand(() => ShowCustomServerQr(server));
                    server.TestCommand = new ActionCommand(() => TestCustomServer(server));
                }
            }
            var favoriteIDs = AssignFavoriteGroups(servers);
            var ordered = OrderByFavorites(servers, favoriteIDs, nodes);

            ServerItem selected = null;
            if (Servers_SelectedItem != null)
            {
                // Matched by NodeId, since the previous row object is not part of the new list.
                selected = ordered.FirstOrDefault(x => x.Node.NodeId == Servers_SelectedItem.Node.NodeId);
            }
            else
            {
                // Restore the last used server so the user can just connect,
                // instead of landing on whichever server sorts first today.
                var savedNode = VPNApp.SettingsManager?.NodeIDName;
                selected = ordered.FirstOrDefault(x => x.Node.NodeId == savedNode);
            }
            // Falls back to the first row; with no nodes the selection becomes null.
            if (selected == null && ordered.Count > 0)
                selected = ordered[0];
            // Goes through the setter before the collection is replaced, so the chosen node is
            // saved as NodeIDName. A null is not ignored here because isRegroupingServers is
            // false.
            Servers_SelectedItem = selected;

            Servers_Items = new ObservableCollection<ServerItem>(ordered);
            HandlePropertyChanged(nameof(Servers_Items));
            // Raised again now that the connected row is looked up in the new list.
            HandlePropertyChanged(nameof(Servers_ConnectedItem));
            ServerListChanged?.Invoke(this, EventArgs.Empty);
        }

        // Stamps every server with group state from settings, returning the
        // saved favorite order.
        string[] AssignFavoriteGroups(IEnumerable<ServerItem> servers)
        {
            // Expansion is stored as a set of region keys. The custom group uses the inverted
            // marker "custom-collapsed" instead.
            var expandedRegions = VPNApp.SettingsManager?.ExpandedRegions != null
                ? new HashSet<string>(VPNApp.SettingsManager.ExpandedRegions.Cast<string>())
                : new HashSet<string>();
            var favoriteIDs = VPNApp.SettingsManager?.FavoriteNodeIDNames != null
                ? VPNApp.SettingsManager.FavoriteNodeIDNames.Cast<string>().ToArray()
                : new string[0];
            var favoriteSet = new HashSet<string>(favoriteIDs);

            // Counts only favorites that are in the list, so saved ids of vanished nodes do not
            // inflate the header. Three matching favorites give the favorites header formatted
            // with 3.
            int favoriteCount = servers.Count(x => favoriteSet.Contains(x.Node.NodeId));
            var favoritesHeader = string.Format(LocalizationHelper.GetString("loc_FavoritesWithCount"), favoriteCount);

            foreach (var server in servers)
            {
                bool isFavorite = favoriteSet.Contains(server.Node.NodeId);
                // Favorites are always expanded. The custom group is expanded unless its collapsed
                // marker is saved, and any other region is expanded only when it is listed.
                server.SetExpandedWithoutSaving(isFavorite ||
                    (server.Region == "custom"
                        ? !expandedRegions.Contains("custom-collapsed")
                        : expandedRegions.Contains(server.Region)));
                // The key comes from the region suffix: "north_america" gives
                // "loc_Region_NorthAmerica", and an unknown region "xyz" gives "loc_Region_xyz".
                server.GroupHeader = isFavorite
                    ? favoritesHeader
                    : LocalizationHelper.GetString("loc_Region_" + RegionLocalizationSuffix(server.Region));
                // Clearing this for every row also releases the IsFavoriteToggling guard set by
                // ToggleFavorite, once the new favorite state is applied.
                server.IsFavoriteToggling = false;
                server.IsFavorite = isFavorite;
                server.GroupKey = isFavorite ? "favorites" : server.Region;
            }
            return favoriteIDs;
        }

        /// <summary>
        /// Favorites sort by their saved index, and everything else follows in node-array order.
        /// Example: favorites [C, A] and nodes [A, B, C, D] give C, A, B, D.
        /// </summary>
        static List<ServerItem> OrderByFavorites(
            IEnumerable<ServerItem> servers, string[] favoriteIDs, NodeInfo[] nodes)
        {
            return servers
                .OrderBy(x => x.IsFavorite ? Array.IndexOf(favoriteIDs, x.Node.NodeId) : int.MaxValue)
                .ThenBy(x => Array.IndexOf(nodes, x.Node))
                .ToList();
        }

        // Rearranges existing items and updates bindings where possible, instead
        // of replacing the collection. Replacing it would tear down and recreate
        // every ListBoxItem, which in turn skips the transition pass and prevents
        // the animate-in effect on newly expanded items.
        void ApplyFavoritesInPlace()
        {
            // The selection is saved before the moves, because the ListBox can push null into the
            // setter while rows move.
            var selected = Servers_SelectedItem;
            var nodes = appConnection.Nodes ?? Array.Empty<NodeInfo>();

            isRegroupingServers = true;
            try
            {
                var favoriteIDs = AssignFavoriteGroups(Servers_Items);
                var ordered = OrderByFavorites(Servers_Items, favoriteIDs, nodes);

                // After positions 0 to i-1 are placed, ordered[i] sits at i or later, so one Move
                // brings it forward. Example: [A,B,C] to [C,A,B] needs only Move(2,0); A and B
                // then already sit at 1 and 2.
                for (int i = 0; i < ordered.Count; i++)
                {
                    int oldIndex = Servers_Items.IndexOf(ordered[i]);
                    if (oldIndex != i)
                        Servers_Items.Move(oldIndex, i);
                }
            }
            finally
            {
                isRegroupingServers = false;
            }

            // Written to the field, not through the setter, so the selection is restored without
            // saving NodeIDName again.
            _Servers_SelectedItem = selected;
            HandlePropertyChanged(nameof(Servers_SelectedItem));
            ServerListChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Repeated clicks are ignored while a toggle is in progress. With a positive delay the row
        /// waits, collapses in place, is toggled and regrouped, and then expands in its new spot.
        /// With a zero delay it is toggled and regrouped at once, and the animation flags are never
        /// set.
        /// </summary>
        async void ToggleFavorite(ServerItem server)
        {
            if (server.IsFavoriteToggling)
                return;

            server.IsFavoriteToggling = true;

            bool animate = FavoriteMoveDelay > TimeSpan.Zero;
            if (animate)
            {
                await Task.Delay(FavoriteMoveDelay);

                // Collapse in the old spot first.
                server.IsLeaving = true;
                await Task.Delay(FavoriteCollapseDuration);
                server.IsLeaving = false;
                server.IsArriving = true;
            }

            // Without a settings manager nothing is toggled, but the rows are still regrouped.
            VPNApp.SettingsManager?.ToggleFavoriteNode(server.Node.NodeId);
            ApplyFavoritesInPlace();

            // Let it animate into place in its new spot.
            if (animate)
            {
                await Task.Delay(FavoriteExpandDuration);
                server.IsArriving = false;
            }
        }

        /// <summary>
        /// Looks the row up in the current list by NodeId, so a row from an older list still works.
        /// It does nothing if no row matches or the command cannot run now. switchTarget must be
        /// set before Execute, because PreConnectDisconnect reads it.
        /// </summary>
        public void ConnectToServer(ServerItem item)
        {
            try
            {
                var nodeId = item?.Node?.NodeId;
                var target = nodeId == null
                    ? null
                    : (Servers_Items ?? Enumerable.Empty<ServerItem>()).FirstOrDefault(x => x.Node.NodeId == nodeId);
                if (target == null || !ConnectCommand.CanExecute(null))
                    return;

                Servers_SelectedItem = target;
                // Switching to the current server is just a connect attempt.
                switchTarget = IsConnected && appConnection.ConnectedNode?.NodeId != target.Node.NodeId
                    ? target : null;
                ConnectCommand.Execute(null);
            }
            catch (Exception ex)
            {
                // Cleared so a failed attempt cannot leave a stale switch for the next connect.
                switchTarget = null;
                ExceptionManager.CaptureException(ex);
            }
        }

        /// <summary>
        /// Maps a region key to the suffix of its localization key; unknown keys pass through
        /// unchanged.
        /// </summary>
        static string RegionLocalizationSuffix(string region)
        {
            switch (region)
            {
                case "europe": return "Europe";
                case "asia": return "Asia";
                case "north_america": return "NorthAmerica";
                case "south_america": return "SouthAmerica";
                case "africa": return "Africa";
                case "oceania": return "Oceania";
                case "custom": return "CustomServers";
                default: return region;
            }
        }

        /// <summary>
        /// PreConnectDisconnect chooses the value, PerformConnectDisconnect and
        /// UpdateConnectStateText read it, and PostConnectDisconnect resets it to None.
        /// </summary>
        private enum ConnectionRequest
        {
            None,
            Connect,
            Disconnect,
            Switch
        }

        /// <summary>
        /// Checks in order: a pending switch target, then an active connection (disconnect), and
        /// otherwise a connect. The displayed state changes at once, before any work starts.
        /// Starting a connection hides the elevation and recovery notices. It always returns true.
        /// </summary>
        bool PreConnectDisconnect()
        {
            if (switchTarget != null)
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

        // Target of an in-flight tap-to-switch; non-null only while one is in flight.
        ServerItem switchTarget;
        ConnectionRequest pendingRequest = ConnectionRequest.None;
        /// <summary>
        /// Set by PerformConnectDisconnect when the switch teardown runs out of time;
        /// PostConnectDisconnect reads it and resets it.
        /// </summary>
        bool switchTeardownTimedOut;

        /// <summary>
        /// Works on the request chosen by PreConnectDisconnect. A connect with no selected row
        /// returns false. Any exception is reported through ExceptionManager and turned into false.
        /// </summary>
        async Task<bool> PerformConnectDisconnect(object parameter)
        {
            try
            {
                var action = pendingRequest;

                var actionResult = false;
                switch (action)
                {
                    case ConnectionRequest.Connect:
                        {
                            var server = Servers_SelectedItem;
                            if (server != null)
                                actionResult = await appConnection.Connect(server.Node);
                        }
                        break;
                    case ConnectionRequest.Disconnect:
                        await appConnection.Disconnect();
                        actionResult = true;
                        break;
                    case ConnectionRequest.Switch:
                        // Disconnect fully before connecting to the new server.
                        await appConnection.Disconnect();
                        // A false result here means the old connection did not finish within
                        // SwitchTeardownTimeout; the new node is then not tried.
                        if (await appConnection.WaitUntilDisconnected(SwitchTeardownTimeout))
                            actionResult = await appConnection.Connect(switchTarget.Node);
                        else
                            switchTeardownTimedOut = true;
                        break;
                    default:
                        throw new Exception("bad status");
                }
                return actionResult;
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
                return false;
            }
        }

        /// <summary>
        /// The timeout flag is copied before the switch fields are reset. pendingRequest must be
        /// None before UpdateConnectStateText, or the state would stay Connecting or Disconnecting.
        /// The error dialog comes last, after the screen reflects the final state.
        /// </summary>
        void PostConnectDisconnect(bool success)
        {
            var timedOut = switchTeardownTimedOut;
            switchTarget = null;
            switchTeardownTimedOut = false;

            RefreshServerList();
            pendingRequest = ConnectionRequest.None;
            // State events that came during the command kept Connecting or Disconnecting; the
            // state text follows the connection again.
            UpdateConnectStateText();
            RefreshConnectRequiresElevation();

            if (timedOut)
                ShowErrorDialog(Strings.MainScreenFailedToStartConnection);
        }

        /// <summary>
        /// A pending request decides the state. Without one, a live connection shows Connected and
        /// refreshes the timer text at once; otherwise the connection's own state is shown.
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

        /// <summary>
        /// A null server opens the editor for a new entry.
        /// </summary>
        public void AddCustomServer() => ShowCustomServerEditor(null);

        /// <summary>
        /// Does nothing if the custom server has been removed since the row was built.
        /// </summary>
        void EditCustomServer(ServerItem item)
        {
            var server = VPNApp.CustomServers.Find(item.Node.NodeId);
            if (server != null)
                ShowCustomServerEditor(server);
        }

        void ShowCustomServerEditor(CustomServer server)
        {
            // Existing passwords live outside the settings file, so fetching
            // one calls the credential store; do it here, off the render path.
            var password = server == null ? null : VPNApp.CustomServers.Password(server);
            // The editor gets callbacks to start a file import or a clipboard import.
            var vm = new VmCustomServerEditor(server, password, dialogControls.HideDialog,
                () => ShowImport(CustomServerTransfer.ReadFile()),
                () => ShowImport(CustomServerTransfer.ReadClipboard()));
            dialogControls.ShowDialog(Utils.ViewInstantiation.MkView<CustomServerEditorViewControl, VmCustomServerEditor>(vm));
        }

        /// <summary>
        /// The link is built from the stored entry for the server, found by the row's NodeId.
        /// </summary>
        void CopyCustomServerLink(ServerItem item)
        {
            var server = VPNApp.CustomServers.Find(item.Node.NodeId);
            if (server != null)
                CustomServerTransfer.CopyText(CustomServerLink.Make(VPNApp.CustomServers.Entry(server)));
        }

        void ShowCustomServerQr(ServerItem item)
        {
            var server = VPNApp.CustomServers.Find(item.Node.NodeId);
            if (server != null)
            {
                var vm = new VmCustomServerQr(VPNApp.CustomServers.Entry(server), dialogControls.HideDialog);
                dialogControls.ShowDialog(Utils.ViewInstantiation.MkView<CustomServerQrViewControl, VmCustomServerQr>(vm));
            }
        }

        /// <summary>
        /// A second test is ignored while one is running. The result stays for ten seconds and is
        /// cleared only if the text is still the one this run wrote.
        /// </summary>
        async void TestCustomServer(ServerItem item)
        {
            var server = VPNApp.CustomServers.Find(item.Node.NodeId);
            if (server == null || item.TestState == CustomServerTestState.Running)
                return;

            item.TestState = CustomServerTestState.Running;
            item.TestText = LocalizationHelper.GetString("loc_CustomServer_Testing");
            // The password is fetched from the store again for each test.
            var result = await CustomServerTestText.Run(server, VPNApp.CustomServers.Password(server));
            var text = CustomServerTestText.Describe(result, server);
            item.TestState = result.Ok ? CustomServerTestState.Ok : CustomServerTestState.Failed;
            item.TestText = text;

            await Task.Delay(TimeSpan.FromSeconds(10));
            if (item.TestText == text)
            {
                item.TestState = CustomServerTestState.None;
                item.TestText = null;
            }
        }

        /// <summary>
        /// Does nothing when there are no custom servers.
        /// </summary>
        void ExportCustomServers()
        {
            var entries = VPNApp.CustomServers.All.Select(VPNApp.CustomServers.Entry).ToList();
            if (entries.Count == 0)
                return;

            var vm = VmCustomServerPicker.ForExport(entries, dialogControls.HideDialog);
            dialogControls.ShowDialog(Utils.ViewInstantiation.MkView<CustomServerPickerViewControl, VmCustomServerPicker>(vm));
        }

        void ShowImport(CustomServerReadResult result)
        {
            if (result == null)
                return; // the read was cancelled

            // Encrypted input is checked first. The password dialog gets ShowImportPicker as the
            // callback for the entries.
            if (result.Encrypted != null)
            {
                var vm = new VmCustomServerPassword(result.Encrypted, dialogControls.HideDialog, ShowImportPicker);
                dialogControls.ShowDialog(Utils.ViewInstantiation.MkView<CustomServerPasswordViewControl, VmCustomServerPassword>(vm));
                return;
            }

            // A result with neither encrypted data nor entries is shown as its Failure message.
            if (result.Entries == null)
            {
                VPNApp.ShowErrorDialog(result.Failure);
                return;
            }

            ShowImportPicker(result.Entries);
        }

        void ShowImportPicker(List<CustomServerEntry> entries)
        {
            var vm = VmCustomServerPicker.ForImport(entries, dialogControls.HideDialog);
            dialogControls.ShowDialog(Utils.ViewInstantiation.MkView<CustomServerPickerViewControl, VmCustomServerPicker>(vm));
        }

        /// <summary>
        /// The DNS selection object receives the app connection and the dialog's hide action.
        /// </summary>
        private void Cmd_SelectDns()
        {
            var ctrl = Utils.ViewInstantiation.MkView<ConnectionSelectDnsViewControl, DnsServerSelection>(
                new DnsServerSelection(appConnection, dialogControls.HideDialog));
            dialogControls.ShowDialog(ctrl);
        }

        /// <summary>
        /// The dialog's callback writes both the routing mode and the intranet flag back to the app
        /// connection. The current mode is preselected, with a fall back to the first listed mode.
        /// A mode other than Smart or Global throws before any dialog opens.
        /// </summary>
        private void Cmd_SelectRouteMode()
        {
            var vm = new VmRoutingModeSelection(
                VPNApp.ResolveEffectiveSmartCountries(),
                (RoutingMode mode, bool allowIntranet) =>
                {
                    appConnection.SelectedRoutingMode = mode;
                    appConnection.AllowIntranet = allowIntranet;
                },
                dialogControls.HideDialog,
                dialogControls.GoToSmartRoutingSettings
                );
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
            RoutingModeItem selectedItem = vm.Modes.FirstOrDefault(x => x.Mode == currentMode);
            if (selectedItem == null)
                selectedItem = vm.Modes[0];
            selectedItem.IsSelected = true;
            vm.AllowIntranet = appConnection.AllowIntranet;
            var ctrl = Utils.ViewInstantiation.MkView<ConnectionRoutingModeViewControl, VmRoutingModeSelection>(vm);
            dialogControls.ShowDialog(ctrl);
        }
    }
}
