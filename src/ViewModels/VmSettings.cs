/*
 * Backs the settings screen and its modal sub-dialogs, all bound to this one instance. A Show
 * command copies current values from VPNApp.SettingsManager into editable properties and opens a
 * view through dialogControls. The matching Accept command validates those values, writes them
 * back and hides the dialog, so closing without accepting leaves the settings untouched. Read-only
 * labels are computed on each get from SettingsManager, and OnSettingsChanged re-announces them
 * while this instance is subscribed to the settings manager, which lasts until Dispose. Checks and
 * downloads of the smart-routing database go through a private State machine whose transitions
 * drive the visibility flags, with download progress arriving through Report.
 */
using Ralmelix.AppLogic;
using Ralmelix.Controls;
using Ralmelix.Core;
using Ralmelix.Device;
using Ralmelix.Resources;
using Ralmelix.ViewModels.Utils;
using Ralmelix.Views.Main;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Ralmelix.API;
using vm = Ralmelix.ViewModels.VmMain;

namespace Ralmelix.ViewModels
{
    /// <summary>
    /// Implements IProgress&lt;double&gt; so the instance itself can be passed to the database
    /// downloader as its progress sink.
    /// </summary>
    public class VmSettings : PropertyChangedHandler, IProgress<double>
    {
        /// <summary>
        /// Supplies the account service used by both update checks and the connection whose node
        /// list is refreshed after a language switch.
        /// </summary>
        private IAppStub app;
        /// <summary>
        /// Hosts the current dialog. Show commands replace it through ShowDialog, and Accept and
        /// Hide commands close it.
        /// </summary>
        private VmMain.DialogControls dialogControls;

        public VmSettings(IAppStub app, VmMain.DialogControls dialogControls)
        {
            this.app = app;

            // The handler is kept in a field so Dispose can remove this exact delegate. A second
            // lambda written in Dispose would be a different instance and would leave the
            // subscription in place.
            settingsChangedHandler = (s, e) => OnSettingsChanged();
            VPNApp.SettingsManager.PropertyChanged += settingsChangedHandler;

            this.dialogControls = dialogControls;

            HideDialogCommand = new ActionCommand(this.dialogControls.HideDialog);

            Socks_ShowCommand = new ActionCommand(Cmd_ShowSocks);
            Socks_AcceptCommand = new ActionCommand(Cmd_AcceptSocks);

            Mtu_ShowCommand = new ActionCommand(Cmd_ShowMtu);
            Mtu_AcceptCommand = new ActionCommand(Cmd_AcceptMtu);

            OutboundAdapter_ShowCommand = new ActionCommand(Cmd_ShowOutboundAdapter);
            OutboundAdapter_AcceptCommand = new ActionCommand(Cmd_AcceptOutboundAdapter);

            BypassDomains_ShowCommand = new ActionCommand(Cmd_ShowBypassDomains);
            BypassDomains_AcceptCommand = new ActionCommand(Cmd_AcceptBypassDomains);

            PerApp_ShowCommand = new ActionCommand(Cmd_ShowPerApp);
            PerApp_AcceptCommand = new ActionCommand(Cmd_AcceptPerApp);
            // The running-app picker passes a name here, and AddPerApp normalizes it the same way
            // as a browsed file path.
            PerApp_AddRunningCommand = new ActionCommand<string>(AddPerApp);
            PerApp_BrowseCommand = new ActionCommand(Cmd_BrowsePerApp);
            // Removal matches the stored lower-case name exactly, because
            // ObservableCollection.Remove uses default string equality.
            PerApp_RemoveCommand = new ActionCommand<string>(n => PerAppExcludeItems.Remove(n));
            // Any add, remove or clear of the list rebuilds the picker, so its checked marks and
            // the empty-include warning follow the list.
            PerAppExcludeItems.CollectionChanged += (s, e) => RefreshPerAppPicker();

            SmartRouting_ShowCommand = new ActionCommand(Cmd_ShowSmartRouting);
            SmartRouting_AcceptCommand = new ActionCommand(Cmd_AcceptSmartRouting);

            // The first delegate runs the network check, and the second receives its result to
            // decide which dialog or message to show.
            CheckForUpdatesNowCommand = new AsyncCommand<AppUpdateOffer>(CheckForAppUpdateNow, AfterCheckForAppUpdateNow);

            // The bypass dialog is seeded only here, not in Cmd_ShowBypassDomains. Text typed and
            // then dismissed without accepting is therefore still there the next time the dialog
            // opens.
            BypassDomainsText = string.Join(", ", VPNApp.SettingsManager.BypassDomains);
            ResolveBypassLocally = VPNApp.SettingsManager.ResolveBypassLocally;

            // Seeds the labels and the database version, update and state before the view first
            // binds to them.
            OnSettingsChanged();

            SmartRoutingDatabaseUpdate_Download = new ActionCommand(Cmd_SmartRoutingDatabaseUpdateDownload);
            SmartRoutingDatabaseUpdate_Check = new ActionCommand(Cmd_SmartRoutingDatabaseUpdateCheck);
            SmartRoutingDatabaseUpdate_Cancel = new ActionCommand(Cmd_SmartRoutingDatabaseUpdateCancel);

            Language_ShowCommand = new ActionCommand(Cmd_ShowLanguage);
            Language_AcceptCommand = new ActionCommand(Cmd_AcceptLanguage);

            DebugLog_ShowCommand = new ActionCommand(Cmd_ShowDebugLog);
            DebugLog_CopyCommand = new ActionCommand(Cmd_CopyDebugLog);
            DebugLog_SaveCommand = new ActionCommand(Cmd_SaveDebugLog);
            DebugLog_OpenFolderCommand = new ActionCommand(Cmd_OpenDebugLogFolder);
            DebugLog_RefreshCommand = new ActionCommand(Cmd_RefreshDebugLog);
            DebugLog_ClearCommand = new ActionCommand(Cmd_ClearDebugLog);

            Language_Items = new LanguageItem[]
            {
                new LanguageItem { FlagSource = new Uri("/Resources/CountryFlags/cn.png", UriKind.Relative), NativeName = "简体中文", EnglishName = "Simplified Chinese", CultureCode = "zh-CHS" },
                new LanguageItem { FlagSource = new Uri("/Resources/CountryFlags/cn.png", UriKind.Relative), NativeName = "繁體中文", EnglishName = "Traditional Chinese", CultureCode = "zh-CHT" },
                new LanguageItem { FlagSource = new Uri("/Resources/CountryFlags/us.png", UriKind.Relative), NativeName = "English", EnglishName = "English", CultureCode = "en-US" },
            };
            // Falls back to the first entry when the current culture name matches none of the
            // three codes, for example when it is de-DE.
            var langItem = Language_Items.FirstOrDefault(x => x.CultureCode == LocalizationHelper.SelectedCultureName);
            Language_SelectedItem = langItem ?? Language_Items[0];
        }

        public string CurrentVersionLabel
        {
            // Example: version 2.1 and build 37 give the label v2.1b37.
            get { return "v" + VPNApp.AppVersion + "b" + VPNApp.AppBuild; }
        }

        /// <summary>
        /// Set by CheckForAppUpdateNow and read by AfterCheckForAppUpdateNow. Both a failed check
        /// and an up-to-date app hand over a null offer, and this flag is what tells them apart.
        /// </summary>
        private bool manualUpdateCheckFailed;

