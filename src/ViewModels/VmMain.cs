/*
 * Drives the signed-in shell, made of a header with tab commands, one CurrentView chosen by them,
 * and a dialog layer that hides header and view while shown. Each tab change goes through Show,
 * which replaces CurrentView, closes any open dialog and recomputes HeaderText from the new
 * control. Child view models get a DialogControls handle instead of VmMain itself, which limits
 * them to the dialog layer and the jump to smart routing settings. The instance listens to the
 * static SettingsManager and to app.Connection. Dispose detaches both and disposes the current
 * VmConnection, and VmRoot calls it before building a replacement.
 */
using Ralmelix.API;
using Ralmelix.AppLogic;
using Ralmelix.Core;
using Ralmelix.ViewModels.Utils;
using Ralmelix.Views;
using Ralmelix.Views.DependencyProperties;
using Ralmelix.Views.Main;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ralmelix.ViewModels
{
    public class LanguageItem
    {
        public Uri FlagSource { get; set; }
        public string NativeName { get; set; }
        public string EnglishName { get; set; }
        public string CultureCode { get; set; }
        public bool IsActive { get; set; }
    }

    public class VmMain : PropertyChangedHandler
    {
        IAppStub app;
        Action goToLogin;
        Action goToChangePassword;
        /// <summary>
        /// Called each time ShowConnection creates a new VmConnection, including once from the
        /// constructor; may be null.
        /// </summary>
        readonly Action<VmConnection> onConnectionViewModelChanged;

        /// <summary>
        /// HeaderVisible, ViewVisible, DialogVisible and CurrentDialogView have no notifying
        /// setters. Only ShowDialog and HideDialog change them, and they assign all four before
        /// raising any notification, so bindings never see a half-switched layer.
        /// </summary>
        public bool HeaderVisible { get; private set; } = true;
        public bool ViewVisible { get; private set; } = true;

        public ICommand ShowConnectionCommand { get; }
        public ICommand ShowClientPortalCommand { get; }
        public ICommand ShowAffiliateProgramCommand { get; }
        public ICommand ShowPurchaseCommand { get; }
        bool _isPurchaseButtonChecked;
        /// <summary>
        /// VmRoot.ShowPurchase sets this after running ShowPurchaseCommand; ShowPurchase itself
        /// leaves it unchanged.
        /// </summary>
        public bool IsPurchaseButtonChecked
        {
            get => _isPurchaseButtonChecked;
            set
            {
                _isPurchaseButtonChecked = value;
                HandlePropertyChanged(nameof(IsPurchaseButtonChecked));
            }
        }

        public ICommand ShowAccountSettingsCommand { get; }
        public ICommand ShowSettingsCommand { get; }
        bool _isSettingsButtonChecked;
        /// <summary>
        /// ShowSettings sets this to true, so entering settings through
        /// DialogControls.GoToSmartRoutingSettings also marks the button.
        /// </summary>
        public bool IsSettingsButtonChecked
        {
            get => _isSettingsButtonChecked;
            set
            {
                _isSettingsButtonChecked = value;
                HandlePropertyChanged(nameof(IsSettingsButtonChecked));
            }
        }

        /// <summary>
        /// Owned here: ShowConnection disposes it when replacing it, and Dispose disposes it at the
        /// end.
        /// </summary>
        VmConnection connectionViewModel;

        bool _isSettingsUpdateAvailable;
        /// <summary>
        /// Mirrors SettingsManager.IsGeoAllDatabaseUpdateAvailable; it is refreshed at construction
        /// and when either geo database property changes.
        /// </summary>
        public bool IsSettingsUpdateAvailable
        {
            get => _isSettingsUpdateAvailable;
            set
            {
                _isSettingsUpdateAvailable = value;
                HandlePropertyChanged(nameof(IsSettingsUpdateAvailable));
            }
        }



        public ICommand SupportCommand { get; }
        public ICommand ShareThisAppCommand { get; }

        Control _currentView;
        public Control CurrentView
        {
            get => _currentView;
            set
            {
                _currentView = value;
                HandlePropertyChanged(nameof(CurrentView));
            }
        }


        public string HeaderText { get; private set; }


        public Control CurrentDialogView { get; private set; }
        public bool DialogVisible { get; private set; }

        /// <summary>
        /// Read through from app.Account with no notification of their own. After the account
        /// changes, a view model must raise them, as onAccountChanged does.
        /// </summary>
        public string AccountName => app.Account.DisplayName;
        public bool ShowNoEmailBadge => !app.Account.HasEmail;
        public bool ShowAffiliateProgramButton => app.Account.HasEmail;
        /// <summary>
        /// Connection_ConnectStateChanged is the only place that raises notification for this
        /// property.
        /// </summary>
        public bool IsConnectionActive => app.Connection.ConnectionState == ConnectionState.Connected;

        bool _AccountSelectorVisible;
        /// <summary>
        /// Only a real change raises notifications, and PageSelectorVisible is raised too because
        /// it is the negation; setting true twice raises once.
        /// </summary>
        public bool AccountSelectorVisible
        {
            get => _AccountSelectorVisible;
            set {
                if (value != _AccountSelectorVisible)
                {
                    _AccountSelectorVisible = value;
                    HandlePropertyChanged(nameof(AccountSelectorVisible));
                    HandlePropertyChanged(nameof(PageSelectorVisible));
                }
            }            
        }
        public bool PageSelectorVisible => !AccountSelectorVisible;

        public ICommand ShowAccountSelectorCommand { get; }
        public ICommand LogoutCommand { get; }
        public ICommand CancelLogoutCommand { get; }

        public VmMain(
            IAppStub app,
            Action goToLogin,
            Action goToChangePassword,
            Action<VmConnection> onConnectionViewModelChanged = null
        )
        {
            this.app = app;
            // The static SettingsManager keeps calling this handler until Dispose unsubscribes it.
            VPNApp.SettingsManager.PropertyChanged += SettingsManager_PropertyChanged;

            this.goToLogin = goToLogin;
            this.goToChangePassword = goToChangePassword;
            this.onConnectionViewModelChanged = onConnectionViewModelChanged;

            this.app.Connection.ConnectStateChanged += Connection_ConnectStateChanged;

            ShowConnectionCommand = new ActionCommand(ShowConnection);
            ShowClientPortalCommand = new ActionCommand(ShowClientPortal);
            ShowAffiliateProgramCommand = new ActionCommand(ShowAffiliateProgram);
            ShowPurchaseCommand = new ActionCommand(ShowPurchase);
            ShowAccountSettingsCommand = new ActionCommand(ShowAccountSettings);
            ShowSettingsCommand = new ActionCommand(ShowSettings);

            // Compute 'IsSettingsUpdateAvailable' here so the header alert sets immediately on app launch.
            RefreshSettingsUpdateAvailable();

            SupportCommand =
                new ActionCommand(() => VpnAppStub.OpenUri(VpnAppAccount.SupportUri));
            ShareThisAppCommand =
                new ActionCommand(ShowShare);
            ShowAccountSelectorCommand =
                new ActionCommand(() => { AccountSelectorVisible = true; });

            LogoutCommand =
                new ActionCommand(ShowLogoutDialog);
            CancelLogoutCommand =
                new ActionCommand(() => { AccountSelectorVisible = false; });

            // Must run last. It invokes onConnectionViewModelChanged, so VmRoot receives the first
            // VmConnection while this constructor is still running, before VmRoot has stored this
            // instance.
            ShowConnection();
        }

        /// <summary>
        /// VmRoot calls this before building a new VmMain; without it the old instance would keep
        /// reacting to settings and connection events.
        /// </summary>
        public void Dispose()
        {
            VPNApp.SettingsManager.PropertyChanged -= SettingsManager_PropertyChanged;
            app.Connection.ConnectStateChanged -= Connection_ConnectStateChanged;
            connectionViewModel?.Dispose();
            connectionViewModel = null;
        }

        void Connection_ConnectStateChanged(object sender, EventArgs e)
            => HandlePropertyChanged(nameof(IsConnectionActive));

        void SettingsManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Checks if any update is available to show the alert indicator on headers
            if (e.PropertyName == nameof(SettingsManager.GeoAllDatabaseUpdate) ||
                e.PropertyName == nameof(SettingsManager.GeoAllDatabaseFileVersion))
            {
                RefreshSettingsUpdateAvailable();
            }
        }

        void RefreshSettingsUpdateAvailable()
        {
            IsSettingsUpdateAvailable = VPNApp.SettingsManager.IsGeoAllDatabaseUpdateAvailable;
        }

        /// <summary>
        /// CurrentView is left untouched, so hiding the dialog returns to the same screen.
        /// </summary>
        void ShowDialog(Control dialogView)
        {
            HeaderVisible = false;
            ViewVisible = false;
            DialogVisible = true;
            CurrentDialogView = dialogView;
            HandlePropertyChanged(nameof(HeaderVisible));
            HandlePropertyChanged(nameof(ViewVisible));
            HandlePropertyChanged(nameof(DialogVisible));
            HandlePropertyChanged(nameof(CurrentDialogView));
        }

        void HideDialog()
        {
            HeaderVisible = true;
            ViewVisible = true;
            DialogVisible = false;
            CurrentDialogView = null;
            HandlePropertyChanged(nameof(HeaderVisible));
            HandlePropertyChanged(nameof(ViewVisible));
            HandlePropertyChanged(nameof(DialogVisible));
            HandlePropertyChanged(nameof(CurrentDialogView));

            // HeaderText is derived from CurrentView, so it is recomputed as the header becomes
            // visible again.
            RefreshHeader();
        }

        void RefreshHeader()
        {
            HeaderText = ScreenSelector.GetScreenHeader(CurrentView);
            HandlePropertyChanged(nameof(HeaderText));
        }

        void ShowLogoutDialog()
        {
            // Closes the account selector first so it is not still open when the dialog goes away.
            AccountSelectorVisible = false;

            // The dialog gets the logout operation, the route to the login screen and HideDialog
            // as plain delegates; when each runs is decided by VmLogoutDialog.
            Control dialog = ViewInstantiation.MkView<LogoutViewControl, VmLogoutDialog>(
                new VmLogoutDialog(app.Account.Logout, goToLogin, HideDialog)
            );
            ShowDialog(dialog);
        }

        void ShowConnection()
        {
            VmConnection connection = new VmConnection(
                app.Connection,
                new DialogControls(this)
            );

            // The new VmConnection is built before the old one is disposed, so each visit to this
            // tab starts from a fresh instance.
            connectionViewModel?.Dispose();
            connectionViewModel = connection;
            Show<ConnectionViewControl, VmConnection>(connection);
            // Invoked after the view is shown; VmRoot uses it to move its tray-favorites
            // subscription to the new instance.
            onConnectionViewModelChanged?.Invoke(connection);
        }

        public void ShowPurchase()
        {
            // A new VmPurchase is built on each visit; nothing from an earlier purchase screen is
            // kept.
            VmPurchase viewModel = new VmPurchase(app.Payments);
            Show<PurchaseViewControl, VmPurchase>(viewModel);
        }

        void ShowAccountSettings()
        {
            Show<AccountSettingsViewControl, VmAccountSettings>(
                new VmAccountSettings(
                    app,
                    new DialogControls(this),
                    goToLogin,
                    goToChangePassword,
                    onAccountChanged: () => {
                        // Refresh header button bindings
                        HandlePropertyChanged(nameof(ShowNoEmailBadge));
                        HandlePropertyChanged(nameof(ShowAffiliateProgramButton));
                        HandlePropertyChanged(nameof(AccountName));
                    }
                )
            );
        }

        void ShowSettings()
        {
            ShowSettings(null);
        }

        internal void ShowSettings(Action<VmSettings> onReady)
        {
            // Settings also get a DialogControls, so settings screens can show dialogs over the
            // shell.
            VmSettings vm = new VmSettings(app, new DialogControls(this));
            Show<SettingsViewControl, VmSettings>(vm);
            IsSettingsButtonChecked = true;

            // Runs after the view is bound and shown, so the caller can drive the fresh
            // VmSettings, as GoToSmartRoutingSettings does with its smart routing command.
            onReady?.Invoke(vm);
        }

        void ShowClientPortal()
        {
            OpenGeneratedUrl(APIServer.UrlKind.ClientPortal);
        }

        void ShowAffiliateProgram()
        {
            // Checked again when the command runs: for an account without e-mail, no affiliate URL
            // is requested.
            if (!ShowAffiliateProgramButton) return;
            OpenGeneratedUrl(APIServer.UrlKind.Affiliate);
        }

        /// <summary>
        /// Being async void, its result and failures cannot be observed by callers, so each failure
        /// is logged here and the method returns. For example, an empty result only logs a warning,
        /// and a URL that IsWebUrl rejects is logged and not opened.
        /// </summary>
        async void OpenGeneratedUrl(APIServer.UrlKind kind)
        {
            string url;
            try
            {
                // An exception here ends the method after logging; the checks below run only once
                // the URL has arrived.
                url = await VPNApp.AccountManager.GenerateUrl(kind);
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to generate {kind} URL", ex);
                return;
            }

            if (string.IsNullOrEmpty(url))
            {
                Logger.Warn($"Generated {kind} URL is empty");
                return;
            }

            // Open only http(s) URLs — never a generic shell “association for an unknown scheme.”
            if (!VPNApp.IsWebUrl(url))
            {
                Logger.Warn($"Generated {kind} URL is not http(s); not opening it");
                return;
            }

            try
            {
                // new Uri throws on a malformed string; that exception is also caught below.
                VpnAppStub.OpenUri(new Uri(url));
            }
            catch (Exception ex)
            {
                // Exception / log only the URL host. 
                Logger.Error($"Failed to open {kind} URL on {new Uri(url).Host}", ex);
            }
        }

        internal void ShowShare()
        {
            Show<ShareViewControl, VmShare>(new VmShare(app));
        }

        /// <summary>
        /// Order matters: CurrentView is set first, so HideDialog and RefreshHeader compute the
        /// header from the new screen rather than the previous one.
        /// </summary>
        void Show<TView, TViewModel>(TViewModel vm)
            where TView : System.Windows.Controls.Control, new()
            where TViewModel : class
        {
            CurrentView = ViewInstantiation.MkView<TView, TViewModel>(vm);

            // Hide dialog when we Show
            if (DialogVisible)
            {
                HideDialog();
            }

            RefreshHeader();
        }

        /// <summary>
        /// Handle given to child view models, exposing only its parent's dialog layer and settings
        /// navigation rather than VmMain as a whole.
        /// </summary>
        public class DialogControls
        {
            VmMain parent;

            internal DialogControls(VmMain parent)
            {
                this.parent = parent;
            }

            public void ShowDialog(Control dialogContent)
                => parent.ShowDialog(dialogContent);

            public void HideDialog()
                => parent.HideDialog();

            public Control CurrentDialog => parent.CurrentDialogView;

            /// <summary>
            /// Closes the dialog only if the given control is still the one shown, compared by
            /// reference; null, or a stale reference to an earlier dialog, leaves the current one
            /// open.
            /// </summary>
            public void HideDialogIfCurrent(Control dialog)
            {
                if (dialog != null && parent.CurrentDialogView == dialog)
                    parent.HideDialog();
            }

            public void GoToSmartRoutingSettings()
                => parent.ShowSettings(vm => vm.SmartRouting_ShowCommand.Execute(null));
        }
    }
}
