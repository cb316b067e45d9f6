/*
 * Runs the startup splash. It first decides from the local service's connection state whether the
 * detected country can be trusted, then looks for a working API domain. If updates are enabled, it
 * checks for an app update and shows a skip button after two seconds. It then tries a login when
 * the account manager reports an authenticated user. AfterProceed shows a failure dialog if no API
 * domain was found, or an update dialog if an app update was offered; otherwise it navigates
 * forward when logged in and back when not. Both dialogs share the CurrentDialogView and
 * DialogVisible slot: retrying detection reruns ProceedCommand, and closing the update dialog
 * performs the deferred navigation from the stored login outcome.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using Ralmelix.API;
using Ralmelix.AppLogic;
using Ralmelix.Core;
using Ralmelix.ViewModels.Utils;
using Ralmelix.Views.Main;

namespace Ralmelix.ViewModels
{
    public class VmSplash : PropertyChangedHandler
    {
        #region Private Variables

        private IAppStub app;

        /// <summary>
        /// Login outcome saved by AfterProceed, so that HideDialog can navigate the same way once
        /// the update dialog closes.
        /// </summary>
        private bool shouldGoNext;

        private Action goNext;

        private Action goBack;

        #endregion Private Variables

        #region Private Properties

        /// <summary>
        /// Data from the last update check. It is null when checks are disabled or skipped, and a
        /// null value or a null App keeps the update dialog from showing.
        /// </summary>
        private AppUpdatesWithFilesMethodData AppUpdateData { get; set; }
        /// <summary>
        /// Set right after detection; AfterProceed gives it priority over the update dialog and
        /// over navigation.
        /// </summary>
        private bool HasAPIDetectionFailed { get; set; }

        #endregion Private Properties

        #region Properties

        private SplashError _Error;

        public SplashError Error
        {
            get { return _Error; }
            set
            {
                _Error = value;
                HandlePropertyChanged("Error");
                HandlePropertyChanged("ErrorVisible");
            }
        }

        public bool ErrorVisible => (Error != SplashError.None);

        private SplashLoadingStatus _LoadingStatus;

        public SplashLoadingStatus LoadingStatus
        {
            get { return _LoadingStatus; }
            set
            {
                _LoadingStatus = value;
                HandlePropertyChanged("LoadingStatus");
                HandlePropertyChanged("LoadingStatus");
            }
        }

        public bool DialogVisible { get; private set; }

        public Control CurrentDialogView { get; private set; }

        public AsyncCommand<bool> ProceedCommand { get; }

        public ICommand CancelCommand { get; }

        #endregion Properties

        #region Update skip

        /// <summary>
        /// Non-null only while an update check is being awaited. The skip command completes it and
        /// does nothing while it is null.
        /// </summary>
        private TaskCompletionSource<bool> skipUpdateCheck;

        public ICommand SkipUpdateCheckCommand { get; }

        public bool CanSkipUpdateCheck
        {
            get { return _CanSkipUpdateCheck; }
            private set
            {
                // Equal values are ignored, so the view is notified only on a real change.
                if (_CanSkipUpdateCheck == value)
                {
                    return;
                }

                _CanSkipUpdateCheck = value;
                HandlePropertyChanged("CanSkipUpdateCheck");
            }
        }

        private bool _CanSkipUpdateCheck;

        #endregion Update skip

        #region Constructor

        public VmSplash(IAppStub app, Action goNext, Action goBack)
        {
            this.app = app;
            this.goNext = goNext;
            this.goBack = goBack;

            ProceedCommand = new AsyncCommand<bool>(ExecuteActions, BeforeProceed, AfterProceed, CanProceed);

            // TrySetResult makes repeated skip clicks after the first one harmless.
            SkipUpdateCheckCommand = new ActionCommand(() => skipUpdateCheck?.TrySetResult(true));
        }

        private bool CanProceed()
        {
            return true;
        }

        private bool BeforeProceed()
        {
            Error = SplashError.None;

            return true;
        }

        #endregion Constructor

        #region VPN Actions

        private async Task DetermineDetectionTrustworthiness()
        {
            try
            {
                var status = await VPNApp.ConnectionManager.LocalServiceManager.GetConnectionStatus();
                // A null status or any state other than Connected counts as trustworthy, and a
                // failed status query also falls back to trustworthy once the exception is
                // captured.
                detectionTrustworthy = status == null || status.State != ConnectionState.Connected;
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);

                detectionTrustworthy = true;
            }
        }

        /// <summary>
        /// Read by ProbeConfig and passed along with the detected country code.
        /// </summary>
        private bool detectionTrustworthy = true;

        private async Task<bool> DetectAPI()
        {
            // The first probe passes applyConfig true, so a served config also records the user's
            // country; the second only checks that a config is served.
            var discovery = new ApiDomainDiscovery(null, null);

            ApiDns.Shared.Prove = APIServer.ProbeConfigAtAddress;

            return await discovery.DetectAsync(
                domain => ProbeConfig(domain, true),
                domain => ProbeConfig(domain, false),
                VPNApp.SetAPIUrls);
        }

        private async Task<ApiDomainDiscovery.ProbeOutcome> ProbeConfig(string domain, bool applyConfig)
        {
            try
            {
                var config = await APIServer.GetAppConfig(domain);
                // A null config and any exception, which is captured first, count as Failed; a
                // returned config counts as Served.
                if (config == null)
                {
                    return ApiDomainDiscovery.ProbeOutcome.Failed;
                }

                if (applyConfig)
                {
                    VPNApp.SetDetectedCountryIsoCode(config.UserCountryIsoCode, detectionTrustworthy);
                }

                return ApiDomainDiscovery.ProbeOutcome.Served;
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);

                return ApiDomainDiscovery.ProbeOutcome.Failed;
            }
        }

        private async Task<bool> ExecuteActions(object parameter)
        {
            // Trustworthiness is settled before detection because ProbeConfig reads it when it
            // records the country.
            LoadingStatus = SplashLoadingStatus.DetectingAPI;

            await DetermineDetectionTrustworthiness();

            var apiDetected = await DetectAPI();

            HasAPIDetectionFailed = !apiDetected;

            // Without an API domain the update check and the login are skipped, and AfterProceed
            // shows the detection-failed dialog.
            if (HasAPIDetectionFailed)
            {
                return false;
            }

            LoadingStatus = SplashLoadingStatus.CheckingForUpdates;

            if (VPNApp.SettingsManager.CheckForUpdates)
            {
                skipUpdateCheck = new TaskCompletionSource<bool>();

                // The request and a two-second delay run side by side. For example, a check that
                // takes 5 seconds reveals the skip button at the 2-second mark, and one that takes
                // 1 second never shows it.
                var updateCheck = app.Account.GetAppUpdateWithFiles();
                var revealSkipDelay = Task.Delay(TimeSpan.FromSeconds(2));

                if (await Task.WhenAny(updateCheck, revealSkipDelay) == revealSkipDelay && !updateCheck.IsCompleted)
                {
                    CanSkipUpdateCheck = true;
                }

                // A finished check is used directly; otherwise this waits for whichever comes
                // first, the check or a skip click.
                var settled = updateCheck.IsCompleted
                    ? updateCheck
                    : await Task.WhenAny(updateCheck, skipUpdateCheck.Task);

                // The button is hidden and the source dropped in both outcomes, so a later skip
                // click does nothing.
                CanSkipUpdateCheck = false;
                skipUpdateCheck = null;

                if (settled == updateCheck)
                {
                    AppUpdateData = await updateCheck;

                    // Geo database entries are examined only when the check returned data.
                    if (AppUpdateData != null)
                    {
                        await ProcessAppUpdates();
                    }
                }
                else
                {
                    // The abandoned check may still fault. The continuation reads that fault, which
                    // observes it, so it is not raised as an unobserved task exception.
                    updateCheck.ContinueWith(
                        task => { _ = task.Exception; },
                        TaskContinuationOptions.OnlyOnFaulted);

                    AppUpdateData = null;

                    Logger.Info("App update check skipped on splash");
                }
            }
            else
            {
                AppUpdateData = null;

                Logger.Info("App update check disabled in settings");
            }

            // A login is tried only when the account manager already reports an authenticated
            // user; otherwise the result is false and AfterProceed goes back.
            if (VPNApp.AccountManager.IsAuthenticated)
            {
                try
                {
                    var result = await app.Account.TryLogin();

                    // Results other than these three, and any caught exception, end in false with
                    // Error left as BeforeProceed set it.
                    switch (result)
                    {
                        case NetworkActionResult.Success:
                            {
                                Error = SplashError.None;

                                return true;
                            }

                        case NetworkActionResult.Failure:
                            {
                                Error = SplashError.BadCredentials;

                                return false;
                            }

                        case NetworkActionResult.ConnectionError:
                            {
                                Error = SplashError.ConnectionFailed;

                                return false;
                            }
                    }
                }
                catch (ApiException ex)
                {
                    // Both catches report whether an access token exists, never the token itself.
                    ExceptionManager.CaptureExceptionWithExtraData(ex, new
                    {
                        token_present = VPNApp.AccountManager.AuthData.AccessToken != null
                    });
                }
                catch (Exception ex)
                {
                    ExceptionManager.CaptureExceptionWithExtraData(ex, new
                    {
                        token_present = VPNApp.AccountManager.AuthData.AccessToken != null
                    });
                }
            }

            return false;
        }

        private void AfterProceed(bool isLoggedIn)
        {
            // Stored before any dialog is shown, so the dialog's close handler can still navigate
            // correctly.
            shouldGoNext = isLoggedIn;

            // Detection failure takes precedence, and an offered update defers navigation until
            // the dialog is hidden.
            if (HasAPIDetectionFailed)
            {
                ShowAPIDetectionFailedDialog();
            }
            else if (AppUpdateData != null && AppUpdateData.App != null)
            {
                Logger.Info("App update offered: " + (AppUpdateData.App.Title ?? "(untitled)"));

                ShowUpdateDialog();
            }
            else
            {
                if (shouldGoNext)
                {
                    goNext.Invoke();
                }
                else
                {
                    goBack.Invoke();
                }
            }
        }

        #endregion VPN Actions

        #region Dialog

        private void ShowAPIDetectionFailedDialog()
        {
            var dialogView = ViewInstantiation.MkView<APIDetectionFailedControl, VmAPIDetectionFailedDialog>(new VmAPIDetectionFailedDialog(RetryDetection));

            ShowDialog(dialogView);
        }

        private void RetryDetection()
        {
            // The slot is cleared before the rerun, so the whole startup sequence starts again
            // from the trust check and detection.
            DialogVisible = false;
            CurrentDialogView = null;

            HandlePropertyChanged("DialogVisible");
            HandlePropertyChanged("CurrentDialogView");

            ProceedCommand.Execute(null);
        }

        private void ShowUpdateDialog()
        {
            // HideDialog is handed over as the close callback, so closing the dialog completes the
            // navigation.
            var dialogView = ViewInstantiation.MkView<UpdateViewControl, VmUpdateDialog>(new VmUpdateDialog(AppUpdateData.App, HideDialog));

            ShowDialog(dialogView);
        }

        private void ShowDialog(Control dialogView)
        {
            DialogVisible = true;

            CurrentDialogView = dialogView;

            HandlePropertyChanged("DialogVisible");
            HandlePropertyChanged("CurrentDialogView");
        }

        private void HideDialog()
        {
            DialogVisible = false;

            CurrentDialogView = null;

            HandlePropertyChanged("DialogVisible");
            HandlePropertyChanged("CurrentDialogView");

            if (shouldGoNext)
            {
                goNext.Invoke();
            }
            else
            {
                goBack.Invoke();
            }
        }

        #endregion Dialog

        #region Processing

        private async Task<bool> ProcessAppUpdates()
        {
            // Returns false when there are no files. Otherwise it records newer geo database
            // updates in settings, then may pre-download geo-all.
            if (AppUpdateData == null || AppUpdateData.Files == null)
            {
                return false;
            }

            // A file is recorded as a pending update only if it has a URL and a version above the
            // installed one; for example, 7 against an installed 6 is stored, while 6 against 6 is
            // not.
            var geoDatabaseUpdate = AppUpdateData.Files.FirstOrDefault(f => f.Filename == "geo.mmdb");
            if (geoDatabaseUpdate != null &&
                !string.IsNullOrEmpty(geoDatabaseUpdate.Url) &&
                geoDatabaseUpdate.Version > VPNApp.SettingsManager.GeoDatabaseFileVersion)
            {
                VPNApp.SettingsManager.GeoDatabaseUpdate = geoDatabaseUpdate;
            }

            var geoAllDatabaseUpdate = AppUpdateData.Files.FirstOrDefault(f => f.Filename == "geo-all.mmdb");
            if (geoAllDatabaseUpdate != null &&
                !string.IsNullOrEmpty(geoAllDatabaseUpdate.Url) &&
                geoAllDatabaseUpdate.Version > VPNApp.SettingsManager.GeoAllDatabaseFileVersion)
            {
                VPNApp.SettingsManager.GeoAllDatabaseUpdate = geoAllDatabaseUpdate;
            }

            await DownloadGeoAllDatabaseIfNeeded();

            return true;
        }

        private async Task DownloadGeoAllDatabaseIfNeeded()
        {
            try
            {
                // Geo-all is fetched early only in Smart routing when at least one effective
                // country is other than "cn"; an empty list or a list of just "cn" returns here.
                if (VPNApp.SettingsManager.RoutingMode != RoutingMode.Smart)
                {
                    return;
                }

                if (!VPNApp.ResolveEffectiveSmartCountries().Any(c => c != "cn"))
                {
                    return;
                }

                var update = VPNApp.SettingsManager.GeoAllDatabaseUpdate;
                if (update == null || string.IsNullOrEmpty(update.Url))
                {
                    return;
                }

                // Skipped when the file exists and the recorded version is equal or newer; a
                // missing file is downloaded even if the versions match.
                if (SmartCountryDatabaseDownloader.GeoAllDatabaseExists() && update.Version <= VPNApp.SettingsManager.GeoAllDatabaseFileVersion)
                {
                    return;
                }

                // Download and staging come before the version commit, so a failed download leaves
                // the old version recorded.
                await SmartCountryDatabaseDownloader.DownloadAndStageAsync(update.Url, "geo-all.mmdb");

                VPNApp.SettingsManager.CommitGeoAllDatabaseVersion(update.Version, false);
            }
            catch (Exception ex) when (SmartCountryDatabaseDownloader.IsTransientNetworkFailure(ex))
            {
                // Network failures are only logged and other errors are captured, so neither stops
                // the splash.
                Logger.Info("Geo-all database pre-stage skipped, network unavailable: " + ex.GetType().Name);
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
            }
        }

        #endregion Processing
    }
}