        /// <summary>
        /// Clears the flag first, so a failure from an earlier click cannot leak into this result.
        /// Returns the app offer, or null with the flag showing whether the check itself failed.
        /// </summary>
        private async Task<AppUpdateOffer> CheckForAppUpdateNow(object parameter)
        {
            manualUpdateCheckFailed = false;
            try
            {
                var updates = await app.Account.GetAppUpdateWithFiles();
                // GetAppUpdateWithFiles answers null, not an exception, when the check failed.
                manualUpdateCheckFailed = updates == null;
                return updates?.App;
            }
            catch (Exception ex)
            {
                manualUpdateCheckFailed = true;
                ExceptionManager.CaptureException(ex);
                return null;
            }
        }

        private void AfterCheckForAppUpdateNow(AppUpdateOffer appUpdate)
        {
            // The check can finish after Dispose has run, and then no dialog or message box is
            // opened.
            if (disposed)
                return;

            if (appUpdate != null)
            {
                // An available offer replaces the settings dialog with the update dialog, which
                // closes through the same HideDialog.
                var uc = ViewInstantiation.MkView<UpdateViewControl, VmUpdateDialog>(new VmUpdateDialog(appUpdate, dialogControls.HideDialog));
                dialogControls.ShowDialog(uc);
                return;
            }

            // With no offer, the flag picks the failure text or the up-to-date text, which carries
            // the same v…b… label as CurrentVersionLabel.
            var message = manualUpdateCheckFailed
                ? LocalizationHelper.GetString("loc_CheckForUpdatesFailed")
                : string.Format(LocalizationHelper.GetString("loc_AppIsUpToDate"), "v" + VPNApp.AppVersion + "b" + VPNApp.AppBuild);
            CustomMessageBox.ShowOK(Application.Current.MainWindow,
                message,
                LocalizationHelper.GetString("loc_UpdateSettingsHeader"), null);
        }

        private readonly System.ComponentModel.PropertyChangedEventHandler settingsChangedHandler;
        private bool disposed;

        /// <summary>
        /// Stops reacting to settings changes and sets disposed, so a pending update-check callback
        /// skips its UI.
        /// </summary>
        public void Dispose()
        {
            VPNApp.SettingsManager.PropertyChanged -= settingsChangedHandler;
            disposed = true;
        }

        public ICommand HideDialogCommand { get; }

        /// <summary>
        /// Runs once from the constructor and then on every settings PropertyChanged, whatever
        /// property changed.
        /// </summary>
        private void OnSettingsChanged()
        {
            HandlePropertyChanged(nameof(SocksModeLabel));
            HandlePropertyChanged(nameof(MtuLabel));
            HandlePropertyChanged(nameof(OutboundAdapterLabel));

            // The ###### custom format prints the integer without leading zeros or group
            // separators, and prints an empty string for 0. Example: 123 gives 123, and 0 gives
            // nothing.
            SmartRoutingDatabaseVersion = VPNApp.SettingsManager.GeoAllDatabaseFileVersion.ToString("######");
            if (VPNApp.SettingsManager.IsGeoAllDatabaseUpdateAvailable)
            {
                SmartRoutingDatabaseUpdate = VPNApp.SettingsManager.GeoAllDatabaseUpdate;
                SmartRoutingDatabaseUpdateVersion = VPNApp.SettingsManager.GeoAllDatabaseUpdate.Version.ToString("######");
            }
            else
            {
                SmartRoutingDatabaseUpdate = null;
                SmartRoutingDatabaseUpdateVersion = null;
            }
            // SmartRoutingDatabaseUpdate is a plain auto-property, so its change has to be
            // announced here by hand.
            HandlePropertyChanged(nameof(SmartRoutingDatabaseUpdate));
            HandlePropertyChanged(nameof(SmartRoutingSummary));
            // Only the two idle states are recomputed. Checking, Downloading, Updated and Error
            // are left as they are, so a settings change during a check or download, or after a
            // result, does not overwrite what the dialog is showing.
            if (State == SmartRoutingDatabaseState.UpToDate || State == SmartRoutingDatabaseState.UpdateAvailable)
            {
                State = SmartRoutingDatabaseUpdate != null
                    ? SmartRoutingDatabaseState.UpdateAvailable
                    : SmartRoutingDatabaseState.UpToDate;
            }
        }

        public bool IsSocksSelected
        {
            get { return VPNApp.SettingsManager.VpnMode == VpnMode.Socks; }
            set
            {
                // Only a true assignment acts. The false that comes from unchecking a radio button
                // is ignored, so the mode is never cleared. Both flags are announced because
                // choosing one mode unselects the other.
                if (value)
                {
                    VPNApp.SettingsManager.VpnMode = VpnMode.Socks;
                    HandlePropertyChanged(nameof(IsSocksSelected));
                    HandlePropertyChanged(nameof(IsWintunSelected));
                }
            }
        }

        public bool IsWintunSelected
        {
            get { return VPNApp.SettingsManager.VpnMode == VpnMode.Wintun; }
            set
            {
                if (value)
                {
                    VPNApp.SettingsManager.VpnMode = VpnMode.Wintun;
                    HandlePropertyChanged(nameof(IsSocksSelected));
                    HandlePropertyChanged(nameof(IsWintunSelected));
                }
            }
        }

        public Visibility WintunVpnModeVisibility
        {
            // The Wintun mode option is shown only on a 64-bit operating system.
            get { return Environment.Is64BitOperatingSystem ? Visibility.Visible : Visibility.Collapsed; }
            set { }
        }

        // SOCKS port UI values
        public string Socks_Socks5Port { get; set; }

        public ICommand Socks_ShowCommand { get; }
        public ICommand Socks_AcceptCommand { get; }

        // MTU UI values
        public string Mtu_Value
        {
            get { return _mtuValue; }
            set
            {
                // Each edit hides the validation message, so it only shows while the value
                // Cmd_AcceptMtu last rejected is still in the box.
                _mtuValue = value;
                Mtu_ValidationVisibility = Visibility.Collapsed;
                HandlePropertyChanged(nameof(Mtu_Value));
            }
        }
        private string _mtuValue;

        private Visibility _mtuValidationVisibility = Visibility.Collapsed;
        public Visibility Mtu_ValidationVisibility
        {
            get { return _mtuValidationVisibility; }
            private set
            {
                _mtuValidationVisibility = value;
                HandlePropertyChanged(nameof(Mtu_ValidationVisibility));
            }
        }

        public string MtuLabel
        {
            // Reads the saved MTU on each get; the dialog's edited value lives in Mtu_Value until
            // it is accepted.
            get { return VPNApp.SettingsManager.TunnelMtu.ToString(); }
        }

        public ICommand Mtu_ShowCommand { get; }
        public ICommand Mtu_AcceptCommand { get; }

        public string SocksModeLabel
        {
            get { return VPNApp.BuildSocksModeLabel(); }
        }

        public ObservableCollection<AdapterItem> Outbound_Adapters { get; private set; }
        public AdapterItem Outbound_SelectedAdapter { get; set; }

        public ICommand OutboundAdapter_ShowCommand { get; }
        public ICommand OutboundAdapter_AcceptCommand { get; }

        public string OutboundAdapterLabel
        {
            get
            {
                // A saved GUID means a specific adapter was chosen, and the saved name is shown
                // for it. An empty GUID shows the automatic text, whatever name may be stored.
                if (!string.IsNullOrEmpty(VPNApp.SettingsManager.OutboundInterfaceGuid))
                    return VPNApp.SettingsManager.OutboundInterfaceName;
                return LocalizationHelper.GetString("loc_OutboundAdapterAutomatic");
            }
        }

