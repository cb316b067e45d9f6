/*
 * Runs the startup sequence behind the splash screen and decides where the app goes next.
 * ExecuteActions checks whether a VPN tunnel is already up, discovers a reachable API domain, and
 * can check for app updates, letting the user skip a slow check after two seconds. It also stages
 * newer geo database files and retries a stored login when the account is authenticated.
 * AfterProceed then shows an API-failure dialog or an update dialog, or navigates forward or back.
 * The dialog callbacks either rerun the sequence or finish navigation using the outcome kept in
 * shouldGoNext.
 */
using Ralmelix.API;
using Ralmelix.AppLogic;
using Ralmelix.Core;
using Ralmelix.Views.Main;
using Ralmelix.ViewModels.Utils;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;


namespace Ralmelix.ViewModels
{
    public class VmSplash : PropertyChangedHandler
    {
        private IAppStub app;

        /// <summary>
        /// Login outcome of the last run, kept so HideDialog can finish navigation after the update
        /// dialog closes.
        /// </summary>
        private bool shouldGoNext;
        private Action goNext;
        private Action goBack;

        private AppUpdatesWithFilesMethodData AppUpdateData { get; set; }
        private bool HasAPIDetectionFailed { get; set; }

        private SplashError _Error;
        public SplashError Error
        {
            get { return _Error; }
            set
            {
                _Error = value;
                HandlePropertyChanged(() => Error);
                HandlePropertyChanged(() => ErrorVisible);
            }
        }
        public bool ErrorVisible => Error != SplashError.None;
        private SplashLoadingStatus _LoadingStatus;
        public SplashLoadingStatus LoadingStatus
        {
            get { return _LoadingStatus; }
            set
            {
                _LoadingStatus = value;
                HandlePropertyChanged(() => LoadingStatus);
                HandlePropertyChanged(() => LoadingStatus);
            }
        }

        /// <summary>
        /// Completed by SkipUpdateCheckCommand; it exists only while an update check is being
        /// awaited, so the command does nothing at other times.
        /// </summary>
        private TaskCompletionSource<bool> skipUpdateCheck;

        private bool _CanSkipUpdateCheck;
        public bool CanSkipUpdateCheck
        {
            get => _CanSkipUpdateCheck;
            private set
            {
                // Notifies only when the value actually changes.
                if (_CanSkipUpdateCheck == value)
                    return;
                _CanSkipUpdateCheck = value;
                HandlePropertyChanged(() => CanSkipUpdateCheck);
            }
        }

        /// <summary>
        /// These setters raise nothing themselves; ShowDialog, HideDialog and RetryDetection raise
        /// both notifications after setting the values.
        /// </summary>
        public bool DialogVisible { get; private set; }
        public Control CurrentDialogView { get; private set; }

        public AsyncCommand<bool> ProceedCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand SkipUpdateCheckCommand { get; }

        // False while a VPN connection is already up.
        private bool detectionTrustworthy = true;

