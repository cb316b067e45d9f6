/*
 * Acts as the top shell behind the main window, switching CurrentMainView between the signed-out
 * account flow in VmAccount and the signed-in shell in VmMain. Beside that it keeps window-wide
 * state. That state is a tray list of favorite servers rebuilt from the current VmConnection, a
 * reconnect warning for connection-relevant setting changes, and a message box whose action runs
 * on dismissal. Each switch to an account screen detaches the tray's VmConnection and disposes it
 * if present. ShowMainView disposes the previous VmMain and builds a new one, which reports its
 * VmConnection back through AttachConnectionViewModel.
 */
using Ralmelix.AppLogic;
using Ralmelix.Core;
using Ralmelix.ViewModels.Utils;
using Ralmelix.Views;
using Ralmelix.Views.Account;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Ralmelix.ViewModels
{
    /// <summary>
    /// One saved favorite row for the taskbar flyout.
    /// </summary>
    public class TrayFavoriteItem
    {
        /// <summary>
        /// Values are copied at construction, so a change in server state shows only after
        /// RefreshTrayFavorites rebuilds the list.
        /// </summary>
        public string Name { get; }
        public Uri FlagSource { get; }
        public bool IsConnected { get; }
        public ICommand ConnectCommand { get; }

        public TrayFavoriteItem(
            string name,
            Uri flagSource,
            bool isConnected,
            ICommand connectCommand)
        {
            Name = name;
            FlagSource = flagSource;
            IsConnected = isConnected;
            ConnectCommand = connectCommand;
        }

        /// <summary>
        /// The command captures this server and the VmConnection that was current when the row was
        /// built, and connects through that owner.
        /// </summary>
        internal TrayFavoriteItem(ServerItem server, VmConnection owner)
            : this(
                server.Name,
                server.FlagSource,
                server.ConnectedTo,
                new ActionCommand(() => owner.ConnectToServer(server)))
        { }
    }

    /// <summary>
    /// Top-level shell of the app; contains the main views etc.
    /// 
    /// This is set to default view context of AppMainWindow so that it acts 
    /// as the viewmodel for the main part of the app.
    /// </summary>
    public class VmRoot : PropertyChangedHandler
    {
        // Connect-relevant settings that trigger the in-place reconnect warning hint.
        static readonly HashSet<string> ConnectRelevantSettings = new HashSet<string>
        {
            nameof(SettingsManager.RoutingMode),
            nameof(SettingsManager.AllowIntranet),
            nameof(SettingsManager.SmartRoutingCountries),
            nameof(SettingsManager.SmartRoutingUseDomainSuffixRules),
            nameof(SettingsManager.SystemWideProxy),
            nameof(SettingsManager.ResolveBypassLocally),
            nameof(SettingsManager.OutboundInterfaceGuid),
            nameof(SettingsManager.OutboundInterfaceName),
            nameof(SettingsManager.VpnMode),
            nameof(SettingsManager.LocalSOCKS5Port),
            nameof(SettingsManager.TunnelMtu),
            nameof(SettingsManager.BypassDomains),
            nameof(SettingsManager.DnsServerIDName),
        };

        IAppStub app;
        VmMain vmMain;
        /// <summary>
        /// MainViewModel is null until the first ShowMainView.
        /// </summary>
        internal VmMain MainViewModel => vmMain;
        internal Task RefreshNodesAsync() => app.Connection.RefreshNodes();

        Control _currentMainView;
        public Control CurrentMainView
        {
            get => _currentMainView;
            set {
                // Assigning the same control again raises nothing.
                if (_currentMainView != value)
                {
                    _currentMainView = value;
                    HandlePropertyChanged(nameof(CurrentMainView));
                }
            }
        }

        bool _TaskbarIconVisible;
        public bool TaskbarIconVisible
        {
            get => _TaskbarIconVisible;
            set {
                _TaskbarIconVisible = value;
                HandlePropertyChanged(nameof(TaskbarIconVisible));
            }
        }

        /// <summary>
        /// Read through from app.Connection; AppConnectStateChanged raises its notification.
        /// </summary>
        public ConnectionState ConnectionState => app.Connection.ConnectionState;

        public ObservableCollection<TrayFavoriteItem> TrayFavorites { get; } =
            new ObservableCollection<TrayFavoriteItem>();

        /// <summary>Attaches the signed-in account's VmConnection (holding favorites) to drive the taskbar list.</summary>
        private void AttachConnectionViewModel(VmConnection connection)
        {
            // When a new VmConnection replaces the old one, the old one is only unsubscribed, as
            // VmMain.ShowConnection has already disposed it. When the tray is cleared with null
            // from an account screen, it is also disposed here.
            if (trayFavoritesSource != null)
            {
                trayFavoritesSource.ServerListChanged -= ConnectionServerListChanged;
                if (connection == null) trayFavoritesSource.Dispose();
            }
            trayFavoritesSource = connection; // the tray list tracks the latest ViewModel, which may be re-created
            if (connection != null) connection.ServerListChanged += ConnectionServerListChanged;
            RefreshTrayFavorites();
        }

        private void ConnectionServerListChanged(object sender, EventArgs e) => RefreshTrayFavorites();

        private void RefreshTrayFavorites()
        {
            // Rebuild the UI-bound collection on the UI thread.
            Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher;
            // When called off the UI thread, the method re-queues itself on the dispatcher and
            // returns, and the queued run reads trayFavoritesSource as it is by then. Without
            // Application.Current it runs inline.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke((Action)RefreshTrayFavorites);
                return;
            }

            // Rebuilt in full on each change rather than patched, so rows match FavoriteServers as
            // they stand at the rebuild.
            TrayFavorites.Clear();
            if (trayFavoritesSource != null)
            {
                foreach (ServerItem favorite in trayFavoritesSource.FavoriteServers)
                {
                    TrayFavorites.Add(new TrayFavoriteItem(favorite, trayFavoritesSource));
                }
            }

            // The collection reports its own changes, but HasTrayFavorites is computed, so it
            // needs this explicit notification.
            HandlePropertyChanged(nameof(HasTrayFavorites));
        }

        public bool HasTrayFavorites => TrayFavorites.Count > 0;

        bool _reconnectSettingsChanged;
        /// <summary>
        /// Example: while Connected, a change to TunnelMtu sets the flag and the warning shows, and
        /// the next move to Connecting or Disconnected clears it. A change made while Disconnected
        /// sets the flag but shows nothing, and reaching Connecting clears it.
        /// </summary>
        public bool ShowReconnectWarning =>
            _reconnectSettingsChanged &&
            (ConnectionState == ConnectionState.Connected
             || ConnectionState == ConnectionState.Connecting);

        public ICommand TaskbarShowCommand { get; }
        public ICommand TaskbarExitCommand { get; }
        VmConnection trayFavoritesSource;

        public bool MessageBoxVisible { get; private set; }
        public string MessageBoxTitle { get; private set; }
        public string MessageBoxMessage { get; private set; }
        public Action MessageBoxAction { get; private set; }
        public ICommand MessageBoxOkCommand { get; }

        public VmRoot()
        {
            app = new VpnAppStub(this);
            app.Connection.ConnectStateChanged += AppConnectStateChanged;
            // Without a SettingsManager the reconnect warning never turns on.
            if (VPNApp.SettingsManager != null)
                VPNApp.SettingsManager.PropertyChanged += SettingsManager_PropertyChanged;

            this.TaskbarShowCommand = new ActionCommand(() => {
                App app = System.Windows.Application.Current as App;
                app?.ShowWindow();
            });

            this.TaskbarExitCommand = new ActionCommand(() => {
                System.Windows.Application.Current.Shutdown();
            });

            MessageBoxOkCommand = new ActionCommand(HideMessageBox);

            // The splash starts its work at once, as VmAccount.ShowSplash shows, so the commands
            // and subscriptions are set up before it.
            ShowSplash();
        }

        private void AppConnectStateChanged(object sender, EventArgs e)
        {
            HandlePropertyChanged(nameof(ConnectionState));
            // Once a connect attempt completes, the change is applied — stop warning.
            if (app.Connection.ConnectionState == ConnectionState.Connecting
                || app.Connection.ConnectionState == ConnectionState.Disconnected)
            {
                // Clearing on Connecting as well as Disconnected means that starting a reconnect
                // itself dismisses the warning.
                _reconnectSettingsChanged = false;
            }
            HandlePropertyChanged(nameof(ShowReconnectWarning));
        }

        private void SettingsManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Null event args or a null property name, which by convention means all properties,
            // are ignored rather than counted as a relevant change.
            if (e != null && e.PropertyName != null && ConnectRelevantSettings.Contains(e.PropertyName))
            {
                _reconnectSettingsChanged = true;
                HandlePropertyChanged(nameof(ShowReconnectWarning));
            }
        }

        /// <summary>
        /// A second call replaces the title, message and action of the first box; the earlier
        /// action is dropped without running.
        /// </summary>
        public void ShowMessageBox(string title, string message, Action action = null)
        {
            MessageBoxTitle = title;
            MessageBoxMessage = message;
            MessageBoxAction = action;
            MessageBoxVisible = true;
            // Notify properties
            HandlePropertyChanged(nameof(MessageBoxTitle));
            HandlePropertyChanged(nameof(MessageBoxMessage));
            HandlePropertyChanged(nameof(MessageBoxVisible));
        }

        public void HideMessageBox()
        {
            MessageBoxVisible = false;
            // Notify properties
            HandlePropertyChanged(nameof(MessageBoxVisible));

            // The action runs once, on dismissal, after the box is already hidden. It is cleared
            // first, so a box that the action shows keeps its own action.
            var action = MessageBoxAction;
            MessageBoxAction = null;
            action?.Invoke();
        }

        public async Task Shutdown()
        {
            await app.Shutdown();
        }

        void ShowSplash()
        {
            // Each account entry point first detaches the tray source, which clears the tray list
            // and disposes the old VmConnection. It then starts VmAccount at its own first screen,
            // with ShowMainView as the way out.
            AttachConnectionViewModel(null);
            CurrentMainView = ViewInstantiation.MkView<CredentialsMainViewControl, VmAccount>(
                new VmAccount(
                    app,
                    ShowMainView,
                    VmAccount.InitialView.Splash
                )
            );
        }

        internal void ShowLogin()
        {
            AttachConnectionViewModel(null);
            CurrentMainView = ViewInstantiation.MkView<CredentialsMainViewControl, VmAccount>(
                new VmAccount(
                    app,
                    ShowMainView,
                    VmAccount.InitialView.SignIn
                )
            );
        }

        internal void ShowRegisterPage()
        {
            AttachConnectionViewModel(null);
            CurrentMainView = ViewInstantiation.MkView<CredentialsMainViewControl, VmAccount>(
                new VmAccount(
                    app,
                    ShowMainView,
                    VmAccount.InitialView.Register
                )
            );
        }

        /// <summary>
        /// Reached only through VmMain, which receives it as its change-password route.
        /// </summary>
        private void ShowChangePassword()
        {
            AttachConnectionViewModel(null);
            CurrentMainView = ViewInstantiation.MkView<CredentialsMainViewControl, VmAccount>(
                new VmAccount(
                    app,
                    ShowMainView,
                    VmAccount.InitialView.ChangeMyPassword
                )
            );
        }


        internal void ShowMainView()
        {
            // The previous VmMain stays in place behind the account screens and is disposed only
            // here.
            vmMain?.Dispose();
            // The constructor calls AttachConnectionViewModel before this assignment completes, so
            // the tray is bound to the new VmConnection while vmMain still refers to the old
            // instance.
            vmMain = new VmMain(app, ShowLogin, ShowChangePassword, AttachConnectionViewModel);

            CurrentMainView = ViewInstantiation.MkView<Views.Main.AppMainViewControl, VmMain>(vmMain);
        }

        public void ShowPurchase()
        {
            // Does nothing while no signed-in shell exists; otherwise it opens purchase, then
            // marks the header button, which ShowPurchase itself does not do.
            if (vmMain != null)
            {
                vmMain.ShowPurchaseCommand.Execute(null);
                vmMain.IsPurchaseButtonChecked = true;
            }
        }
    }
}