        // Bypass domains UI values
        public string BypassDomainsText { get; set; } = string.Empty;
        /// <summary>
        /// Created once per instance, when the view model is constructed.
        /// </summary>
        public ImageSource UacShieldIcon { get; } = CustomMessageBoxWindow.GetAdministrativeShieldImageSource(32);

        public ICommand BypassDomains_ShowCommand { get; }
        public ICommand BypassDomains_AcceptCommand { get; }

        // Per-app VPN UI values
        public ObservableCollection<string> PerAppExcludeItems { get; } = new ObservableCollection<string>();
        /// <summary>
        /// Replaced with a new array on each refresh rather than changed in place, so the binding
        /// sees the change once it is announced.
        /// </summary>
        public PerAppPickItem[] PerAppRunningApps { get; private set; } = Array.Empty<PerAppPickItem>();
        /// <summary>
        /// Snapshot of running executable names taken when the per-app dialog opens. It is not
        /// refreshed while the dialog stays open.
        /// </summary>
        private string[] perAppAllRunning = Array.Empty<string>();
        private string _perApp_Filter = string.Empty;
        public ICommand PerApp_ShowCommand { get; }
        public ICommand PerApp_AcceptCommand { get; }
        public ICommand PerApp_AddRunningCommand { get; }
        public ICommand PerApp_BrowseCommand { get; }
        public ICommand PerApp_RemoveCommand { get; }

        public string PerApp_Filter
        {
            get { return _perApp_Filter; }
            set
            {
                // A null filter becomes empty, and BuildPerAppPicker's substring test then matches
                // every name.
                _perApp_Filter = value ?? string.Empty;
                HandlePropertyChanged(nameof(PerApp_Filter));
                RefreshPerAppPicker();
            }
        }

        private bool _perApp_ShowDetails;
        public bool PerApp_ShowDetails
        {
            get { return _perApp_ShowDetails; }
            set
            {
                _perApp_ShowDetails = value;
                HandlePropertyChanged(nameof(PerApp_ShowDetails));
            }
        }

        public bool PerApp_ShowEmptyIncludeWarning
        {
            // The warning is shown only in include mode with an empty list; exclude mode with an
            // empty list shows nothing.
            get { return PerApp_IncludeMode && PerAppExcludeItems.Count == 0; }
        }

        private bool _perApp_IncludeMode;
        public bool PerApp_IncludeMode
        {
            get { return _perApp_IncludeMode; }
            set
            {
                // Setting the same value again does nothing. A change announces ExcludeMode and
                // the warning as well, because both are derived from this flag.
                if (_perApp_IncludeMode == value)
                    return;
                _perApp_IncludeMode = value;
                HandlePropertyChanged(nameof(PerApp_IncludeMode));
                HandlePropertyChanged(nameof(PerApp_ExcludeMode));
                HandlePropertyChanged(nameof(PerApp_ShowEmptyIncludeWarning));
            }
        }

        public bool PerApp_ExcludeMode
        {
            get { return !PerApp_IncludeMode; }
            // Setting exclude to false turns include mode on, so each of two radio buttons can
            // bind to its own property.
            set { PerApp_IncludeMode = !value; }
        }

        public bool PerApp_IncludeLocalDns { get; set; }

        // Smart routing UI values
        public ObservableCollection<SmartCountryPickItem> SmartRouting_Countries { get; private set; } = new ObservableCollection<SmartCountryPickItem>();
        private string _smartRouting_Filter = string.Empty;

        public ICommand SmartRouting_ShowCommand { get; }
        public ICommand SmartRouting_AcceptCommand { get; }

        private bool _smartRouting_IsLoading;
        public bool SmartRouting_IsLoading
        {
            get { return _smartRouting_IsLoading; }
            private set
            {
                _smartRouting_IsLoading = value;
                HandlePropertyChanged(nameof(SmartRouting_IsLoading));
            }
        }
        /// <summary>
        /// Working copies loaded by Cmd_ShowSmartRouting and written back only by
        /// Cmd_AcceptSmartRouting.
        /// </summary>
        public bool SmartRouting_UseDomainSuffixRules { get; set; }
        public bool SmartRouting_UdpDirect { get; set; }

        public string SmartRouting_Filter
        {
            get { return _smartRouting_Filter; }
            set
            {
                _smartRouting_Filter = value ?? string.Empty;
                // Each change re-filters the existing items at once instead of rebuilding the
                // list.
                ApplySmartRoutingFilter();
            }
        }

        public string SmartRoutingSummary
        {
            get
            {
                // Example: three effective countries give the first country's display name
                // followed by +2. A database version of 0 shows the not-downloaded text, which
                // also avoids the empty ###### output.
                var countries = VPNApp.ResolveEffectiveSmartCountries();
                string summary = countries.Count == 1
                    ? LocalizationHelper.GetCountryDisplayName(countries[0])
                    : string.Format("{0} +{1}", LocalizationHelper.GetCountryDisplayName(countries[0]), countries.Count - 1);
                int dbVersion = VPNApp.SettingsManager.GeoAllDatabaseFileVersion;
                string dbHint = dbVersion > 0
                    ? string.Format(LocalizationHelper.GetString("loc_SmartRoutingDatabaseVersionHint"), dbVersion.ToString("######"))
                    : LocalizationHelper.GetString("loc_SmartRoutingDatabaseNotDownloaded");
                return summary + " · " + dbHint;
            }
        }

        // Settings UI data

        private string _debugLogText = string.Empty;
        public string DebugLogText
        {
            get => _debugLogText;
            set
            {
                _debugLogText = value;
                HandlePropertyChanged(nameof(DebugLogText));
            }
        }

        public bool DebugLoggingEnabled
        {
            get => VPNApp.SettingsManager.DebugLoggingEnabled;
            set
            {
                // Logger.Enabled is switched at once, so logging in this process starts or stops
                // without waiting for the setting to be read again.
                VPNApp.SettingsManager.DebugLoggingEnabled = value;
                Logger.Enabled = value;
                HandlePropertyChanged(nameof(DebugLoggingEnabled));
                HandlePropertyChanged(nameof(DebugLogStatusLabel));
            }
        }

        public bool CheckForUpdates
        {
            get { return VPNApp.SettingsManager.CheckForUpdates; }
            set
            {
                VPNApp.SettingsManager.CheckForUpdates = value;
                HandlePropertyChanged(nameof(CheckForUpdates));
            }
        }

        public AsyncCommand<AppUpdateOffer> CheckForUpdatesNowCommand { get; }

        public string DebugLogStatusLabel
        {
            get
            {
                if (!DebugLoggingEnabled)
                    return LocalizationHelper.GetString("loc_DebugLogStatusOff");
                return LocalizationHelper.GetString("loc_DebugLogStatusOn");
            }
        }