        public VmSplash(IAppStub app, Action goNext, Action goBack)
        {
            this.app = app;
            this.goNext = goNext;
            this.goBack = goBack;

            ProceedCommand = new AsyncCommand<bool>(ExecuteActions, BeforeProceed, AfterProceed, CanProceed);
            // The constructor does not start the sequence; whoever owns this view model has to
            // execute ProceedCommand.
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

        private async Task DetermineDetectionTrustworthiness()
        {
            try
            {
                // A null status or any state other than Connected counts as trustworthy; a failed
                // query is captured and also treated as trustworthy.
                var status = await VPNApp.ConnectionManager.LocalServiceManager.GetConnectionStatus();
                detectionTrustworthy = status == null || status.State != ConnectionState.Connected;
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
                detectionTrustworthy = true;
            }
        }

        private async Task<bool> DetectAPI()
        {
            var discovery = new ApiDomainDiscovery();

            // Installs the probe that the shared DNS helper uses, before discovery starts.
            ApiDns.Shared.Prove = (domain, applicationPackageTitle) => API.APIServer.ProbeConfigAtAddress(domain, applicationPackageTitle);

            // The two probes differ only in whether ProbeConfig records the reported country code
            // with the trust flag; discovery decides when each is used and is also given
            // SetAPIUrls.
            return await discovery.DetectAsync(
                domain => ProbeConfig(domain, applyConfig: true),
                domain => ProbeConfig(domain, applyConfig: false),
                VPNApp.SetAPIUrls);
        }

        private async Task<ApiDomainDiscovery.ProbeOutcome> ProbeConfig(string domain, bool applyConfig)
        {
            try
            {
                var data = await API.APIServer.GetAppConfig(domain);
                // A missing config or any exception counts as Failed; exceptions are captured, not
                // rethrown.
                if (data == null)
                    return ApiDomainDiscovery.ProbeOutcome.Failed;

                if (applyConfig)
                    VPNApp.SetDetectedCountryIsoCode(data.UserCountryIsoCode, detectionTrustworthy);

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
            LoadingStatus = SplashLoadingStatus.DetectingAPI;
            // Must run before DetectAPI, because ProbeConfig passes detectionTrustworthy along
            // with the detected country code.
            await DetermineDetectionTrustworthiness();
            var apiDetected = await DetectAPI();

            HasAPIDetectionFailed = !apiDetected;

            if (HasAPIDetectionFailed)
            {
                // Skip other calls if the API detection has failed
                return false;
            }

            LoadingStatus = SplashLoadingStatus.CheckingForUpdates;

            if (VPNApp.SettingsManager.CheckForUpdates)
            {
                // Created before the check starts so the skip command has something to complete as
                // soon as it becomes visible.
                skipUpdateCheck = new TaskCompletionSource<bool>();
                var updateCheck = app.Account.GetAppUpdateWithFiles();
                var revealSkipDelay = Task.Delay(TimeSpan.FromSeconds(2));

                // The skip button is revealed only if the check is still running after 2 s. A
                // check that finishes in 1.2 s wins the first race and the button never appears;
                // one taking 6 s shows it at 2 s and then races the user's click.
                if (await Task.WhenAny(updateCheck, revealSkipDelay) == revealSkipDelay && !updateCheck.IsCompleted)
                    CanSkipUpdateCheck = true;

                // If the check has already finished, no second wait is needed; otherwise whichever
                // of the check or the skip completes first decides. The source is cleared
                // afterwards so later clicks do nothing.
                var winner = updateCheck.IsCompleted ? updateCheck : await Task.WhenAny(updateCheck, skipUpdateCheck.Task);
                CanSkipUpdateCheck = false;
                skipUpdateCheck = null;

                if (winner == updateCheck)
                {
                    // An exception from the check is rethrown here and leaves ExecuteActions.
                    AppUpdateData = await updateCheck;

                    if (AppUpdateData != null)
                        await ProcessAppUpdates();
                }
                else
                {
                    // App fell through and went to login without waiting for the check; observe any late result/exceptions.
                    updateCheck.ContinueWith(_ => { }, TaskContinuationOptions.OnlyOnFaulted);
                    AppUpdateData = null;
                    Logger.Info("App update check skipped on splash");
                }
            }
            else
            {
                AppUpdateData = null;
                Logger.Info("App update check disabled in settings");
            }

            // Only a stored session is retried; without one the run ends with false, and unless a
            // dialog is due, AfterProceed calls goBack.
            if (VPNApp.AccountManager.IsAuthenticated)
            {
                try
                {
                    var tryLoginResult = await app.Account.TryLogin();
                    switch (tryLoginResult)
                    {
                        case NetworkActionResult.Success:
                            Error = SplashError.None;

                            return true;

                        case NetworkActionResult.Failure:
                            Error = SplashError.BadCredentials;

                            return false;

                        case NetworkActionResult.ConnectionError:
                            Error = SplashError.ConnectionFailed;

                            return false;

                        // Other results return false without setting an error.
                        default:
                            return false;
                    }
                }
                catch (ApiException exception)
                {
                    // Both handlers capture the exception together with whether an access token
                    // exists, then fall through to return false.
                    ExceptionManager.CaptureExceptionWithExtraData(exception,
                        new
                        {
                            accessTokenExists = VPNApp.AccountManager.AuthData.AccessToken != null
                        });
                }
                catch (Exception exception)
                {
                    ExceptionManager.CaptureExceptionWithExtraData(exception,
                        new
                        {
                            accessTokenExists = VPNApp.AccountManager.AuthData.AccessToken != null
                        });
                }
            }

            return false;
        }

        private void AfterProceed(bool isLoggedIn)
        {
            shouldGoNext = isLoggedIn;

            // Priority order: the API failure dialog first, then an offered update, then
            // navigation by login result.
            if (HasAPIDetectionFailed)
            {
                ShowAPIDetectionFailedDialog();
            }
            else if (AppUpdateData != null && AppUpdateData.App != null)
            {
                Logger.Info("App update offered: " + (AppUpdateData.App.Title ?? "(untitled)"));
                ShowUpdateDialog();
            }
            else if (shouldGoNext)
            {
                goNext();
            }
            else
            {
                goBack();
            }
        }

        private void ShowAPIDetectionFailedDialog()
        {
            var apiDetectionFailedUserControl = ViewInstantiation.MkView<APIDetectionFailedControl, VmAPIDetectionFailedDialog>(new VmAPIDetectionFailedDialog(RetryDetection));
            ShowDialog(apiDetectionFailedUserControl);
        }

        private void RetryDetection()
        {
            DialogVisible = false;
            CurrentDialogView = null;
            HandlePropertyChanged(() => DialogVisible);
            HandlePropertyChanged(() => CurrentDialogView);

            // Reruns the whole sequence from the start, including the trust check and API
            // discovery.
            ProceedCommand.Execute(null);
        }

        private void ShowUpdateDialog()
        {
            Control updateControl =
                ViewInstantiation.MkView<UpdateViewControl, VmUpdateDialog>(
                    new VmUpdateDialog(AppUpdateData.App, HideDialog));

            ShowDialog(updateControl);
        }

        private void ShowDialog(Control dialogView)
        {
            DialogVisible = true;
            CurrentDialogView = dialogView;
            HandlePropertyChanged(() => DialogVisible);
            HandlePropertyChanged(() => CurrentDialogView);
        }

        private void HideDialog()
        {
            DialogVisible = false;
            CurrentDialogView = null;
            HandlePropertyChanged(() => DialogVisible);
            HandlePropertyChanged(() => CurrentDialogView);

            if (shouldGoNext)
            {
                goNext();
            }
            else
            {
                goBack();
            }
        }

        private async Task<bool> ProcessAppUpdates()
        {
            // Only files named geo.mmdb and geo-all.mmdb are considered, and each is recorded as
            // pending only when it has a URL and a version greater than the stored one. For
            // example, a stored 3 and an offered 5 records the update, while an offered 3 is
            // ignored.
            if (AppUpdateData == null || AppUpdateData.Files == null)
                return false;

            var chinaDatabaseFile = AppUpdateData.Files.FirstOrDefault(f => f.Filename == "geo.mmdb");
            if (chinaDatabaseFile != null && !string.IsNullOrEmpty(chinaDatabaseFile.Url) &&
                chinaDatabaseFile.Version > VPNApp.SettingsManager.GeoDatabaseFileVersion)
            {
                VPNApp.SettingsManager.GeoDatabaseUpdate = chinaDatabaseFile;
            }

            var globalDatabaseFile = AppUpdateData.Files.FirstOrDefault(f => f.Filename == "geo-all.mmdb");
            if (globalDatabaseFile != null && !string.IsNullOrEmpty(globalDatabaseFile.Url) &&
                globalDatabaseFile.Version > VPNApp.SettingsManager.GeoAllDatabaseFileVersion)
            {
                VPNApp.SettingsManager.GeoAllDatabaseUpdate = globalDatabaseFile;
            }

            // Only the geo-all file is downloaded here; the geo.mmdb entry is only recorded in
            // settings. The caller ignores the returned value.
            await DownloadGeoAllDatabaseIfNeeded();

            return true;
        }

        private async Task DownloadGeoAllDatabaseIfNeeded()
        {
            try
            {
                // Downloads only in SmartBypass routing mode, and only when the effective country
                // list contains anything other than cn.
                if (VPNApp.SettingsManager.RoutingMode != RoutingMode.SmartBypass)
                    return;

                var anyNonChina = VPNApp.ResolveEffectiveSmartCountries().Any(c => c != "cn");
                if (!anyNonChina)
                    return;

                var update = VPNApp.SettingsManager.GeoAllDatabaseUpdate;
                if (update == null || string.IsNullOrEmpty(update.Url))
                    return;

                // Skips when the file is present and the pending version is not newer than the
                // committed one; a missing file is downloaded whatever the versions. With
                // committed 5, pending 5 and the file present it skips, and with the file deleted
                // it downloads again.
                if (SmartCountryDatabaseDownloader.GeoAllDatabaseExists() &&
                    update.Version <= VPNApp.SettingsManager.GeoAllDatabaseFileVersion)
                    return;

                await SmartCountryDatabaseDownloader.DownloadAndStageAsync(update.Url, "geo-all.mmdb");
                // The version is committed only after the download completes, so a failed download
                // leaves it unchanged and is tried again on a later run.
                VPNApp.SettingsManager.CommitGeoAllDatabaseVersion(update.Version);
            }
            catch (Exception exception)
            {
                // Transient network failures are only logged, and anything else is captured; in
                // both cases startup continues.
                if (SmartCountryDatabaseDownloader.IsTransientNetworkFailure(exception))
                {
                    Logger.Info("Geo-all database pre-stage skipped, network unavailable: " + exception.GetType().Name);
                    return;
                }

                ExceptionManager.CaptureException(exception);
            }
        }
    }
}
