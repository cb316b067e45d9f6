/*
 * Settings screen view model. Views bind to its properties, most of which read or write
 * VPNApp.SettingsManager, and to its commands. Each Show command copies current settings into
 * editable properties and opens a dialog view bound to this same instance through dialogControls.
 * The matching Accept command validates the edits, writes them back and hides the dialog. The
 * constructor subscribes to SettingsManager.PropertyChanged, and from then on OnSettingsChanged
 * refreshes the derived labels and the smart routing database state until Dispose unsubscribes.
 * Checking for and downloading the smart routing database move through a private state enum, and
 * the instance itself receives download progress as an IProgress<double>.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Ralmelix.API;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Ralmelix.Controls;
using Ralmelix.Resources;
using Ralmelix.ViewModels.Utils;
using Ralmelix.Views.Main;
using Microsoft.Win32;
using Ralmelix.Core;

namespace Ralmelix.ViewModels
{
    /// <summary>
    /// Implements IProgress&lt;double&gt; so this instance can be handed straight to the database
    /// downloader, and Report forwards each value to the progress property on the main thread.
    /// </summary>
    public class VmSettings : PropertyChangedHandler, IProgress<double>
    {
        /// <summary>
        /// Inclusive bounds checked by Cmd_AcceptMtu: 1280 and 9000 are accepted, while 1279 or
        /// 9001 shows the validation message.
        /// </summary>
        private const int MinTunnelMtu = 1280;
        private const int MaxTunnelMtu = 9000;
        /// <summary>
        /// Inclusive bounds checked by Cmd_AcceptSocks before any bind test, so 1023 is rejected
        /// with an error box and 65535 passes on to the in-use check.
        /// </summary>
        private const int MinSocksPort = 1024;
        private const int MaxSocksPort = 65535;

        /// <summary>
        /// Gives access to the account update API, used by both update checks, and to the
        /// connection used when the language changes.
        /// </summary>
        private AppLogic.IAppStub app;
        private readonly VmMain.DialogControls dialogControls;
        /// <summary>
        /// Kept in a field so Dispose can remove the same delegate instance; a new lambda would not
        /// match the subscription and the handler would stay attached.
        /// </summary>
        private readonly PropertyChangedEventHandler settingsChangedHandler;
        /// <summary>
        /// Raw MTU text as typed in the dialog; it is only parsed and range-checked in
        /// Cmd_AcceptMtu.
        /// </summary>
        private string _mtuValue;
        private Visibility _mtuValidationVisibility = Visibility.Collapsed;
        private bool _smartRouting_IsLoading;
        /// <summary>
        /// Both a failed check and an up-to-date check give AfterCheckForAppUpdateNow a null
        /// result, so this flag is what lets it choose between the failure message and the
        /// up-to-date message.
        /// </summary>
        private bool manualUpdateCheckFailed;
        /// <summary>
        /// Set while a background service auto-start change runs, so a second set from the bound
        /// control is ignored until the continuation clears it.
        /// </summary>
        private bool applyingServiceAutoStart;
        /// <summary>
        /// Drives the IsSmartRoutingDatabase... flags. OnSettingsChanged only overwrites UpToDate
        /// and UpdateAvailable, so Checking, Downloading, Updated and Error survive settings
        /// notifications.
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

        public ICommand HideDialogCommand { get; }
        /// <summary>
        /// Setter ignores false, so only selecting this option writes the mode. Both flags are
        /// raised because each getter compares the same VpnMode, which keeps a pair of radio
        /// buttons in sync.
        /// </summary>
        public bool IsSocksSelected
        {
            get { return VPNApp.SettingsManager.VpnMode == VpnMode.Socks; }
            set
            {
                if (!value) return;
                VPNApp.SettingsManager.VpnMode = VpnMode.Socks;
                HandlePropertyChanged(nameof(IsSocksSelected));
                HandlePropertyChanged(nameof(IsWintunSelected));
            }
        }
        public bool IsWintunSelected
        {
            get { return VPNApp.SettingsManager.VpnMode == VpnMode.Wintun; }
            set
            {
                if (!value) return;
                VPNApp.SettingsManager.VpnMode = VpnMode.Wintun;
                HandlePropertyChanged(nameof(IsSocksSelected));
                HandlePropertyChanged(nameof(IsWintunSelected));
            }
        }
        /// <summary>
        /// Derived from the OS bitness on every read. The empty setter makes a two-way binding
        /// accept writes without effect.
        /// </summary>
        public Visibility WintunVpnModeVisibility
        {
            get
            {
                return Environment.Is64BitOperatingSystem ? Visibility.Visible : Visibility.Collapsed;
            }
            set { }
        }
        /// <summary>
        /// Editable copy filled by Cmd_ShowSocks before the dialog view is created, and parsed only
        /// in Cmd_AcceptSocks.
        /// </summary>
        public string Socks_Socks5Port { get; set; }
        public ICommand Socks_ShowCommand { get; }
        public ICommand Socks_AcceptCommand { get; }
        /// <summary>
        /// Any edit collapses the validation message, so an error from a rejected accept disappears
        /// as soon as the user types again.
        /// </summary>
        public string Mtu_Value
        {
            get { return _mtuValue; }
            set
            {
                _mtuValue = value;
                Mtu_ValidationVisibility = Visibility.Collapsed;
                HandlePropertyChanged(nameof(Mtu_Value));
            }
        }
        public Visibility Mtu_ValidationVisibility
        {
            get { return _mtuValidationVisibility; }
            private set
            {
                _mtuValidationVisibility = value;
                HandlePropertyChanged(nameof(Mtu_ValidationVisibility));
            }
        }
        /// <summary>
        /// Reads the saved MTU, not the text being edited; OnSettingsChanged raises it when
        /// settings change.
        /// </summary>
        public string MtuLabel => VPNApp.SettingsManager.TunnelMtu.ToString();
        public ICommand Mtu_ShowCommand { get; }
        public ICommand Mtu_AcceptCommand { get; }

        public string SocksModeLabel => VPNApp.BuildSocksModeLabel();

        /// <summary>
        /// Rebuilt by each Cmd_ShowOutboundAdapter call, with the automatic entry always at index
        /// 0.
        /// </summary>
        public ObservableCollection<AdapterItem> Outbound_Adapters { get; private set; }
        public AdapterItem Outbound_SelectedAdapter { get; set; }
        public ICommand OutboundAdapter_ShowCommand { get; }
        public ICommand OutboundAdapter_AcceptCommand { get; }

        /// <summary>
        /// A non-empty saved GUID is what marks a chosen adapter, and its saved name is shown. An
        /// empty GUID shows the localized automatic label, even if a name is stored.
        /// </summary>
        public string OutboundAdapterLabel
        {
            get
            {
                if (!string.IsNullOrEmpty(VPNApp.SettingsManager.OutboundInterfaceGuid))
                    return VPNApp.SettingsManager.OutboundInterfaceName;
                return LocalizationHelper.GetString("loc_OutboundAdapterAutomatic");
            }
        }
        public ICommand BypassDomains_ShowCommand { get; }
        public ICommand BypassDomains_AcceptCommand { get; }
        public ICommand SmartRouting_ShowCommand { get; }
        public ICommand SmartRouting_AcceptCommand { get; }

        public bool SmartRouting_IsLoading
        {
            get { return _smartRouting_IsLoading; }
            private set
            {
                _smartRouting_IsLoading = value;
                HandlePropertyChanged(nameof(SmartRouting_IsLoading));
            }
        }

        public bool SmartRouting_UseDomainSuffixRules { get; set; }

        /// <summary>
        /// Replaced as a whole rather than edited in place, and each replacement is announced.
        /// ApplySmartRoutingFilter only toggles IsVisible on the current items.
        /// </summary>
        public ObservableCollection<SmartCountryPickItem> SmartRouting_Countries { get; private set; } = new ObservableCollection<SmartCountryPickItem>();
        private string _smartRouting_Filter = string.Empty;
        /// <summary>
        /// Null becomes empty and the filter is reapplied at once, so typing narrows the list live.
        /// </summary>
        public string SmartRouting_Filter
        {
            get { return _smartRouting_Filter; }
            set
            {
                _smartRouting_Filter = value ?? string.Empty;
                ApplySmartRoutingFilter();
            }
        }

        /// <summary>
        /// With one effective country only its display name is shown; with three, the first name is
        /// followed by " +2". A database version above 0 uses the version hint format, otherwise
        /// the not-downloaded text, and the two parts are joined with " · ".
        /// </summary>
        public string SmartRoutingSummary
        {
            get
            {
                var selected = VPNApp.ResolveEffectiveSmartCountries();
                string countryLabel = selected.Count == 1
                    ? LocalizationHelper.GetCountryDisplayName(selected[0])
                    : $"{LocalizationHelper.GetCountryDisplayName(selected[0])} +{selected.Count - 1}";
                var version = VPNApp.SettingsManager.GeoAllDatabaseFileVersion;
                string versionLabel = version > 0
                    ? string.Format(LocalizationHelper.GetString("loc_SmartRoutingDatabaseVersionHint"), version.ToString("######"))
                    : LocalizationHelper.GetString("loc_SmartRoutingDatabaseNotDownloaded");
                return countryLabel + " · " + versionLabel;
            }
        }
        /// <summary>
        /// Filled once in the constructor as a comma-separated list and rewritten by
        /// Cmd_AcceptBypassDomains with the normalized entries.
        /// </summary>
        public string BypassDomainsText { get; set; } = string.Empty;

        private string _debugLogText = string.Empty;
        public string DebugLogText
        {
            get { return _debugLogText; }
            set
            {
                _debugLogText = value;
                HandlePropertyChanged(nameof(DebugLogText));
            }
        }

        /// <summary>
        /// Also switches Logger.Enabled at once, so logging starts or stops without waiting for
        /// another reader of the setting. The status label is raised because it derives from this
        /// value.
        /// </summary>
        public bool DebugLoggingEnabled
        {
            get { return VPNApp.SettingsManager.DebugLoggingEnabled; }
            set
            {
                VPNApp.SettingsManager.DebugLoggingEnabled = value;
                Logger.Enabled = value;
                HandlePropertyChanged(nameof(DebugLoggingEnabled));
                HandlePropertyChanged(nameof(DebugLogStatusLabel));
            }
        }

        /// <summary>
        /// Stored setting only; the manual check through CheckForUpdatesNowCommand runs regardless
        /// of this value.
        /// </summary>
        public bool CheckForUpdates
        {
            get { return VPNApp.SettingsManager.CheckForUpdates; }
            set
            {
                VPNApp.SettingsManager.CheckForUpdates = value;
                HandlePropertyChanged(nameof(CheckForUpdates));
            }
        }

        /// <summary>
        /// Runs CheckForAppUpdateNow and passes its result to AfterCheckForAppUpdateNow.
        /// </summary>
        public AsyncCommand<AppUpdateOffer> CheckForUpdatesNowCommand { get; }

        public string DebugLogStatusLabel
        {
            get
            {
                if (!DebugLoggingEnabled) return LocalizationHelper.GetString("loc_DebugLogStatusOff");
                return LocalizationHelper.GetString("loc_DebugLogStatusOn");
            }
        }

        /// <summary>
        /// The getter asks the service manager on every read, so the value always reflects the
        /// service's current configuration. The setter returns early while a change is pending or
        /// when the value is unchanged. It then raises both properties before the background work,
        /// so bound controls re-read the live state, and the continuation re-reads it again after
        /// the change is attempted.
        /// </summary>
        public bool ServiceAutoStart
        {
            get
            {
                return VPNApp.ConnectionManager.LocalServiceManager.IsServiceAutoStartEnabled();
            }
            set
            {
                if (applyingServiceAutoStart) return;
                if (value == ServiceAutoStart) return;
                applyingServiceAutoStart = true;
                HandlePropertyChanged(nameof(ServiceAutoStart));
                HandlePropertyChanged(nameof(ServiceAutoStartStatusLabel));
                // The continuation runs whether the task succeeded or failed, so a failure is
                // captured and the flag is always cleared. It is scheduled on the context current at the time of the set,
                // so the setter must be called from the UI thread.
                Task.Run(() => VPNApp.ConnectionManager.LocalServiceManager.SetServiceAutoStart(value))
                    .ContinueWith(task =>
                    {
                        // A fault is captured, not rethrown, and the properties are still raised,
                        // so the toggle falls back to whatever state the service actually has.
                        if (task.IsFaulted)
                            ExceptionManager.CaptureException(task.Exception);
                        applyingServiceAutoStart = false;
                        HandlePropertyChanged(nameof(ServiceAutoStart));
                        HandlePropertyChanged(nameof(ServiceAutoStartStatusLabel));
                    }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        /// <summary>
        /// Setting the same value is a no-op. AppLaunchMinimized is raised as well, so its bound
        /// control re-reads after auto-start changes.
        /// </summary>
        public bool AppAutoStart
        {
            get { return AppUtil.IsAppAutoStartEnabled(); }
            set
            {
                if (value == AppAutoStart) return;
                AppUtil.SetAppAutoStart(value);
                HandlePropertyChanged(nameof(AppAutoStart));
                HandlePropertyChanged(nameof(AppLaunchMinimized));
            }
        }

        /// <summary>
        /// Same pattern as AppAutoStart: the getter reads the stored state through AppUtil, and
        /// equal values skip the write.
        /// </summary>
        public bool AppLaunchMinimized
        {
            get { return AppUtil.IsAppLaunchMinimizedEnabled(); }
            set
            {
                if (value == AppLaunchMinimized) return;
                AppUtil.SetAppLaunchMinimized(value);
                HandlePropertyChanged(nameof(AppLaunchMinimized));
            }
        }

        /// <summary>
        /// Reads ServiceAutoStart, so every evaluation queries the service manager again.
        /// </summary>
        public string ServiceAutoStartStatusLabel
        {
            get
            {
                if (!ServiceAutoStart) return LocalizationHelper.GetString("loc_ServiceAutoStartOff");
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

        /// <summary>
        /// Backing value for the installed database version text that OnSettingsChanged formats
        /// from the settings manager.
        /// </summary>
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
        private SmartRoutingDatabaseState _smartRoutingDatabaseState;
        /// <summary>
        /// Every set raises all the derived flags, including CanCheckSmartRoutingDatabaseUpdate,
        /// even when the value is unchanged. Views that bind to the flags therefore need no other
        /// notification.
        /// </summary>
        private SmartRoutingDatabaseState State
        {
            get { return _smartRoutingDatabaseState; }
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
        public bool IsSmartRoutingDatabaseUpdateAvailable { get { return State == SmartRoutingDatabaseState.UpdateAvailable; } }
        public bool IsSmartRoutingDatabaseChecking { get { return State == SmartRoutingDatabaseState.Checking; } }
        public bool IsSmartRoutingDatabaseDownloading { get { return State == SmartRoutingDatabaseState.Downloading; } }
        public bool IsSmartRoutingDatabaseUpToDate { get { return State == SmartRoutingDatabaseState.UpToDate; } }
        public bool IsSmartRoutingDatabaseUpdated { get { return State == SmartRoutingDatabaseState.Updated; } }
        public bool HasSmartRoutingDatabaseError { get { return State == SmartRoutingDatabaseState.Error; } }
        /// <summary>
        /// False while a check or download runs. Cmd_SmartRoutingDatabaseUpdateCheck tests it to
        /// avoid overlapping requests.
        /// </summary>
        public bool CanCheckSmartRoutingDatabaseUpdate
        {
            get
            {
                return State != SmartRoutingDatabaseState.Checking &&
                       State != SmartRoutingDatabaseState.Downloading;
            }
        }
        /// <summary>
        /// The pending database file. OnSettingsChanged sets it from the settings manager,
        /// Cmd_AcceptSmartRouting sets it from a fresh resolve, and DownloadGeoAllDatabaseAsync
        /// reads it.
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
        private string _smartRoutingDatabaseUpdateVersion;
        private double _smartRoutingDatabaseDownloadProgress;
        /// <summary>
        /// Guards DownloadGeoAllDatabaseAsync so a second download request returns false while one
        /// is running.
        /// </summary>
        private bool smartRoutingDatabaseInFlight;
        /// <summary>
        /// Exists only during a download and is null otherwise, so
        /// Cmd_SmartRoutingDatabaseUpdateCancel does nothing when there is nothing to cancel.
        /// </summary>
        private CancellationTokenSource smartRoutingDatabaseCancellation;
        /// <summary>
        /// Set by Dispose and checked by AfterCheckForAppUpdateNow, so a check that finishes after
        /// disposal shows no dialog or message.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Raises the text form as well, because SmartRoutingDatabaseDownloadProgressText is
        /// computed from the same field.
        /// </summary>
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
        /// <summary>
        /// Rounded with no decimals: a reported 42.6 shows as "43%".
        /// </summary>
        public string SmartRoutingDatabaseDownloadProgressText
        {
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
        /// <summary>
        /// Fixed set of three languages built in the constructor.
        /// </summary>
        public LanguageItem[] Language_Items { get; private set; }
        public LanguageItem Language_SelectedItem { get; set; }

        public string Language_Name
        {
            get => LocalizationHelper.CurrentLanguageName;
        }
        public ICommand Language_ShowCommand { get; }
        public ICommand Language_AcceptCommand { get; }
        /// <summary>
        /// Writes straight through to the settings manager without raising a change here.
        /// </summary>
        public bool IsEnhancedModeChecked
        {
            get { return VPNApp.SettingsManager.EnhancedMode; }
            set { VPNApp.SettingsManager.EnhancedMode = value; }
        }
        /// <summary>
        /// Editable copy loaded by Cmd_ShowSocks and written back only when Cmd_AcceptSocks
        /// succeeds.
        /// </summary>
        public bool Socks_SystemWideProxy { get; set; }

        /// <summary>
        /// Version and build joined as "v" + version + "b" + build. AfterCheckForAppUpdateNow
        /// builds the same text for its up-to-date message.
        /// </summary>
        public string CurrentVersionLabel
        {
            get
            {
                return $"v{VPNApp.AppVersion}b{VPNApp.AppBuild}";
            }
        }
        /// <summary>
        /// Created once per instance at size 32.
        /// </summary>
        public ImageSource UacShieldIcon { get; } = CustomMessageBoxWindow.GetAdministrativeShieldImageSource(32);

        /// <summary>
        /// Clears the failure flag first, so a previous failure never affects the next message.
        /// Returns the app part of the combined update response, or null when the response is null.
        /// Any exception is captured and turned into null with the flag set.
        /// </summary>
        private async Task<AppUpdateOffer> CheckForAppUpdateNow(object parameter)
        {
            manualUpdateCheckFailed = false;
            try
            {
                var result = await app.Account.GetAppUpdateWithFiles();
                return result == null ? null : result.App;
            }
            catch (Exception ex)
            {
                manualUpdateCheckFailed = true;
                ExceptionManager.CaptureException(ex);
                return null;
            }
        }

        /// <summary>
        /// An offer opens the update dialog, and that dialog hides itself through
        /// dialogControls.HideDialog. Without an offer, a message box reports either the failure or
        /// that the current version is up to date, depending on manualUpdateCheckFailed.
        /// </summary>
        private void AfterCheckForAppUpdateNow(AppUpdateOffer appUpdate)
        {
            if (disposed) return;
            if (appUpdate != null)
            {
                var updateView = ViewInstantiation.MkView<UpdateViewControl, VmUpdateDialog>(
                    new VmUpdateDialog(appUpdate, dialogControls.HideDialog));
                dialogControls.ShowDialog(updateView);
                return;
            }
            string message = manualUpdateCheckFailed
                ? LocalizationHelper.GetString("loc_CheckForUpdatesFailed")
                : string.Format(LocalizationHelper.GetString("loc_AppIsUpToDate"), $"v{VPNApp.AppVersion}b{VPNApp.AppBuild}");
            CustomMessageBox.ShowOK(Application.Current.MainWindow, message, LocalizationHelper.GetString("loc_UpdateSettingsHeader"), null);
        }

        /// <summary>
        /// Removes the settings subscription, so the settings manager no longer calls back into
        /// this instance, and marks it disposed for late update-check results.
        /// </summary>
        public void Dispose()
        {
            VPNApp.SettingsManager.PropertyChanged -= settingsChangedHandler;
            disposed = true;
        }

        /// <summary>
        /// The handler is created before it is subscribed so Dispose can later remove the same
        /// delegate. dialogControls is assigned before HideDialogCommand reads it.
        /// OnSettingsChanged runs once so labels, database version and state are ready before any
        /// view binds. State still holds its default, UpToDate, at that point, so that call
        /// resolves it to UpToDate or UpdateAvailable.
        /// </summary>
        public VmSettings(AppLogic.IAppStub app, VmMain.DialogControls dialogControls)
        {
            this.app = app;
            settingsChangedHandler = (_, __) => OnSettingsChanged();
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
            SmartRouting_ShowCommand = new ActionCommand(Cmd_ShowSmartRouting);
            SmartRouting_AcceptCommand = new ActionCommand(Cmd_AcceptSmartRouting);
            CheckForUpdatesNowCommand = new AsyncCommand<AppUpdateOffer>(CheckForAppUpdateNow, AfterCheckForAppUpdateNow);
            BypassDomainsText = string.Join(", ", VPNApp.SettingsManager.BypassDomains);
            ResolveBypassLocally = VPNApp.SettingsManager.ResolveBypassLocally;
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
            Language_Items = new[] {
                new LanguageItem {
                    FlagSource = new Uri("/Resources/CountryFlags/cn.png", UriKind.Relative),
                    NativeName = "简体中文",
                    EnglishName = "Simplified Chinese",
                    CultureCode = "zh-CHS"
                },
                new LanguageItem {
                    FlagSource = new Uri("/Resources/CountryFlags/cn.png", UriKind.Relative),
                    NativeName = "繁體中文",
                    EnglishName = "Traditional Chinese",
                    CultureCode = "zh-CHT"
                },
                new LanguageItem {
                    FlagSource = new Uri("/Resources/CountryFlags/us.png", UriKind.Relative),
                    NativeName = "English",
                    EnglishName = "English",
                    CultureCode = "en-US"
                }
            };
            // The current culture name is matched against each CultureCode. With no match, for
            // example a culture outside the three listed, the first item is selected.
            var selected = Language_Items.FirstOrDefault(x => x.CultureCode == LocalizationHelper.SelectedCultureName);
            Language_SelectedItem = selected ?? Language_Items[0];
        }

        /// <summary>
        /// Handles every settings notification. It raises the label properties, reformats the
        /// installed database version, and mirrors any pending database update from the settings
        /// manager into SmartRoutingDatabaseUpdate and its version text, clearing both when none is
        /// available.
        /// </summary>
        private void OnSettingsChanged()
        {
            HandlePropertyChanged(nameof(SocksModeLabel));
            HandlePropertyChanged(nameof(MtuLabel));
            HandlePropertyChanged(nameof(OutboundAdapterLabel));
            // The "######" custom format writes the version digits with no group separators or
            // padding.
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
            HandlePropertyChanged(nameof(SmartRoutingDatabaseUpdate));
            HandlePropertyChanged(nameof(SmartRoutingSummary));
            // Only the idle states follow the pending update. A Downloading or Checking state
            // keeps its progress display, and Updated or Error keeps its message, when settings
            // change meanwhile.
            if (State == SmartRoutingDatabaseState.UpToDate || State == SmartRoutingDatabaseState.UpdateAvailable)
            {
                State = SmartRoutingDatabaseUpdate == null
                    ? SmartRoutingDatabaseState.UpToDate
                    : SmartRoutingDatabaseState.UpdateAvailable;
            }
        }

        /// <summary>
        /// Copies the saved port and proxy flag into the editable fields. The port needs no
        /// notification because the view is created afterwards and binds to the fresh value.
        /// </summary>
        private void Cmd_ShowSocks()
        {
            Socks_Socks5Port = VPNApp.SettingsManager.LocalSOCKS5Port.ToString();
            Socks_SystemWideProxy = VPNApp.SettingsManager.SystemWideProxy;
            HandlePropertyChanged(nameof(Socks_SystemWideProxy));
            var view = ViewInstantiation.MkView<SocksViewControl, VmSettings>(this);
            dialogControls.ShowDialog(view);
        }

        /// <summary>
        /// Public entry used by SmartRoutingDatabaseUpdate_Download. It starts the download without
        /// waiting for it.
        /// </summary>
        public void Cmd_SmartRoutingDatabaseUpdateDownload()
        {
            StartDownloadSmartRoutingDatabaseUpdate();
        }

        /// <summary>
        /// Checks for Smart Routing database updates (geo-all).
        /// </summary>
        public async void Cmd_SmartRoutingDatabaseUpdateCheck()
        {
            // Returns at once while a check or download is running, so repeated clicks start
            // nothing.
            if (!CanCheckSmartRoutingDatabaseUpdate) return;

            State = SmartRoutingDatabaseState.Checking;
            SmartRoutingDatabaseStatusMessage = string.Empty;
            try
            {
                var data = await app.Account.GetAppUpdateWithFiles();

                // The file is matched by name ignoring case. It counts as an update only with a
                // URL and a strictly higher version: an installed 5 with an offered 5 ends as
                // UpToDate.
                var updateFile = data?.Files?.FirstOrDefault(f =>
                    string.Equals(f.Filename, "geo-all.mmdb", StringComparison.OrdinalIgnoreCase));
                if (updateFile != null &&
                    !string.IsNullOrEmpty(updateFile.Url) &&
                    updateFile.Version > VPNApp.SettingsManager.GeoAllDatabaseFileVersion)
                {
                    // Stored on the settings manager, from which OnSettingsChanged copies
                    // GeoAllDatabaseUpdate into SmartRoutingDatabaseUpdate.
                    VPNApp.SettingsManager.GeoAllDatabaseUpdate = updateFile;
                    State = SmartRoutingDatabaseState.UpdateAvailable;
                }
                else
                {
                    State = SmartRoutingDatabaseState.UpToDate;
                }
            }
            catch (Exception ex)
            {
                // The failure is captured and shown as a status message. Error is not Checking or
                // Downloading, so the check can be retried.
                ExceptionManager.CaptureException(ex);
                SmartRoutingDatabaseStatusMessage = LocalizationHelper.GetString("loc_SmartRoutingDatabaseCheckFailed");
                State = SmartRoutingDatabaseState.Error;
            }
        }

        /// <summary>
        /// Resets the filter through its backing field, so the old list is not filtered again. It
        /// empties the list and raises the loading flag before showing the dialog, so the dialog
        /// opens at once. The list is then built at Background dispatcher priority, after the
        /// dialog has rendered. A one-shot 1000 ms timer started after the build clears the loading
        /// flag.
        /// </summary>
        private void Cmd_ShowSmartRouting()
        {
            SmartRouting_UseDomainSuffixRules = VPNApp.SettingsManager.SmartRoutingUseDomainSuffixRules;
            HandlePropertyChanged(nameof(SmartRouting_UseDomainSuffixRules));
            _smartRouting_Filter = string.Empty;
            HandlePropertyChanged(nameof(SmartRouting_Filter));
            SmartRouting_Countries = new ObservableCollection<SmartCountryPickItem>();
            HandlePropertyChanged(nameof(SmartRouting_Countries));
            SmartRouting_IsLoading = true;
            var view = ViewInstantiation.MkView<SmartRoutingViewControl, VmSettings>(this);
            dialogControls.ShowDialog(view);
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                BuildSmartRoutingCountryList();
                var timer = new DispatcherTimer {
                    Interval = TimeSpan.FromMilliseconds(1000)
                };
                timer.Tick += (s, e) => {
                    timer.Stop();
                    SmartRouting_IsLoading = false;
                };
                timer.Start();
            }));
        }

        /// <summary>
        /// Order in the result: the detected country first, then popular entries by SortOrder, then
        /// the rest alphabetically by localized display name. The seen set removes duplicates
        /// ignoring case, and the first tier wins: a detected country that is also popular appears
        /// once, under the your-country tier. Items in the effective selection start checked.
        /// </summary>
        private void BuildSmartRoutingCountryList()
        {
            var selected = new HashSet<string>(VPNApp.ResolveEffectiveSmartCountries(), StringComparer.OrdinalIgnoreCase);
            string detected = VPNApp.DetectedCatalogCountryIsoCode;
            string tierYourCountry = LocalizationHelper.GetString("loc_SmartCountryTierYourCountry");
            string tierPopular = LocalizationHelper.GetString("loc_SmartCountryTierPopular");
            string tierOther = LocalizationHelper.GetString("loc_SmartCountryTierOther");
            var items = new List<SmartCountryPickItem>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Add(string code, string tier)
            {
                if (string.IsNullOrEmpty(code) || !seen.Add(code)) return;
                items.Add(new SmartCountryPickItem(code, tier, selected.Contains(code)));
            }
            if (!string.IsNullOrEmpty(detected))
                Add(detected, tierYourCountry);
            foreach (var e in CountryCatalog.Entries
                .Where(e => e.Tier == CountryTier.Popular)
                .OrderBy(e => e.SortOrder))
                Add(e.Code, tierPopular);
            foreach (var e in CountryCatalog.Entries
                .Where(e => e.Tier == CountryTier.Other)
                .OrderBy(e => LocalizationHelper.GetCountryDisplayName(e.Code), StringComparer.CurrentCultureIgnoreCase))
                Add(e.Code, tierOther);
            SmartRouting_Countries = new ObservableCollection<SmartCountryPickItem>(items);
            HandlePropertyChanged(nameof(SmartRouting_Countries));
        }

        /// <summary>
        /// An item stays visible when its code or display name contains the trimmed filter,
        /// ignoring case. With the filter "ger", a country named Germany stays visible while one
        /// named France is hidden. An empty or whitespace filter shows all items.
        /// </summary>
        private void ApplySmartRoutingFilter()
        {
            string filter = _smartRouting_Filter.Trim();
            foreach (var item in SmartRouting_Countries)
            {
                item.IsVisible = string.IsNullOrEmpty(filter) ||
                    item.Code.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    item.DisplayName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            HandlePropertyChanged(nameof(SmartRouting_Filter));
        }


        /// <summary>
        /// Saves the checked countries and the suffix-rule flag first, so the choice is kept even
        /// if a later download fails. The open dialog is captured before any await and only hidden
        /// if it is still current afterwards. On a failed resolve or download the dialog stays open
        /// and shows the error state.
        /// </summary>
        private async void Cmd_AcceptSmartRouting()
        {
            var dialog = dialogControls.CurrentDialog;
            var selected = SmartRouting_Countries
                .Where(c => c.IsSelected)
                .Select(c => c.Code)
                .ToList();
            // Codes de and fr are saved as "de,fr"; with nothing checked the saved value is "cn".
            string raw = selected.Count > 0
                ? string.Join(",", selected)
                : "cn";
            VPNApp.SettingsManager.SmartRoutingCountries = raw;
            VPNApp.SettingsManager.SmartRoutingUseDomainSuffixRules = SmartRouting_UseDomainSuffixRules;
            HandlePropertyChanged(nameof(SmartRoutingSummary));

            // Closing straight away is allowed when every effective country is "cn", or when the
            // database file exists and no newer version is known.
            bool pickedAnyOutsideChina = VPNApp.ResolveEffectiveSmartCountries().Any(c => c != "cn");
            bool missingDatabase = !SmartCountryDatabaseDownloader.GeoAllDatabaseExists();
            bool hasCatalogUpdate = SmartRoutingDatabaseUpdate != null &&
                                       SmartRoutingDatabaseUpdate.Version > VPNApp.SettingsManager.GeoAllDatabaseFileVersion;

            if (!pickedAnyOutsideChina || (!missingDatabase && !hasCatalogUpdate))
            {
                dialogControls.HideDialog();
                return;
            }

            // Shows the checking state while a fresh update is resolved, rather than relying on
            // the stored update alone.
            State = SmartRoutingDatabaseState.Checking;
            var update = await VPNApp.ResolveGeoAllDatabaseUpdate();
            if (update == null || string.IsNullOrEmpty(update.Url))
            {
                SmartRoutingDatabaseStatusMessage = LocalizationHelper.GetString("loc_SmartRoutingDatabaseUpdateFailed");
                State = SmartRoutingDatabaseState.Error;
                return;
            }

            SmartRoutingDatabaseUpdate = update;
            SmartRoutingDatabaseUpdateVersion = update.Version.ToString("######");
            // Returns false when cancelled, when it fails, or when another download is already
            // running, and in each case the dialog stays open.
            bool downloadOk = await DownloadGeoAllDatabaseAsync();
            if (downloadOk)
                dialogControls.HideDialogIfCurrent(dialog);
        }

        public void Cmd_ShowLanguage()
        {
            var selectLanguageView = ViewInstantiation.MkView<SelectLanguageViewControl, VmSettings>(this);
            dialogControls.ShowDialog(selectLanguageView);
        }

        /// <summary>
        /// Switches the culture first, then re-raises every property whose text is localized, so
        /// bound labels re-read in the new language. The connection's nodes are refreshed before
        /// the dialog closes.
        /// </summary>
        public void Cmd_AcceptLanguage()
        {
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

        /// <summary>
        /// Wrapper that lets an ActionCommand start the download. The result is discarded and
        /// DownloadGeoAllDatabaseAsync handles its own failures.
        /// </summary>
        private async void StartDownloadSmartRoutingDatabaseUpdate()
        {
            await DownloadGeoAllDatabaseAsync();
        }

        /// <summary>
        /// Returns false without changing state when a download is already running or no update URL
        /// is known. Progress arrives through Report on this instance. After a finished download
        /// the version is committed, a success message is shown and the state becomes Updated.
        /// Cancellation returns to UpdateAvailable, any other error is captured and shown as Error,
        /// and in every case the in-flight flag and the cancellation source are cleared.
        /// </summary>
        private async Task<bool> DownloadGeoAllDatabaseAsync()
        {
            if (smartRoutingDatabaseInFlight) return false;
            var update = SmartRoutingDatabaseUpdate;
            if (update == null || string.IsNullOrEmpty(update.Url)) return false;

            // Progress and message are reset before the state turns to Downloading, so the
            // progress view never shows values from an earlier attempt.
            SmartRoutingDatabaseDownloadProgress = 0;
            SmartRoutingDatabaseStatusMessage = string.Empty;
            State = SmartRoutingDatabaseState.Downloading;
            smartRoutingDatabaseInFlight = true;
            smartRoutingDatabaseCancellation = new CancellationTokenSource();
            try
            {
                await SmartCountryDatabaseDownloader.DownloadAndStageAsync(
                    update.Url,
                    "geo-all.mmdb",
                    this,
                    smartRoutingDatabaseCancellation.Token);

                // The version is committed only after the download and staging finish, so a
                // cancelled or failed attempt leaves the installed version unchanged.
                VPNApp.SettingsManager.CommitGeoAllDatabaseVersion(update.Version, preserveUpdateMetadata: true);
                SmartRoutingDatabaseStatusMessage = string.Format(
                    LocalizationHelper.GetString("loc_SmartRoutingDatabaseUpdated"),
                    update.Version.ToString("######"));
                State = SmartRoutingDatabaseState.Updated;
                return true;
            }
            catch (OperationCanceledException)
            {
                SmartRoutingDatabaseStatusMessage = string.Empty;
                State = SmartRoutingDatabaseState.UpdateAvailable;
                return false;
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
                SmartRoutingDatabaseStatusMessage = LocalizationHelper.GetString("loc_SmartRoutingDatabaseUpdateFailed");
                State = SmartRoutingDatabaseState.Error;
                return false;
            }
            finally
            {
                smartRoutingDatabaseInFlight = false;
                smartRoutingDatabaseCancellation?.Dispose();
                smartRoutingDatabaseCancellation = null;
            }
        }

        /// <summary>
        /// Cancels the token passed to the downloader; DownloadGeoAllDatabaseAsync turns the
        /// resulting OperationCanceledException back into UpdateAvailable.
        /// </summary>
        public void Cmd_SmartRoutingDatabaseUpdateCancel()
        {
            smartRoutingDatabaseCancellation?.Cancel();
        }

        private static void TryDeleteFile(string path)
        {
            SmartCountryDatabaseDownloader.TryDeleteFile(path);
        }

        /// <summary>
        /// May be called off the UI thread, so the property is set through
        /// VPNApp.InvokeOnMainThread.
        /// </summary>
        public void Report(double value)
        {
            VPNApp.InvokeOnMainThread(() => SmartRoutingDatabaseDownloadProgress = value);
        }

        /// <summary>
        /// The log is collected once as the dialog opens; Cmd_RefreshDebugLog collects it again on
        /// request.
        /// </summary>
        private void Cmd_ShowDebugLog()
        {
            DebugLogText = DebugLogCollector.Collect();
            var view = ViewInstantiation.MkView<DebugLogViewControl, VmSettings>(this);
            dialogControls.ShowDialog(view);
        }

        /// <summary>
        /// A failed clipboard write is captured and the dialog stays as it is.
        /// </summary>
        private void Cmd_CopyDebugLog()
        {
            try
            {
                Clipboard.SetText(DebugLogText);
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
            }
        }

        /// <summary>
        /// The default file name carries the local date and time to the minute. Cancelling the
        /// dialog returns without writing.
        /// </summary>
        private void Cmd_SaveDebugLog()
        {
            try
            {
                var dialog = new SaveFileDialog
                {
                    FileName = string.Format("ralmelix-debug-{0:yyyyMMdd-HHmm}.txt", DateTime.Now),
                    Filter = "Text Files (*.txt)|*.txt",
                    DefaultExt = ".txt"
                };
                if (dialog.ShowDialog() != true) return;
                File.WriteAllText(dialog.FileName, DebugLogText);
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
            }
        }

        /// <summary>
        /// Opens the application directory through the shell; a failure is captured.
        /// </summary>
        private void Cmd_OpenDebugLogFolder()
        {
            try
            {
                var path = AppUtil.GetAppDirectoryPath();
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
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

        /// <summary>
        /// Returns unless the user confirms. The local logger is cleared and the text is
        /// re-collected at once. When a service manager exists, its log is cleared asynchronously,
        /// and a continuation collects the text again on the UI thread; that continuation runs
        /// whether or not the service clear succeeded.
        /// </summary>
        private void Cmd_ClearDebugLog()
        {
            try
            {
                if (CustomMessageBox.ShowOKCancel(Application.Current.MainWindow,
                        Strings.DebugLogClearConfirmText,
                        Strings.DebugLogClearConfirmTitle,
                        null, null, MessageBoxImage.Exclamation) != MessageBoxResult.OK)
                    return;
                Logger.Clear();
                var serviceManager = VPNApp.ConnectionManager?.LocalServiceManager;
                if (serviceManager != null)
                {
                    serviceManager.ClearServiceLog().ContinueWith(_ =>
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            try { DebugLogText = DebugLogCollector.Collect(); }
                            catch (Exception ex) { ExceptionManager.CaptureException(ex); }
                        });
                    });
                }
                DebugLogText = DebugLogCollector.Collect();
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
            }
        }

        /// <summary>
        /// The list starts with the automatic entry, whose GUID is empty. The saved adapter is
        /// matched by GUID first, then by name excluding the automatic entry. With neither match
        /// the automatic entry is chosen. A saved adapter whose GUID is no longer listed but whose
        /// name still is gets selected by name.
        /// </summary>
        private void Cmd_ShowOutboundAdapter()
        {
            var list = new ObservableCollection<AdapterItem>();
            list.Add(new AdapterItem {
                Guid = string.Empty,
                Name = LocalizationHelper.GetString("loc_OutboundAdapterAutomatic"),
                Description = string.Empty,
                IPv4 = string.Empty
            });
            foreach (var adapter in NetworkAdapters.GetSelectableAdapters())
                list.Add(adapter);

            Outbound_Adapters = list;
            string guid = VPNApp.SettingsManager.OutboundInterfaceGuid;
            string name = VPNApp.SettingsManager.OutboundInterfaceName;
            AdapterItem selected = null;
            if (!string.IsNullOrEmpty(guid))
            {
                selected = list.FirstOrDefault(a =>
                    string.Equals(a.Guid, guid, StringComparison.OrdinalIgnoreCase));
            }
            if (selected == null && !string.IsNullOrEmpty(name))
            {
                selected = list.FirstOrDefault(a =>
                    !a.IsAutomatic && string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
            }
            Outbound_SelectedAdapter = selected ?? list[0];

            HandlePropertyChanged(nameof(Outbound_Adapters));
            HandlePropertyChanged(nameof(Outbound_SelectedAdapter));

            var view = ViewInstantiation.MkView<OutboundAdapterViewControl, VmSettings>(this);
            dialogControls.ShowDialog(view);
        }

        /// <summary>
        /// A null or automatic selection clears both GUID and name to empty, which
        /// OutboundAdapterLabel shows as the automatic label.
        /// </summary>
        private void Cmd_AcceptOutboundAdapter()
        {
            var selected = Outbound_SelectedAdapter;
            bool automatic = selected == null || selected.IsAutomatic;
            VPNApp.SettingsManager.OutboundInterfaceGuid = automatic ? string.Empty : selected.Guid;
            VPNApp.SettingsManager.OutboundInterfaceName = automatic ? string.Empty : selected.Name;
            dialogControls.HideDialog();
        }

        private void Cmd_ShowBypassDomains()
        {
            var view = ViewInstantiation.MkView<BypassDomainsViewControl, VmSettings>(this);
            dialogControls.ShowDialog(view);
        }

        private bool IsValidBypassEntry(string entry)
        {
            // Check if it's a valid IP or CIDR
            if (IsValidIpOrCidr(entry))
                return true;

            // Check if it's a valid domain (letters, digits, dots, hyphens), minimum 2 characters
            return Regex.IsMatch(entry, @"^(?!-)[A-Za-z0-9.-]{2,}$");
        }

        private bool IsValidIpOrCidr(string entry)
        {
            string[] parts = entry.Split('/');
            if (parts.Length > 2) return false;

            if (!IPAddress.TryParse(parts[0], out IPAddress ip) || ip.AddressFamily != AddressFamily.InterNetwork)
                return false;

            if (parts.Length == 2)
            {
                if (!int.TryParse(parts[1], out int prefixLength))
                    return false;
                if (prefixLength < 0 || prefixLength > 32)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Entries are split on newlines, commas and semicolons, then trimmed, lowercased, filtered
        /// and deduplicated. Deduplication happens after lowercasing, so "Example.com; example.com,
        /// -bad" saves just "example.com". The cleaned list replaces the text and the setting,
        /// together with the local-resolve flag.
        /// </summary>
        public void Cmd_AcceptBypassDomains()
        {
            var validEntries = BypassDomainsText
                .Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim().ToLowerInvariant())
                .Where(IsValidBypassEntry)
                .Distinct()
                .ToArray();

            BypassDomainsText = string.Join(", ", validEntries);
            VPNApp.SettingsManager.BypassDomains = validEntries;
            VPNApp.SettingsManager.ResolveBypassLocally = ResolveBypassLocally;
            dialogControls.HideDialog();
        }

        /// <summary>
        /// Loads the saved MTU into the editable text and shows the dialog with the validation
        /// message hidden.
        /// </summary>
        private void Cmd_ShowMtu()
        {
            Mtu_Value = VPNApp.SettingsManager.TunnelMtu.ToString();
            Mtu_ValidationVisibility = Visibility.Collapsed;
            var view = ViewInstantiation.MkView<MtuViewControl, VmSettings>(this);
            dialogControls.ShowDialog(view);
        }

        /// <summary>
        /// Non-numeric text or a value outside 1280–9000 shows the validation message and keeps the
        /// dialog open. "1500" is saved and the dialog closes, while "abc" or "1000" is rejected.
        /// </summary>
        private void Cmd_AcceptMtu()
        {
            int value;
            if (!int.TryParse(Mtu_Value, out value) || value < MinTunnelMtu || value > MaxTunnelMtu)
            {
                Mtu_ValidationVisibility = Visibility.Visible;
                return;
            }
            VPNApp.SettingsManager.TunnelMtu = value;
            dialogControls.HideDialog();
        }

        /// <summary>
        /// Checks the range first, then tests whether the port is free. The bind test is skipped
        /// only when connected in Socks mode with the same port already saved. A busy port asks for
        /// confirmation, and Cancel keeps the dialog open with nothing saved.
        /// </summary>
        private void Cmd_AcceptSocks()
        {
            int value;
            if (!int.TryParse(Socks_Socks5Port, out value) || value < MinSocksPort || value > MaxSocksPort)
            {
                CustomMessageBox.ShowOK(Application.Current.MainWindow,
                    Strings.SocksPortScreenInvalidSOCKS5PortDialogErrorText,
                    Strings.CommonErrorDialogHeaderTitle,
                    null, MessageBoxImage.Error);
                return;
            }

            bool portChanged = !(VPNApp.ConnectionManager.IsConnected &&
                VPNApp.SettingsManager.VpnMode == VpnMode.Socks &&
                VPNApp.SettingsManager.LocalSOCKS5Port == value);
            if (portChanged && IsLocalPortInUse(value))
            {
                var confirm = CustomMessageBox.ShowOKCancel(Application.Current.MainWindow,
                    string.Format(Strings.SocksPortScreenPortInUseWarningText, value),
                    Strings.SocksPortScreenPortInUseWarningTitle,
                    null, null, MessageBoxImage.Warning);
                if (confirm != MessageBoxResult.OK) return;
            }

            VPNApp.SettingsManager.LocalSOCKS5Port = value;
            VPNApp.SettingsManager.SystemWideProxy = Socks_SystemWideProxy;
            dialogControls.HideDialog();
        }

        /// <summary>
        /// Tries to bind a TCP listener on loopback at the port: a successful start means free, and
        /// a SocketException means in use. The listener is stopped in both cases, so the check
        /// holds no port afterwards.
        /// </summary>
        private static bool IsLocalPortInUse(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
                return false; // We can bind — port is free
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
    }
}