        public bool ServiceAutoStart
        {
            // Asks the service manager on every get, so the checkbox shows the real service
            // configuration instead of a cached value.
            get { return VPNApp.ConnectionManager.LocalServiceManager.IsServiceAutoStartEnabled(); }
            set
            {
                // While a change is being applied, further sets are dropped. This keeps fast
                // clicking from queuing overlapping service reconfigurations.
                if (applyingServiceAutoStart)
                    return;
                if (value == ServiceAutoStart)
                    return;
                // The guard goes up before the notifications. The bound checkbox then re-reads the
                // unchanged service state without starting a second change, until the continuation
                // announces the result.
                applyingServiceAutoStart = true;
                HandlePropertyChanged(nameof(ServiceAutoStart));
                HandlePropertyChanged(nameof(ServiceAutoStartStatusLabel));
                // The continuation runs on the UI context captured here, whether the task
                // succeeded or faulted. A fault is captured, the guard is always released and the
                // checkbox re-reads the actual service state.
                Task.Run(() => VPNApp.ConnectionManager.LocalServiceManager.SetServiceAutoStart(value))
                    .ContinueWith(task =>
                    {
                        if (task.IsFaulted)
                            ExceptionManager.CaptureException(task.Exception);
                        // Released on both success and failure, and the property is then re-read
                        // from the service.
                        applyingServiceAutoStart = false;
                        HandlePropertyChanged(nameof(ServiceAutoStart));
                        HandlePropertyChanged(nameof(ServiceAutoStartStatusLabel));
                    }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        public bool AppAutoStart
        {
            get { return AppUtil.IsAppAutoStartEnabled(); }
            set
            {
                // The value is re-read from AppUtil, so a set that matches the current state does
                // nothing.
                if (value == AppAutoStart)
                    return;
                AppUtil.SetAppAutoStart(value);
                // AppLaunchMinimized is announced too, so its checkbox re-reads its value after
                // the autostart change.
                HandlePropertyChanged(nameof(AppAutoStart));
                HandlePropertyChanged(nameof(AppLaunchMinimized));
            }
        }

        public bool AppLaunchMinimized
        {
            get { return AppUtil.IsAppLaunchMinimizedEnabled(); }
            set
            {
                if (value == AppLaunchMinimized)
                    return;
                AppUtil.SetAppLaunchMinimized(value);
                HandlePropertyChanged(nameof(AppLaunchMinimized));
            }
        }

        /// <summary>
        /// True from the start of a service autostart change until its background task completes.
        /// </summary>
        private bool applyingServiceAutoStart;

        public string ServiceAutoStartStatusLabel
        {
            get
            {
                // Reading ServiceAutoStart queries the service manager again on each call.
                if (!ServiceAutoStart)
                    return LocalizationHelper.GetString("loc_ServiceAutoStartOff");
                return LocalizationHelper.GetString("loc_ServiceAutoStartOn");
            }
        }

        public ICommand DebugLog_ShowCommand { get; }
        public ICommand DebugLog_CopyCommand { get; }
        public ICommand DebugLog_SaveCommand { get; }
        public ICommand DebugLog_OpenFolderCommand { get; }
        public ICommand DebugLog_RefreshCommand { get; }
        public ICommand DebugLog_ClearCommand { get; }

        public bool ResolveBypassLocally { get; set; }

        private string _smartRoutingDatabaseVersion { get; set; }
        public string SmartRoutingDatabaseVersion
        {
            get { return _smartRoutingDatabaseVersion; }
            set
            {
                _smartRoutingDatabaseVersion = value;
                HandlePropertyChanged(nameof(SmartRoutingDatabaseVersion));
            }
        }

        /// <summary>
        /// UpToDate and UpdateAvailable are the idle states that OnSettingsChanged may recompute.
        /// Checking and Downloading block new checks, and Updated and Error hold a result until the
        /// next action.
        /// </summary>
        private enum SmartRoutingDatabaseState
        {
            UpToDate,
            UpdateAvailable,
            Checking,
            Downloading,
            Updated,
            Error
        }

        private SmartRoutingDatabaseState _smartRoutingDatabaseState = SmartRoutingDatabaseState.UpToDate;

        /// <summary>
        /// Every assignment, even of the same value, announces all seven derived flags. These flags
        /// are the only way the view sees the state.
        /// </summary>
        private SmartRoutingDatabaseState State
        {
            get => _smartRoutingDatabaseState;
            set
            {
                _smartRoutingDatabaseState = value;
                HandlePropertyChanged(nameof(IsSmartRoutingDatabaseUpdateAvailable));
                HandlePropertyChanged(nameof(IsSmartRoutingDatabaseChecking));
                HandlePropertyChanged(nameof(IsSmartRoutingDatabaseDownloading));
                HandlePropertyChanged(nameof(IsSmartRoutingDatabaseUpToDate));
                HandlePropertyChanged(nameof(IsSmartRoutingDatabaseUpdated));
                HandlePropertyChanged(nameof(HasSmartRoutingDatabaseError));
                HandlePropertyChanged(nameof(CanCheckSmartRoutingDatabaseUpdate));
            }
        }

        public bool IsSmartRoutingDatabaseUpdateAvailable => State == SmartRoutingDatabaseState.UpdateAvailable;
        public bool IsSmartRoutingDatabaseChecking => State == SmartRoutingDatabaseState.Checking;
        public bool IsSmartRoutingDatabaseDownloading => State == SmartRoutingDatabaseState.Downloading;
        public bool IsSmartRoutingDatabaseUpToDate => State == SmartRoutingDatabaseState.UpToDate;
        public bool IsSmartRoutingDatabaseUpdated => State == SmartRoutingDatabaseState.Updated;
        public bool HasSmartRoutingDatabaseError => State == SmartRoutingDatabaseState.Error;
        /// <summary>
        /// Checks are allowed from every state except the two busy ones, including Error and
        /// Updated.
        /// </summary>
        public bool CanCheckSmartRoutingDatabaseUpdate => State != SmartRoutingDatabaseState.Checking && State != SmartRoutingDatabaseState.Downloading;

        /// <summary>
        /// Set from settings in OnSettingsChanged, or from the resolved entry in
        /// Cmd_AcceptSmartRouting. DownloadGeoAllDatabaseAsync downloads whatever entry it holds.
        /// </summary>
        public AppUpdateFile SmartRoutingDatabaseUpdate { get; set; }

        public string SmartRoutingDatabaseUpdateVersion
        {
            get { return _smartRoutingDatabaseUpdateVersion; }
            set
            {
                _smartRoutingDatabaseUpdateVersion = value;
                HandlePropertyChanged(nameof(SmartRoutingDatabaseUpdateVersion));
            }
        }

        public ICommand SmartRoutingDatabaseUpdate_Download { get; set; }
        public ICommand SmartRoutingDatabaseUpdate_Check { get; set; }
        public ICommand SmartRoutingDatabaseUpdate_Cancel { get; set; }

        private double _smartRoutingDatabaseDownloadProgress;

        private string _smartRoutingDatabaseUpdateVersion;

        /// <summary>
        /// Set only while DownloadGeoAllDatabaseAsync runs. It stops a second download from
        /// starting on top of the first.
        /// </summary>
        private bool smartRoutingDatabaseInFlight;
        /// <summary>
        /// Exists only during a download, and the download's finally block disposes it and sets it
        /// back to null.
        /// </summary>
        private CancellationTokenSource smartRoutingDatabaseCancellation;

        public double SmartRoutingDatabaseDownloadProgress
        {
            get { return _smartRoutingDatabaseDownloadProgress; }
            set
            {
                _smartRoutingDatabaseDownloadProgress = value;
                HandlePropertyChanged(nameof(SmartRoutingDatabaseDownloadProgress));
                HandlePropertyChanged(nameof(SmartRoutingDatabaseDownloadProgressText));
            }
        }

        public string SmartRoutingDatabaseDownloadProgressText
        {
            // The {0:0} format rounds to a whole number, so 42.6 gives 43%. No scaling is applied,
            // so the value is shown exactly as passed to Report.
            get { return string.Format("{0:0}%", _smartRoutingDatabaseDownloadProgress); }
        }

        private string _smartRoutingDatabaseStatusMessage = string.Empty;
        public string SmartRoutingDatabaseStatusMessage
        {
            get { return _smartRoutingDatabaseStatusMessage; }
            set
            {
                _smartRoutingDatabaseStatusMessage = value;
                HandlePropertyChanged(nameof(SmartRoutingDatabaseStatusMessage));
            }
        }

        // Language UI data
        public LanguageItem[] Language_Items { get; private set; }
        public LanguageItem Language_SelectedItem { get; set; }
        public string Language_Name { get { return LocalizationHelper.CurrentLanguageName; } }
        public ICommand Language_ShowCommand { get; }
        public ICommand Language_AcceptCommand { get; }

        public bool IsEnhancedModeChecked
        {
            get { return VPNApp.SettingsManager.EnhancedMode; }
            set { VPNApp.SettingsManager.EnhancedMode = value; }
        }

        public bool Socks_SystemWideProxy { get; set; }

        #region Smart Routing

        /// <summary>
        /// Reloads the working copies from settings, opens the dialog with an empty list and the
        /// loading flag set, and fills the country list afterwards.
        /// </summary>
        private void Cmd_ShowSmartRouting()
        {
            SmartRouting_UseDomainSuffixRules = VPNApp.SettingsManager.SmartRoutingUseDomainSuffixRules;
            HandlePropertyChanged(nameof(SmartRouting_UseDomainSuffixRules));
            SmartRouting_UdpDirect = VPNApp.SettingsManager.SmartRoutingUdpDirect;
            HandlePropertyChanged(nameof(SmartRouting_UdpDirect));

            // Written to the backing field so the filter setter does not run
            // ApplySmartRoutingFilter over the old list.
            _smartRouting_Filter = string.Empty;
            HandlePropertyChanged(nameof(SmartRouting_Filter));
            SmartRouting_Countries = new ObservableCollection<SmartCountryPickItem>();
            HandlePropertyChanged(nameof(SmartRouting_Countries));
            SmartRouting_IsLoading = true;

            var uc = ViewInstantiation.MkView<SmartRoutingViewControl, VmSettings>(this);
            dialogControls.ShowDialog(uc);

            // Background priority lets the dialog render before the list is built. The build still
            // runs on the UI thread.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                BuildSmartRoutingCountryList();
                // The loading flag stays up for one more second after the build. The timer stops
                // itself on its first tick, so it fires only once.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    SmartRouting_IsLoading = false;
                };
                timer.Start();
            }));
        }

        /// <summary>
        /// Orders the list as detected country, then popular countries by SortOrder, then the rest
        /// by localized name, with each code appearing once.
        /// </summary>
        private void BuildSmartRoutingCountryList()
        {
            // Countries already in effect, compared ignoring case, start out checked.
            var selected = new HashSet<string>(VPNApp.ResolveEffectiveSmartCountries(), StringComparer.OrdinalIgnoreCase);
            string detectedIso = VPNApp.DetectedCatalogCountryIsoCode;
            string tierYour = LocalizationHelper.GetString("loc_SmartCountryTierYourCountry");
            string tierPopular = LocalizationHelper.GetString("loc_SmartCountryTierPopular");
            string tierOther = LocalizationHelper.GetString("loc_SmartCountryTierOther");
            var items = new List<SmartCountryPickItem>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            void Add(string code, string tier)
            {
                // Empty codes are skipped, and seen.Add fails on a repeat, so a code stays under
                // its first tier. A detected country that is also popular is listed only as your
                // country.
                if (string.IsNullOrEmpty(code) || !seen.Add(code))
                    return;
                items.Add(new SmartCountryPickItem(code, tier, selected.Contains(code)));
            }

            if (!string.IsNullOrEmpty(detectedIso))
                Add(detectedIso, tierYour);

            foreach (var e in CountryCatalog.Entries.Where(x => x.Tier == CountryTier.Popular).OrderBy(x => x.SortOrder))
                Add(e.Code, tierPopular);

            // Other countries are sorted by their localized names under the current culture,
            // ignoring case, so the order follows the chosen language.
            foreach (var e in CountryCatalog.Entries.Where(x => x.Tier == CountryTier.Other).OrderBy(x => LocalizationHelper.GetCountryDisplayName(x.Code), StringComparer.CurrentCultureIgnoreCase))
                Add(e.Code, tierOther);

            SmartRouting_Countries = new ObservableCollection<SmartCountryPickItem>(items);
            HandlePropertyChanged(nameof(SmartRouting_Countries));
        }

        private void ApplySmartRoutingFilter()
        {
            // An item is visible when the trimmed filter is empty or appears anywhere in its code
            // or display name, ignoring case. Example: the filter de matches the code de and any
            // name containing de.
            var filter = _smartRouting_Filter.Trim();
            foreach (var c in SmartRouting_Countries)
            {
                c.IsVisible = string.IsNullOrEmpty(filter) ||
                              c.Code.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 ||
                              c.DisplayName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            HandlePropertyChanged(nameof(SmartRouting_Filter));
        }

        private async void Cmd_AcceptSmartRouting()
        {
            // The dialog is captured before any await, so it is later closed only if the user has
            // not moved on to another dialog.
            var dialog = dialogControls.CurrentDialog;
            var countries = SmartRouting_Countries.Where(c => c.IsSelected).Select(c => c.Code).ToList();
            // Accepting with nothing checked stores cn rather than an empty list.
            string line = countries.Count > 0 ? string.Join(",", countries) : "cn";
            VPNApp.SettingsManager.SmartRoutingCountries = line;
            VPNApp.SettingsManager.SmartRoutingUseDomainSuffixRules = SmartRouting_UseDomainSuffixRules;
            VPNApp.SettingsManager.SmartRoutingUdpDirect = SmartRouting_UdpDirect;
            HandlePropertyChanged(nameof(SmartRoutingSummary));

            // Only countries other than cn need the downloaded database, and the comparison with
            // cn is exact and case-sensitive.
            bool needsDb = VPNApp.ResolveEffectiveSmartCountries().Any(c => c != "cn");
            bool dbMissing = !SmartCountryDatabaseDownloader.GeoAllDatabaseExists();
            // A known update counts only when its version is higher than the installed file
            // version.
            bool needsUpdate = SmartRoutingDatabaseUpdate != null &&
                SmartRoutingDatabaseUpdate.Version > VPNApp.SettingsManager.GeoAllDatabaseFileVersion;

            // Closes without any network work when no database is needed, or when the file exists
            // and nothing newer is known. Example: with only cn selected, the dialog closes at
            // once even if the file is missing.
            if (!needsDb || (!dbMissing && !needsUpdate))
            {
                dialogControls.HideDialog();
                return;
            }

            State = SmartRoutingDatabaseState.Checking;
            var resolved = await VPNApp.ResolveGeoAllDatabaseUpdate();
            // A null entry or one without a URL leaves the dialog open, showing the failure
            // message in the Error state.
            if (resolved == null || string.IsNullOrEmpty(resolved.Url))
            {
                SmartRoutingDatabaseStatusMessage = LocalizationHelper.GetString("loc_SmartRoutingDatabaseUpdateFailed");
                State = SmartRoutingDatabaseState.Error;
                return;
            }

            SmartRoutingDatabaseUpdate = resolved;
            SmartRoutingDatabaseUpdateVersion = resolved.Version.ToString("######");

            // Closes only if the download succeeded and the captured dialog is still current.
            // After a failure or cancel the dialog stays open so its status stays visible.
            if (await DownloadGeoAllDatabaseAsync())
                dialogControls.HideDialogIfCurrent(dialog);
        }

        #endregion

        #region Language

        public void Cmd_ShowLanguage()
        {
            var uc = ViewInstantiation.MkView<SelectLanguageViewControl, VmSettings>(this);
            dialogControls.ShowDialog(uc);
        }

        public void Cmd_AcceptLanguage()
        {
            // Switches culture and then announces each property whose text comes from localized
            // strings, so bound views re-read them in the new language.
            VPNApp.SwitchCulture(Language_SelectedItem.CultureCode);
            HandlePropertyChanged(nameof(Language_Name));
            HandlePropertyChanged(nameof(SocksModeLabel));
            HandlePropertyChanged(nameof(OutboundAdapterLabel));
            HandlePropertyChanged(nameof(SmartRoutingSummary));
            HandlePropertyChanged(nameof(DebugLogStatusLabel));
            HandlePropertyChanged(nameof(ServiceAutoStartStatusLabel));
            HandlePropertyChanged(nameof(Language_SelectedItem));
            app.Connection.RefreshNodes();
            dialogControls.HideDialog();
        }

        #endregion

        public void Cmd_SmartRoutingDatabaseUpdateDownload()
        {
            StartDownloadSmartRoutingDatabaseUpdate();
        }

        /// <summary>
        /// The async void wrapper lets a synchronous command start the download. The success flag
        /// it returns is discarded here.
        /// </summary>
        private async void StartDownloadSmartRoutingDatabaseUpdate()
        {
            await DownloadGeoAllDatabaseAsync();
        }

        /// <summary>
        /// Downloads the file described by SmartRoutingDatabaseUpdate, records its version on
        /// success, and reports true only in that case.
        /// </summary>
        private async Task<bool> DownloadGeoAllDatabaseAsync()
        {
            // Returns false at once while a download is running or when there is nothing to
            // download, so repeated clicks cannot start a second transfer.
            if (smartRoutingDatabaseInFlight)
                return false;

            var update = SmartRoutingDatabaseUpdate;
            if (update == null || string.IsNullOrEmpty(update.Url))
                return false;

            // Progress, message and state are reset, and the flag and token source are created,
            // all on the calling thread before the first await.
            SmartRoutingDatabaseDownloadProgress = 0;
            SmartRoutingDatabaseStatusMessage = string.Empty;
            State = SmartRoutingDatabaseState.Downloading;
            smartRoutingDatabaseInFlight = true;
            smartRoutingDatabaseCancellation = new CancellationTokenSource();

            try
            {
                // This instance is the progress sink, and the token lets
                // Cmd_SmartRoutingDatabaseUpdateCancel stop the transfer.
                await SmartCountryDatabaseDownloader.DownloadAndStageAsync(
                    update.Url,
                    "geo-all.mmdb",
                    this,
                    smartRoutingDatabaseCancellation.Token);
                // The new version is recorded in settings only after the download-and-stage step
                // has finished without an exception.
                VPNApp.SettingsManager.CommitGeoAllDatabaseVersion(update.Version, true);
                SmartRoutingDatabaseStatusMessage = string.Format(
                    LocalizationHelper.GetString("loc_SmartRoutingDatabaseUpdated"),
                    update.Version.ToString("######"));
                State = SmartRoutingDatabaseState.Updated;
                return true;
            }
            catch (OperationCanceledException)
            {
                SmartRoutingDatabaseStatusMessage = string.Empty;
                // A cancel goes back to UpdateAvailable with no message, so the same update can be
                // started again.
                State = SmartRoutingDatabaseState.UpdateAvailable;
                return false;
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
                SmartRoutingDatabaseStatusMessage = LocalizationHelper.GetString("loc_SmartRoutingDatabaseUpdateFailed");
                // Any other failure is captured and shown as Error with the failure text.
                State = SmartRoutingDatabaseState.Error;
                return false;
            }
            finally
            {
                // Reset on every exit path. After this, a cancel request finds no token source and
                // does nothing.
                smartRoutingDatabaseInFlight = false;
                smartRoutingDatabaseCancellation?.Dispose();
                smartRoutingDatabaseCancellation = null;
            }
        }

        public async void Cmd_SmartRoutingDatabaseUpdateCheck()
        {
            // Ignored while a check or download is already running.
            if (!CanCheckSmartRoutingDatabaseUpdate)
                return;

            State = SmartRoutingDatabaseState.Checking;
            SmartRoutingDatabaseStatusMessage = string.Empty;

            try
            {
                var updates = await app.Account.GetAppUpdateWithFiles();
                // Looks for the geo-all.mmdb entry by file name, ignoring case. A null response or
                // a null file list leaves it null.
                var geoAllDatabaseUpdate = updates?.Files?.FirstOrDefault(f => string.Equals(f.Filename, "geo-all.mmdb", StringComparison.OrdinalIgnoreCase));
                if (geoAllDatabaseUpdate != null &&
                    !string.IsNullOrEmpty(geoAllDatabaseUpdate.Url) &&
                    geoAllDatabaseUpdate.Version > VPNApp.SettingsManager.GeoAllDatabaseFileVersion)
                {
                    // Storing the entry in settings makes it the pending update that
                    // OnSettingsChanged and the download read.
                    VPNApp.SettingsManager.GeoAllDatabaseUpdate = geoAllDatabaseUpdate;
                    State = SmartRoutingDatabaseState.UpdateAvailable;
                }
                else if (updates == null)
                {
                    // GetAppUpdateWithFiles answers null, not an exception, when the check failed.
                    SmartRoutingDatabaseStatusMessage = LocalizationHelper.GetString("loc_SmartRoutingDatabaseCheckFailed");
                    State = SmartRoutingDatabaseState.Error;
                }
                else
                {
                    // A response with no newer usable entry counts as up to date, and that
                    // includes a newer entry that lacks a URL.
                    State = SmartRoutingDatabaseState.UpToDate;
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
                SmartRoutingDatabaseStatusMessage = LocalizationHelper.GetString("loc_SmartRoutingDatabaseCheckFailed");
                State = SmartRoutingDatabaseState.Error;
            }
        }

        public void Cmd_SmartRoutingDatabaseUpdateCancel()
        {
            // Has an effect only while a download holds a token source. The download's cancel
            // handler then returns the state to UpdateAvailable.
            smartRoutingDatabaseCancellation?.Cancel();
        }

        private static void TryDeleteFile(string path)
        {
            SmartCountryDatabaseDownloader.TryDeleteFile(path);
        }

        public void Report(double value)
        {
            // The downloader may report from a worker thread, so the bound property is set on the
            // main thread.
            VPNApp.InvokeOnMainThread(() => SmartRoutingDatabaseDownloadProgress = value);
        }

        private void Cmd_ShowSocks()
        {
            // Reloads the port and proxy choice from settings, so edits that were dismissed
            // earlier are discarded.
            Socks_Socks5Port = VPNApp.SettingsManager.LocalSOCKS5Port.ToString();
            Socks_SystemWideProxy = VPNApp.SettingsManager.SystemWideProxy;
            HandlePropertyChanged(nameof(Socks_SystemWideProxy));

            var uc = ViewInstantiation.MkView<SocksViewControl, VmSettings>(this);
            dialogControls.ShowDialog(uc);
        }

        private void Cmd_ShowMtu()
        {
            Mtu_Value = VPNApp.SettingsManager.TunnelMtu.ToString();
            Mtu_ValidationVisibility = Visibility.Collapsed;

            var uc = ViewInstantiation.MkView<MtuViewControl, VmSettings>(this);
            dialogControls.ShowDialog(uc);
        }

        private const int MinTunnelMtu = SettingsManager.MinTunnelMtu; // IPv6 minimum MTU (also the lowest value Wintun accepts)
        private const int MaxTunnelMtu = SettingsManager.MaxTunnelMtu; // Wintun native driver MTU ceiling

        private void Cmd_AcceptMtu()
        {
            int mtu;
            // Non-numbers and values outside the SettingsManager limits show the message and keep
            // the dialog open. Example: an empty box fails TryParse.
            if (!int.TryParse(Mtu_Value, out mtu) || mtu < MinTunnelMtu || mtu > MaxTunnelMtu)
            {
                Mtu_ValidationVisibility = Visibility.Visible;
                return;
            }

            VPNApp.SettingsManager.TunnelMtu = mtu;
            dialogControls.HideDialog();
        }

        private const int MinSocksPort = SettingsManager.MinSocksPort;
        private const int MaxSocksPort = SettingsManager.MaxSocksPort;

        private void Cmd_AcceptSocks()
        {
            int port;
            // Rejects non-numbers and ports outside the SettingsManager limits with an error box
            // and keeps the dialog open.
            if (!int.TryParse(Socks_Socks5Port, out port) || port < MinSocksPort || port > MaxSocksPort)
            {
                CustomMessageBox.ShowOK(
                    Application.Current.MainWindow,
                    Resources.Strings.SocksPortScreenInvalidSOCKS5PortDialogErrorText,
                    Resources.Strings.CommonErrorDialogHeaderTitle,
                    null,
                    MessageBoxImage.Error);
                return;
            }

            // When connected in SOCKS mode on this same port, the current connection is expected
            // to occupy it, so the busy-port probe is skipped.
            bool runtimeUnchanged =
                VPNApp.ConnectionManager.IsConnected &&
                VPNApp.SettingsManager.VpnMode == VpnMode.Socks &&
                VPNApp.SettingsManager.LocalSOCKS5Port == port;
            if (!runtimeUnchanged && IsLocalPortInUse(port))
            {
                var result = CustomMessageBox.ShowOKCancel(
                    Application.Current.MainWindow,
                    string.Format(Resources.Strings.SocksPortScreenPortInUseWarningText, port),
                    Resources.Strings.SocksPortScreenPortInUseWarningTitle,
                    null,
                    null,
                    MessageBoxImage.Warning,
                    false);
                // Any other busy port brings up a warning. OK saves anyway, and Cancel leaves the
                // dialog open without saving.
                if (result != MessageBoxResult.OK)
                    return;
            }

            VPNApp.SettingsManager.LocalSOCKS5Port = port;
            VPNApp.SettingsManager.SystemWideProxy = Socks_SystemWideProxy;
            dialogControls.HideDialog();
        }

        /// <summary>
        /// Probes only the loopback address. If starting a listener there throws SocketException,
        /// the port counts as in use. Stop in finally releases a port that was bound by a
        /// successful probe.
        /// </summary>
        private static bool IsLocalPortInUse(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
                return false;
            }
            catch (SocketException)
            {
                return true;
            }
            finally
            {
                listener.Stop();
            }
        }

        private void Cmd_ShowOutboundAdapter()
        {
            var list = new ObservableCollection<AdapterItem>();
            // The automatic entry always comes first and has an empty GUID, which
            // Cmd_AcceptOutboundAdapter turns into cleared settings.
            list.Add(new AdapterItem
            {
                Guid = string.Empty,
                Name = LocalizationHelper.GetString("loc_OutboundAdapterAutomatic"),
                Description = string.Empty,
                IPv4 = string.Empty
            });
            foreach (var ai in NetworkAdapters.GetSelectableAdapters())
                list.Add(ai);

            Outbound_Adapters = list;
            string guid = VPNApp.SettingsManager.OutboundInterfaceGuid;
            string name = VPNApp.SettingsManager.OutboundInterfaceName;
            AdapterItem sel = null;
            // Matches first by saved GUID, then by saved name while skipping the automatic entry.
            // With no match, for example when the saved adapter is absent, the automatic entry is
            // selected.
            if (!string.IsNullOrEmpty(guid))
                sel = list.FirstOrDefault(a => string.Equals(a.Guid, guid, StringComparison.OrdinalIgnoreCase));
            if (sel == null && !string.IsNullOrEmpty(name))
                sel = list.FirstOrDefault(a => !a.IsAutomatic && string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
            Outbound_SelectedAdapter = sel ?? list[0];

            HandlePropertyChanged(nameof(Outbound_Adapters));
            HandlePropertyChanged(nameof(Outbound_SelectedAdapter));

            var uc = ViewInstantiation.MkView<OutboundAdapterViewControl, VmSettings>(this);
            dialogControls.ShowDialog(uc);
        }

        private void Cmd_AcceptOutboundAdapter()
        {
            var sel = Outbound_SelectedAdapter;
            // A null selection counts as automatic, and automatic clears both GUID and name.
            // OutboundAdapterLabel reads that as automatic.
            bool useAuto = sel == null || sel.IsAutomatic;
            VPNApp.SettingsManager.OutboundInterfaceGuid = useAuto ? string.Empty : sel.Guid;
            VPNApp.SettingsManager.OutboundInterfaceName = useAuto ? string.Empty : sel.Name;
            dialogControls.HideDialog();
        }

        private void Cmd_ShowBypassDomains()
        {
            var uc = ViewInstantiation.MkView<BypassDomainsViewControl, VmSettings>(this);
            dialogControls.ShowDialog(uc);
        }

        private bool IsValidBypassEntry(string entry)
        {
            // IPv4 addresses and CIDR blocks are accepted before the host-name pattern is tried.
            if (IsValidIpOrCidr(entry))
                return true;

            // Requires at least two characters from letters, digits, dots and hyphens, not
            // starting with a hyphen. Examples: example.com passes, while -a.com, a, *.example.com
            // and host_name fail.
            return Regex.IsMatch(entry, @"^(?!-)[A-Za-z0-9.-]{2,}$");
        }

        private bool IsValidIpOrCidr(string entry)
        {
            var parts = entry.Split('/');
            if (parts.Length > 2)
                return false;

            if (!IPAddress.TryParse(parts[0], out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
                return false;

            if (parts.Length == 2)
            {
                if (!int.TryParse(parts[1], out int prefix))
                    return false;

                return prefix >= 0 && prefix <= 32;
            }

            return true;
        }

        public void Cmd_AcceptBypassDomains()
        {
            // Splits on line breaks, commas and semicolons, trims and lowercases each part, drops
            // duplicates and then drops invalid entries without a message. Example: "Example.com;
            // example.com" plus a line "bad_host" becomes example.com.
            var targets = BypassDomainsText
                .Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim().ToLowerInvariant())
                .Distinct()
                .Where(IsValidBypassEntry)
                .ToArray();

            // The box is rewritten in its normalized form, so the user sees which entries were
            // kept.
            BypassDomainsText = string.Join(", ", targets);
            HandlePropertyChanged(nameof(BypassDomainsText));
            VPNApp.SettingsManager.BypassDomains = targets;
            VPNApp.SettingsManager.ResolveBypassLocally = ResolveBypassLocally;

            dialogControls.HideDialog();
        }

        // ----- Per-app VPN (split tunnel) ------------------------------

        private void Cmd_ShowPerApp()
        {
            // Reloads the list, mode and DNS option from settings, so edits that were dismissed
            // earlier are lost.
            PerAppExcludeItems.Clear();
            foreach (var n in VPNApp.SettingsManager.PerAppExclude)
                PerAppExcludeItems.Add(n);
            PerApp_IncludeMode = VPNApp.SettingsManager.PerAppIncludeMode;
            PerApp_IncludeLocalDns = VPNApp.SettingsManager.PerAppIncludeLocalDns;
            HandlePropertyChanged(nameof(PerApp_IncludeLocalDns));
            // Takes the running-process snapshot once per opening of the dialog.
            perAppAllRunning = ListRunningApps();
            // Written to the backing field to skip the setter's extra refresh, because
            // RefreshPerAppPicker runs a few lines below.
            _perApp_Filter = string.Empty;
            HandlePropertyChanged(nameof(PerApp_Filter));
            PerApp_ShowDetails = false;
            RefreshPerAppPicker();

            var uc = ViewInstantiation.MkView<PerAppViewControl, VmSettings>(this);
            dialogControls.ShowDialog(uc);
        }

        private void Cmd_BrowsePerApp()
        {
            var dlg = new OpenFileDialog
            {
                Title = Resources.Strings.PerAppBrowseTitle,
                Filter = Resources.Strings.PerAppBrowseFilter + " (*.exe)|*.exe"
            };
            // ShowDialog returns a nullable bool, and only true means a file was chosen.
            if (dlg.ShowDialog() == true)
                AddPerApp(dlg.FileName);
        }

        private void RefreshPerAppPicker()
        {
            // Combines the snapshot, the current filter and the list to mark which running apps
            // are already added.
            PerAppRunningApps = BuildPerAppPicker(perAppAllRunning, PerApp_Filter, PerAppExcludeItems);
            HandlePropertyChanged(nameof(PerAppRunningApps));
            HandlePropertyChanged(nameof(PerApp_ShowEmptyIncludeWarning));
        }

        internal static PerAppPickItem[] BuildPerAppPicker(string[] all, string filter, ICollection<string> added)
        {
            filter = (filter ?? string.Empty).Trim();
            // Keeps names containing the trimmed filter, ignoring case; an empty filter keeps all.
            // Example: the filter CHR keeps chrome.exe, marked as added only if chrome.exe is
            // exactly in the list.
            return all
                .Where(n => n.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(n => new PerAppPickItem(n, added.Contains(n)))
                .ToArray();
        }

        private void AddPerApp(string pathOrName)
        {
            // Rejects names that are not .exe files, and names that are hidden once the extension
            // is removed. For example, svchost.exe is refused.
            var name = NormalizeExeName(pathOrName);
            if (name == null || HiddenProcessNames.Contains(Path.GetFileNameWithoutExtension(name)))
                return;
            // Duplicates are skipped, and because names are normalized to lower case, App.exe and
            // app.exe count as one.
            if (!PerAppExcludeItems.Contains(name))
                PerAppExcludeItems.Add(name);
        }

        private void Cmd_AcceptPerApp()
        {
            // The comparison depends on order, so reordering the same names also counts as a
            // change and rewrites the setting.
            if (!PerAppExcludeItems.SequenceEqual(VPNApp.SettingsManager.PerAppExclude))
                VPNApp.SettingsManager.PerAppExclude = PerAppExcludeItems.ToArray();
            VPNApp.SettingsManager.PerAppIncludeMode = PerApp_IncludeMode;
            VPNApp.SettingsManager.PerAppIncludeLocalDns = PerApp_IncludeLocalDns;
            dialogControls.HideDialog();
        }

        public static string NormalizeExeName(string pathOrName)
        {
            // Keeps only the lower-cased file name. Example: C:\Tools\App.EXE gives app.exe, while
            // .exe alone or notepad without an extension give null.
            var name = Path.GetFileName((pathOrName ?? string.Empty).Trim()).ToLowerInvariant();
            return name.Length > ".exe".Length && name.EndsWith(".exe", StringComparison.Ordinal) ? name : null;
        }

        /// <summary>
        /// Compared against process names without their extension, ignoring case.
        /// </summary>
        private static readonly HashSet<string> HiddenProcessNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "system", "idle", "registry", "memory compression", "svchost", "csrss", "smss",
            "wininit", "winlogon", "services", "lsass", "dwm", "fontdrvhost", "conhost", "sihost",
            "taskhostw", "ctfmon", "runtimebroker", "dllhost", "ralmelix", "ralmelix-service",
        };

        private static string[] ListRunningApps()
        {
            // Only processes in this process's session are listed.
            int session = Process.GetCurrentProcess().SessionId;
            var names = new List<string>();
            foreach (var p in Process.GetProcesses())
            {
                using (p)
                {
                    try
                    {
                        // ProcessName carries no extension, so .exe is appended to match the form
                        // NormalizeExeName produces.
                        if (p.SessionId == session && !HiddenProcessNames.Contains(p.ProcessName))
                            names.Add(p.ProcessName.ToLowerInvariant() + ".exe");
                    }
                    catch (InvalidOperationException)
                    {
                        // process exited between snapshot and inspection
                    }
                }
            }
            // Several instances of one program collapse into one entry, and the list is sorted by
            // ordinal order.
            return names.Distinct().OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        #region Debug log

        private void Cmd_ShowDebugLog()
        {
            // Collects the log text once on opening; Refresh and Clear collect it again.
            DebugLogText = DebugLogCollector.Collect();
            var uc = ViewInstantiation.MkView<DebugLogViewControl, VmSettings>(this);
            dialogControls.ShowDialog(uc);
        }

        private void Cmd_CopyDebugLog()
        {
            try
            {
                // Clipboard failures are captured instead of being thrown out of the command.
                Clipboard.SetText(DebugLogText);
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
            }
        }

        private void Cmd_SaveDebugLog()
        {
            try
            {
                // The suggested file name carries the local date and time to the minute.
                var dlg = new SaveFileDialog
                {
                    FileName = $"ralmelix-debug-{DateTime.Now:yyyyMMdd-HHmm}.txt",
                    Filter = "Text Files (*.txt)|*.txt",
                    DefaultExt = ".txt"
                };
                bool? result = dlg.ShowDialog();
                // Anything but true from ShowDialog means the user cancelled, and nothing is
                // written.
                if (result != true) return;

                File.WriteAllText(dlg.FileName, DebugLogText);
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
            }
        }

        private void Cmd_OpenDebugLogFolder()
        {
            try
            {
                string folder = AppUtil.GetAppDirectoryPath();
                // UseShellExecute hands the folder path to the shell, which opens it in a folder
                // window.
                Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
            }
        }

        private void Cmd_RefreshDebugLog()
        {
            try
            {
                DebugLogText = DebugLogCollector.Collect();
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
            }
        }

        private void Cmd_ClearDebugLog()
        {
            try
            {
                var result = CustomMessageBox.ShowOKCancel(
                    Application.Current.MainWindow,
                    Resources.Strings.DebugLogClearConfirmText,
                    Resources.Strings.DebugLogClearConfirmTitle,
                    null,
                    null,
                    MessageBoxImage.Warning,
                    false);
                if (result != MessageBoxResult.OK)
                    return;

                // The local log is cleared at once. The service log clears asynchronously and its
                // continuation collects again on the dispatcher, whether or not clearing the
                // service log succeeded.
                Logger.Clear();
                var localService = VPNApp.ConnectionManager?.LocalServiceManager;
                if (localService != null)
                {
                    // The continuation runs on a thread-pool thread, so Dispatcher.Invoke is
                    // needed to set the bound text.
                    _ = localService.ClearServiceLog().ContinueWith(_ =>
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            try { DebugLogText = DebugLogCollector.Collect(); }
                            catch (Exception ex) { ExceptionManager.CaptureException(ex); }
                        });
                    });
                }
                // Shows the cleared local log right away, without waiting for the service side to
                // finish.
                DebugLogText = DebugLogCollector.Collect();
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
            }
        }

        #endregion
    }
}
