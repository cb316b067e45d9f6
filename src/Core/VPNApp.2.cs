/*
 * Acts as the static hub of the GUI app. Init builds the settings, account, locations and
 * connection managers in order, applies a culture and tags crash reports. StartConnection runs a
 * full connect: it checks the local service, sends the account connect request, copies settings
 * into a tunnel request, ensures the geo-all database, checks the outbound adapter, retries the
 * tunnel start and verifies applied Smart Routing. Two pieces of shared static state coordinate
 * callers: the IsConnecting busy flag guards both StartConnection and StopConnection, and the
 * accountSession counter is bumped by Logout so an in-flight connect abandons itself. Dialogs are
 * marshaled to the UI thread through helpers that fall back to default results when no dispatcher
 * exists.
 */
using Ralmelix.API;
using Ralmelix.Controls;
using Ralmelix.Localization;
using Ralmelix.Resources;
using Ralmelix.ViewModels;
using Sentry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Ralmelix.Core
{
    /// <summary>
    /// Static class-level state only; most members dereference the managers, so Init must have
    /// completed before they are used.
    /// </summary>
    public class VPNApp
    {
        /// <summary>
        /// Sign-out generation counter. Logout bumps it with Interlocked.Increment, and
        /// StartConnection copies it at entry and compares it after each await, so a connect begun
        /// under one account stops once the user has signed out.
        /// </summary>
        static int accountSession;

        /// <summary>
        /// How long Shutdown waits for the service Stop RPC before letting the GUI exit anyway.
        /// </summary>
        public static readonly TimeSpan ShutdownStopTimeout = TimeSpan.FromSeconds(3);

        public static string AppVersion { get; set; }

        public static int AppBuild { get; set; }

        /// <summary>
        /// The internal setter lets other code in the assembly replace it; Init creates it and
        /// Logout resets it.
        /// </summary>
        public static SettingsManager SettingsManager { get; internal set; }

        public static AccountManager AccountManager { get; private set; }

        public static LocationsManager LocationsManager { get; private set; }

        public static ConnectionManager ConnectionManager { get; private set; }

        public static CultureInfo DefaultCultureInfo { get; private set; }

        public static CultureInfo DefaultUICultureInfo { get; private set; }

        /// <summary>
        /// Set only at the very end of Init, so it stays false when Init returned early on
        /// unreadable or corrupt settings; Logout checks it before touching the managers.
        /// </summary>
        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// Shared busy flag for StartConnection and the public StopConnection. Each refuses to
        /// begin while it is true and clears it in a finally block, so a connect and a stop never
        /// overlap through this class.
        /// </summary>
        public static bool IsConnecting { get; private set; }

        public static bool IsAuthenticated
        {
            // The null-conditional yields false before Init has created the account manager, or
            // when Init stopped early.
            get => AccountManager?.IsAuthenticated == true;
        }

        /// <summary>
        /// The detected country of this machine as a normalized ISO 3166-1 alpha-2 code, or null when none is known.
        /// </summary>
        public static string DetectedCountryIsoCode { get; private set; }

        /// <summary>
        /// The detected country if it is in the supported smart-routing catalog, otherwise null.
        /// </summary>
        public static string DetectedCatalogCountryIsoCode
        {
            // A detected code outside the catalog comes back as null, which
            // ResolveEffectiveSmartCountries treats as no detected country.
            get => CountryCatalog.Contains(DetectedCountryIsoCode) ? DetectedCountryIsoCode : null;
        }

        public static string TermsOfServiceUrl { get; private set; }

        public static string PrivacyPolicyUrl { get; private set; }

        private static string BrandName { get; set; }

        /// <summary>
        /// Captures the thread cultures before anything can switch them; SwitchCulture with an
        /// empty code restores exactly these values.
        /// </summary>
        static VPNApp()
        {
            DefaultCultureInfo = Thread.CurrentThread.CurrentCulture;
            DefaultUICultureInfo = Thread.CurrentThread.CurrentUICulture;
        }

        /// <summary>
        /// Substitutes the brand into every &lt;BrandName&gt; placeholder; null or empty input
        /// yields an empty string. BrandName is set by Init, so call this after it.
        /// </summary>
        public static string PrepareBrandedString(string str)
        {
            if (!string.IsNullOrEmpty(str))
            {
                return str.Replace("<BrandName>", BrandName);
            }
            return string.Empty;
        }

        /// <summary>
        /// Order matters here. Settings load first because the account manager takes them, the
        /// account manager must exist before the locations manager that receives it, and culture
        /// and crash-report scope come last because they read the loaded settings and account. On
        /// unreadable or corrupt settings the method asks WPF to shut down and returns with
        /// IsInitialized still false and the other managers unset.
        /// </summary>
        public static void Init(string brandName, string appVersion, int appBuild, string serviceName, string serviceFileName, int defaultLocalServicePort, string localServiceDiscoveryRegistryPath, string termsOfServiceUrl, string privacyPolicyUrl)
        {
            BrandName = brandName;
            AppVersion = appVersion;
            AppBuild = appBuild;
            TermsOfServiceUrl = termsOfServiceUrl;
            PrivacyPolicyUrl = privacyPolicyUrl;

            SettingsManager = new SettingsManager();
            var loadResult = SettingsManager.LoadSettings();

            if (loadResult == SettingsManager.LoadResult.Unreadable)
            {
                // Unreadable settings end the app here: the dialog fills the format text with
                // SettingsManager.LastLoadError, then the application shuts down.
                MessageBox.Show(string.Format(PrepareBrandedString(Strings.AppSettingsUnreadableErrorDialogText), SettingsManager.LastLoadError), Strings.AppSettingsUnreadableErrorDialogTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
                return;
            }

            if (loadResult == SettingsManager.LoadResult.Corrupt)
            {
                // For corrupt settings the user chooses. Yes resets them and launches a new
                // instance of this executable with --after-reset before this one shuts down; No
                // just exits.
                if (MessageBox.Show(PrepareBrandedString(Strings.AppSettingsCorruptedErrorDialogText), Strings.AppSettingsCorruptedErrorDialogTitle, MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes)
                {
                    SettingsManager.ResetSettings();
                    Process.Start(Application.ResourceAssembly.Location, "--after-reset");
                }
                Application.Current.Shutdown();
                return;
            }

            AccountManager = new AccountManager(appBuild, SettingsManager);
            AccountManager.GenerateOrRecoverUniqueIdentifier();

            LocationsManager = new LocationsManager(AccountManager);

            ConnectionManager = new ConnectionManager(serviceName, serviceFileName, defaultLocalServicePort, localServiceDiscoveryRegistryPath);

            // A saved culture wins. Otherwise DetectCulture picks one from the OS UI culture, and
            // because it goes through SwitchCulture the chosen code is written back to
            // SettingsManager.CultureCode.
            var cultureCode = SettingsManager.CultureCode;
            if (!string.IsNullOrEmpty(cultureCode))
            {
                SwitchCulture(cultureCode);
            }
            else
            {
                DetectCulture();
            }

            // Crash reports are tagged with the install's unique identifier. The account email is
            // added only when the user is signed in and the account is loaded.
            if (AccountManager.IsAuthenticated && AccountManager.Account != null)
            {
                SentrySdk.ConfigureScope(scope =>
                {
                    scope.User = new SentryUser
                    {
                        Id = SettingsManager.UniqueIdentifier,
                        Email = AccountManager.Account.Email
                    };
                });
            }
            else
            {
                SentrySdk.ConfigureScope(scope =>
                {
                    scope.User = new SentryUser
                    {
                        Id = SettingsManager.UniqueIdentifier,
                    };
                });
            }

            // Records a lifecycle breadcrumb whose text joins version and build with a 'b'; for
            // example, version V and build N give "Starting GUI (VbN)".
            ExceptionManager.Breadcrumb("Starting GUI (" + appVersion + "b" + appBuild + ")",
                "lifecycle");

            IsInitialized = true;
        }

        public static void SetAPIUrls(IList<string> urls)
        {
            APIServer.SetAPIBaseUrls(urls);
        }

        /// <summary>
        /// Stores the country derived by the detectors. A trustworthy fresh detection overwrites the persisted one; an untrustworthy detection never
        /// deletes a previously persisted value.
        /// </summary>
        public static void SetDetectedCountryIsoCode(string isoCode, bool trustworthy = true)
        {
            // In this branch the isoCode argument is ignored. Only a persisted code that passes
            // IsValidAlpha2 is reused; otherwise the detection is cleared.
            if (!trustworthy)
            {
                // An untrustworthy detection falls back to the persisted country.
                var persisted = SettingsManager.LastDetectedCountryIsoCode;
                DetectedCountryIsoCode = CountryCatalog.IsValidAlpha2(persisted) ? persisted : null;
                return;
            }

            // A code that does not normalize clears the in-memory value but leaves the persisted
            // one as it was, so a later untrustworthy detection can still fall back to it.
            var normalized = CountryCatalog.NormalizeAlpha2(isoCode);
            if (normalized != null)
            {
                DetectedCountryIsoCode = normalized;
                SettingsManager.LastDetectedCountryIsoCode = normalized;
            }
            else
            {
                DetectedCountryIsoCode = null;
            }
        }

        /// <summary>
        /// The effective smart-routing target list for this connect: the user's explicit list when set, otherwise the detected
        /// catalog country when present, otherwise China.
        /// </summary>
        public static List<string> ResolveEffectiveSmartCountries()
        {
            // A non-empty explicit list always wins, whatever was detected. Example: with an empty
            // explicit list and a detected 'de' that is in the catalog, the result is ['de']; if
            // the detected code is outside the catalog or nothing was detected, the result is
            // ['cn'].
            var explicitList = SettingsManager.NormalizeCountryCodes(SettingsManager.SmartRoutingCountries);
            if (explicitList.Count > 0)
                return explicitList;

            var detected = DetectedCatalogCountryIsoCode;
            if (!string.IsNullOrEmpty(detected))
                return new List<string> { detected };

            return new List<string> { "cn" };
        }

        /// <summary>
        /// The geo-all database update, used when a connect finds the database missing or outdated. Falls back to the update
        /// catalog's entry for the same file when no update is stored in the settings.
        /// </summary>
        public static async Task<AppUpdateFile> ResolveGeoAllDatabaseUpdate()
        {
            // A stored update with a URL is returned without any network call; a stored entry
            // without a URL is treated as absent.
            var fromConnect = SettingsManager.GeoAllDatabaseUpdate;
            if (fromConnect != null && !string.IsNullOrEmpty(fromConnect.Url))
                return fromConnect;

            try
            {
                // Otherwise the update catalog is fetched and searched for geo-all.mmdb, ignoring
                // case.
                var withFiles = await AccountManager.GetAppUpdateWithFiles();
                var file = withFiles?.Files?.FirstOrDefault(
                    f => string.Equals(f.Filename, "geo-all.mmdb", StringComparison.OrdinalIgnoreCase));
                if (file != null && !string.IsNullOrEmpty(file.Url))
                {
                    // The fetched entry is stored only when it is newer than the installed
                    // database version, but it is returned either way so the caller can compare
                    // versions itself.
                    if (file.Version > SettingsManager.GeoAllDatabaseFileVersion)
                        SettingsManager.GeoAllDatabaseUpdate = file;
                    return file;
                }
            }
            catch (Exception ex)
            {
                // Any fetch failure is reported and becomes null, which the caller treats as no
                // download available.
                ExceptionManager.CaptureException(ex);
            }

            return null;
        }

        public static string NormalizeNodeCountry(string country)
        {
            // Returns an empty string rather than null, so the tunnel request's node-country field
            // is always set.
            return CountryCatalog.NormalizeAlpha2(country) ?? string.Empty;
        }

        /// <summary>
        /// Joins the display names of the given country codes.
        /// </summary>
        public static string FormatCountryList(IEnumerable<string> codes)
        {
            // Example: ['cn','de'] becomes the two localized display names separated by ", ". An
            // empty sequence gives an empty string.
            return string.Join(", ", codes.Select(LocalizationHelper.GetCountryDisplayName));
        }

        public static string BuildSocksModeLabel()
        {
            // The format string receives the SOCKS5 port as argument 0 and the localized scope as
            // argument 1. The result is wrapped in parentheses after the SOCKS mode name.
            var scope = SettingsManager.SystemWideProxy ? LocalizationHelper.GetString("loc_SocksScopeSystemWide") : LocalizationHelper.GetString("loc_SocksScopeLocalOnly");
            var summary = string.Format(LocalizationHelper.GetString("loc_SocksSummaryFormat"), SettingsManager.LocalSOCKS5Port, scope);
            return LocalizationHelper.GetString("loc_VpnModeSocks") + " (" + summary + ")";
        }

        public static void Shutdown()
        {
            // Copied to a local so the lambda below keeps the same instance. Null means Init never
            // got as far as creating it, so there is nothing to stop.
            var connectionManager = ConnectionManager;
            if (connectionManager == null)
            {
                return;
            }
            // Best-effort Stop: the GUI process is about to exit.
            connectionManager.StopConnectionStatusChecks();
            // Blocks the calling thread for at most ShutdownStopTimeout (3 s). On timeout only a
            // warning is logged and shutdown continues.
            if (!WaitForStop(() => connectionManager.LocalServiceManager.StopConnection(), ShutdownStopTimeout))
            {
                Logger.Warn("Stop RPC did not finish within " + ShutdownStopTimeout.TotalSeconds + " s of GUI exit");
            }
        }

        /// <summary>
        /// Best-effort stop at GUI exit, off the UI thread. Returns false once the timeout elapses so the caller can carry on;
        /// a stop that errors is logged here.
        /// </summary>
        public static bool WaitForStop(Func<Task> stop, TimeSpan timeout)
        {
            try
            {
                // Task.Run with a Func<Task> unwraps the inner task, so Wait observes the real
                // stop. Wait returns false on timeout while the stop keeps running in the
                // background, and throws AggregateException if the stop faults before the
                // deadline.
                return Task.Run(stop).Wait(timeout);
            }
            catch (AggregateException ex)
            {
                // Only the inner exception is logged; a failed stop reports false just like a
                // timeout.
                Logger.Error("Stop RPC failed during GUI exit", ex.InnerException);
                return false;
            }
        }

        public static void DetectCulture()
        {
            // Mapping: a 'zh' culture whose Windows language name is CHT goes to zh-TW, every
            // other 'zh' value goes to zh-CN, and all other languages go to en-US.
            var culture = Thread.CurrentThread.CurrentUICulture;
            switch (culture.TwoLetterISOLanguageName)
            {
                case "zh":
                    {
                        switch (culture.ThreeLetterWindowsLanguageName)
                        {
                            case "CHT":
                                SwitchCulture("zh-TW");
                                break;
                            case "CHS":
                            default:
                                SwitchCulture("zh-CN");
                                break;
                        }
                        break;
                    }
                case "en":
                default:
                    {
                        SwitchCulture("en-US");
                        break;
                    }
            }
        }

        public static void SwitchCulture(string cultureCode)
        {
            try
            {
                // An empty code means follow the system. The cultures captured in the static
                // constructor are restored, and the empty code is what gets saved.
                if (string.IsNullOrEmpty(cultureCode))
                {
                    if (DefaultCultureInfo != null)
                    {
                        Thread.CurrentThread.CurrentCulture = DefaultCultureInfo;
                    }
                    if (DefaultUICultureInfo != null)
                    {
                        Thread.CurrentThread.CurrentUICulture = DefaultUICultureInfo;
                    }
                }
                else
                {
                    // A name the CultureInfo constructor rejects makes it throw. The catch below
                    // then reports it, and the setting, localization manager and helper are left
                    // unchanged.
                    var cultureInfo = new CultureInfo(cultureCode);
                    if (cultureInfo != null)
                    {
                        Thread.CurrentThread.CurrentCulture = cultureInfo;
                        Thread.CurrentThread.CurrentUICulture = cultureInfo;
                    }
                }
                // Reached only after the thread cultures are set. The code is saved first, then
                // the localization manager and the helper are refreshed in that order.
                SettingsManager.CultureCode = cultureCode;
                LocalizationManager.UpdateValues();
                LocalizationHelper.SwitchCulture(cultureCode);
            }
            catch (Exception e)
            {
                ExceptionManager.CaptureException(e);
            }
        }

        public static async Task<bool> StartConnection(VmRoot root, string nodeIDName)
        {
            // Refuses to start while a connect or stop through this class is in progress, or while
            // the connection manager is not fully disconnected. False here means nothing was
            // attempted.
            if (IsConnecting || !ConnectionManager.IsDisconnected)
            {
                return false;
            }
            IsConnecting = true;
            // Snapshot of the sign-out generation. It is compared after the awaits below, so a
            // Logout in between abandons the connect.
            var session = accountSession;
            try
            {
                // If the user just launched an elevated service start or install, waits 3 s for it
                // before asking the server. Otherwise continues at once, even when the service
                // check reported a problem.
                if (ValidateLocalServiceIsOkAndRetryAfterDelay())
                {
                    await Task.Delay(3000);
                }
                // A missing AuthData also abandons the connect, with the same log line.
                if (session != accountSession || AccountManager.AuthData == null)
                {
                    Logger.Info("Connect abandoned: signed out before the connect request");
                    return false;
                }
                // The server's answer decides what happens next through response.Action; its auth
                // data is saved before acting on it.
                var response = await AccountManager.Connect(SettingsManager.UniqueIdentifier, Environment.MachineName, nodeIDName, SettingsManager.EnhancedMode);
                if (session != accountSession)
                {
                    Logger.Info("Connect abandoned: signed out during the connect request");
                    return false;
                }
                if (response == null)
                {
                    // A null response becomes an exception, so the general catch below reports it
                    // and shows the network-failure text.
                    throw new Exception(Strings.ConnectionErrorNetworkRequestFailed);
                }
                AccountManager.SaveConnectAuthData(response.AuthData);
                switch (response.Action)
                {
                    case "connect":
                        {
                            // All settings are read into locals here, so the request reflects this
                            // moment even if settings change during the prompts that follow.
                            var fullNode = response.ServerNode;
                            var proxyToken = response.ProxyToken;
                            var dnsServer = DnsServer.GetServerByIDName(SettingsManager.DnsServerIDName);
                            var routingMode = SettingsManager.RoutingMode;
                            var allowIntranet = SettingsManager.AllowIntranet;
                            // The bypass domains are joined into one comma-separated string with
                            // no spaces.
                            var bypassDomains = string.Join(",", SettingsManager.BypassDomains);
                            var vpnMode = SettingsManager.VpnMode;
                            var socks5Port = SettingsManager.LocalSOCKS5Port;
                            var tunnelMtu = SettingsManager.TunnelMtu;
                            var systemWideProxy = SettingsManager.SystemWideProxy;
                            var resolveBypassLocally = SettingsManager.ResolveBypassLocally;
                            // Whether the downloaded geo databases are newer than the bundled ones.
                            var useDownloadedGeoDatabase = SettingsManager.GeoDatabaseFileVersion > SettingsManager.GetBundledDatabaseFileVersion();
                            // Explicit outbound interface selection; empty keeps automatic selection.
                            var outboundInterfaceGuid = SettingsManager.OutboundInterfaceGuid;
                            var outboundInterfaceName = SettingsManager.OutboundInterfaceName;

                            // Smart Routing target list (resolved once for this connect): explicit list, else detected country, else
                            // China.
                            var smartCountries = ResolveEffectiveSmartCountries();
                            var smartDomainSuffixEnabled = SettingsManager.SmartRoutingUseDomainSuffixRules;
                            // Becomes an empty string when no country is detected, so the request
                            // never carries null here.
                            var userCountryIsoCode = DetectedCountryIsoCode ?? string.Empty;
                            var nodeCountryIsoCode = NormalizeNodeCountry(fullNode?.Country);

                            // This step may prompt the user and download. False means the user
                            // cancelled, and the connect ends without an error dialog.
                            if (!await EnsureGeoAllDatabaseAsync(routingMode, smartCountries))
                            {
                                return false;
                            }

                            // A chosen outbound adapter that is no longer available triggers a
                            // warning. Only OK continues; with no dispatcher the helper's default
                            // result also counts as cancel.
                            if (!string.IsNullOrEmpty(outboundInterfaceGuid) && !NetworkAdapters.IsAvailable(outboundInterfaceGuid, outboundInterfaceName))
                            {
                                var proceed = InvokeOnMainThreadWithResult(() => CustomMessageBox.ShowOKCancel(
                                    Application.Current.MainWindow,
                                    string.Format(Strings.OutboundAdapterMissingWarningText, outboundInterfaceName),
                                    Strings.OutboundAdapterMissingWarningTitle)) == MessageBoxResult.OK;
                                if (!proceed)
                                {
                                    return false;
                                }
                            }

                            var startRequest = new TunnelStartRequest
                            {
                                Node = fullNode,
                                Account = AccountManager.Account,
                                ProxyToken = proxyToken,
                                DnsServer = dnsServer,
                                RoutingMode = routingMode,
                                AllowIntranet = allowIntranet,
                                BypassDomains = bypassDomains,
                                VpnMode = vpnMode,
                                Socks5Port = socks5Port,
                                TunnelMtu = tunnelMtu,
                                SystemWideProxy = systemWideProxy,
                                ResolveBypassLocally = resolveBypassLocally,
                                UseDownloadedGeoDatabase = useDownloadedGeoDatabase,
                                OutboundInterfaceGuid = outboundInterfaceGuid,
                                OutboundInterfaceName = outboundInterfaceName,
                                SmartCountries = smartCountries.ToArray(),
                                SmartDomainSuffixEnabled = smartDomainSuffixEnabled,
                                UserCountryIsoCode = userCountryIsoCode,
                                NodeCountryIsoCode = nodeCountryIsoCode,
                                DebugLogging = SettingsManager.DebugLoggingEnabled
                            };
                            // Retry budget. Only the Disconnecting race and a launched service
                            // start or install consume it, each after a 3 s wait. With three
                            // retryable failures in a row, the loop ends after the third start
                            // attempt and the method returns false without an error dialog.
                            var maxRetryCount = 3;
                            while (maxRetryCount > 0)
                            {
                                // Checked before every attempt, including retries after a delay.
                                if (session != accountSession)
                                {
                                    Logger.Info("Connect abandoned: signed out before the tunnel start");
                                    return false;
                                }
                                var isStarted = await ConnectionManager.StartConnection(startRequest);
                                if (session != accountSession)
                                {
                                    Logger.Info("Connect abandoned: signed out during the tunnel start; stopping it");
                                    // The tunnel may already be up; never leave an active tunnel behind once the session it was requested for is gone.
                                    await ConnectionManager.StopConnection();
                                    return false;
                                }
                                if (isStarted)
                                {
                                    // For Smart Routing, read back what the service applied before claiming it is active.
                                    var verifyAppliedSmartRouting = routingMode == RoutingMode.Smart;
                                    // A mismatch the user resolves by disconnecting returns false;
                                    // choosing to stay connected counts as success.
                                    if (verifyAppliedSmartRouting && !await VerifyAppliedSmartRouting(smartCountries, smartDomainSuffixEnabled))
                                    {
                                        return false;
                                    }
                                    return true;
                                }
                                if (ConnectionManager.ConnectionState == ConnectionState.Disconnecting)
                                {
                                    // A stop/start race: ride it out rather than treating it as a hard failure.
                                    await Task.Delay(3000);
                                    maxRetryCount--;
                                    continue;
                                }
                                // Called again here, so the user may be prompted to start or
                                // install the service mid-loop. Only a launched elevated command
                                // makes the failure retryable.
                                if (ValidateLocalServiceIsOkAndRetryAfterDelay())
                                {
                                    await Task.Delay(3000);
                                    maxRetryCount--;
                                    continue;
                                }
                                // Non-retryable failure: show the message for the last start error.
                                ShowStartErrorDialog(ConnectionManager.LastStartError);
                                break;
                            }
                            // Leaving the switch reaches the final return false, so every path
                            // except a verified start reports failure.
                            break;
                        }
                    case "subscribe":
                        {
                            // The server-supplied dialog is preferred. In either case the message
                            // box's callback opens the purchase screen.
                            if (response.Dialog != null)
                            {
                                root.ShowMessageBox(response.Dialog.Title, response.Dialog.Text, () => root.ShowPurchase());
                            }
                            else
                            {
                                root.ShowMessageBox(Strings.CommonErrorDialogHeaderTitle, Strings.MainScreenSubscriptionHasExpired, () => root.ShowPurchase());
                            }
                            break;
                        }
                    case "openurl":
                    // These actions get no handling here, and the method returns false.
                    case "logout":
                    default:
                        {
                            break;
                        }
                }
            }
            catch (Exception ex) when (session != accountSession)
            {
                Logger.Info("Connect abandoned after sign-out: " + ex.GetType().Name);
            }
            catch (ApiException ex)
            {
                // For an expired free trial the dedicated text is shown. Then, as for every
                // ApiException, the exception is reported and its own message shown in a second
                // dialog.
                if (ex.ErrorCode == "FreeTrialHasExpired")
                {
                    ShowErrorDialog(Strings.MainScreenFreeTrialHasExpiredText);
                }
                ExceptionManager.CaptureException(ex);
                ShowErrorDialog(ex.Message);
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
                ShowErrorDialog(ex.Message);
            }
            finally
            {
                // Runs on every exit path, including the early returns, so the busy flag is never
                // left set.
                IsConnecting = false;
            }
            return false;
        }

        /// <summary>
        /// For a Smart Routing connect that targets a country other than China, makes sure the geo-all database is present and up to date.
        /// If it is missing or outdated, the user is asked whether to download it, connect anyway or cancel; Cancel blocks the connect
        /// (returns false). Other modes proceed unchanged.
        /// </summary>
        private static async Task<bool> EnsureGeoAllDatabaseAsync(RoutingMode routingMode, List<string> smartCountries)
        {
            // Nothing is checked unless Smart routing targets at least one country other than
            // 'cn'. The comparison is exact and case-sensitive.
            if (routingMode != RoutingMode.Smart || !smartCountries.Any(c => c != "cn"))
            {
                return true;
            }

            // The first pass uses only local data: a missing file, or a stored update newer than
            // the installed version.
            var fileMissing = !SmartCountryDatabaseDownloader.GeoAllDatabaseExists();
            var knownUpdate = SettingsManager.GeoAllDatabaseUpdate;
            var fileOutdated = knownUpdate != null && knownUpdate.Version > SettingsManager.GeoAllDatabaseFileVersion;

            if (!fileMissing && !fileOutdated)
            {
                return true;
            }
            // Example: installed version 5 and stored update version 6 make the file outdated. The
            // update is resolved (the stored one comes back when it has a URL), it is still newer,
            // so a download is offered. If the resolved entry is not newer, it is dropped and the
            // check below lets the connect proceed. When the file is missing, the resolved update
            // is kept whatever its version.
            var update = await ResolveGeoAllDatabaseUpdate();
            if (update != null && !fileMissing)
            {
                fileOutdated = update.Version > SettingsManager.GeoAllDatabaseFileVersion;
                if (!fileOutdated)
                {
                    update = null;
                }
            }
            // canDownload needs both an update and its URL. Without it, only connect anyway or
            // cancel is offered.
            var canDownload = update != null && !string.IsNullOrEmpty(update.Url);
            if (!fileMissing && !fileOutdated)
            {
                return true;
            }
            var promptText = fileMissing ? Strings.SmartCountryDatabaseMissingDownloadText : Strings.SmartCountryDatabaseOutdatedDownloadText;

            // Both branches yield a three-way result: Yes means download, No means connect without
            // it, Cancel blocks. The two-button form maps OK to No and anything else to Cancel. In
            // the three-button form a dispatcher failure yields None, which counts as connect
            // anyway.
            var result = canDownload
                ? InvokeOnMainThreadWithResult(() => CustomMessageBox.ShowYesNoCancel(
                    promptText,
                    Strings.SmartCountryDatabaseMissingTitle,
                    Strings.SmartCountryDatabaseMissingDownloadButtonText,
                    Strings.SmartCountryDatabaseMissingConnectAnywayButtonText))
                : InvokeOnMainThreadWithResult(() => CustomMessageBox.ShowOKCancel(
                    Application.Current.MainWindow,
                    promptText,
                    Strings.SmartCountryDatabaseMissingTitle,
                    Strings.SmartCountryDatabaseMissingConnectAnywayButtonText) == MessageBoxResult.OK) ? MessageBoxResult.No : MessageBoxResult.Cancel;

            if (result == MessageBoxResult.Cancel)
            {
                return false;
            }
            if (result == MessageBoxResult.Yes && canDownload)
            {
                try
                {
                    // Downloads the file, then commits the new version; an exception from either
                    // step lands in the catch.
                    await SmartCountryDatabaseDownloader.DownloadAndStageAsync(update.Url, "geo-all.mmdb");
                    SettingsManager.CommitGeoAllDatabaseVersion(update.Version, true);
                }
                catch (Exception ex)
                {
                    ExceptionManager.CaptureException(ex);
                    // Download failed; let the user decide whether to connect anyway.
                    if (InvokeOnMainThreadWithResult(() => CustomMessageBox.ShowOKCancel(Application.Current.MainWindow, Strings.SmartCountryDatabaseDownloadFailedText,
                        Strings.SmartCountryDatabaseMissingTitle)) != MessageBoxResult.OK)
                    {
                        return false;
                    }
                }
            }
            // Reached after a successful download, after connect anyway, or after the user
            // accepted a failed download.
            return true;
        }

        /// <summary>
        /// Compares the smart-routing countries and domain-suffix setting that the service reports as applied with the requested ones,
        /// and offers to disconnect on a mismatch. Country sets are compared case-insensitively.
        /// </summary>
        private static async Task<bool> VerifyAppliedSmartRouting(List<string> smartCountries, bool smartDomainSuffixEnabled)
        {
            // The applied values are read from the connection manager right after the start
            // succeeded.
            var appliedCountries = ConnectionManager.SmartCountriesApplied;
            var appliedSuffix = ConnectionManager.SmartDomainSuffixEnabledApplied;
            // An unknown applied list is compared as if the service had applied only 'cn'.
            // Example: requested ['CN'] with nothing reported matches, because the set ignores
            // case; requested ['cn','de'] against applied ['de'] is a mismatch.
            var countrySetMismatch = !(appliedCountries != null ? new HashSet<string>(appliedCountries, StringComparer.OrdinalIgnoreCase) : new HashSet<string>(new[] { "cn" }, StringComparer.OrdinalIgnoreCase)).SetEquals(smartCountries);
            // An unreported suffix setting counts as enabled. Requested false with nothing
            // reported is a mismatch; requested true with nothing reported is not.
            var suffixMismatch = (!appliedSuffix.HasValue && !smartDomainSuffixEnabled) || (appliedSuffix.HasValue && appliedSuffix.Value != smartDomainSuffixEnabled);
            if (!countrySetMismatch && !suffixMismatch)
            {
                return true;
            }

            var requestedText = FormatCountryList(smartCountries);
            string appliedText;
            // The country mismatch message takes priority when both differ; the suffix text is
            // used only when the countries match.
            if (countrySetMismatch)
            {
                appliedText = appliedCountries == null
                    ? string.Format(Strings.SmartCountryAppliedMismatchUnknownText, requestedText)
                    : string.Format(Strings.SmartCountryAppliedMismatchWarningText, requestedText, FormatCountryList(appliedCountries));
            }
            else
            {
                appliedText = Strings.SmartCountryAppliedSuffixMismatchText;
            }

            // Yes means disconnect. No, or no dispatcher, keeps the tunnel up, and the connect
            // counts as successful.
            var disconnect = InvokeOnMainThreadWithResult(() => CustomMessageBox.ShowYesNo(
                appliedText,
                Strings.SmartCountryAppliedMismatchWarningTitle,
                Strings.SmartCountryAppliedMismatchDisconnectButtonText,
                Strings.SmartCountryAppliedMismatchStayConnectedButtonText)) == MessageBoxResult.Yes;
            if (disconnect)
            {
                try
                {
                    // A stop that fails or throws is only logged or reported; the connect is
                    // reported as failed either way.
                    if (!await ConnectionManager.StopConnection())
                    {
                        Logger.Warn("Disconnect after rejected smart routing did not stop the tunnel");
                    }
                }
                catch (Exception ex)
                {
                    ExceptionManager.CaptureException(ex);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true only when the user agreed and an elevated start-service or install-service
        /// command was launched, which tells the caller to wait 3 s and try again. Every other
        /// outcome returns false: an installed service that cannot be started (no prompt), a
        /// declined prompt, a failed elevation or missing files.
        /// </summary>
        private static bool ValidateLocalServiceIsOkAndRetryAfterDelay()
        {
            var isInstalled = ConnectionManager.LocalServiceManager.IsLocalServiceInstalled();
            var isFileExists = ConnectionManager.LocalServiceManager.IsLocalServiceFileExists();
            var canStart = ConnectionManager.LocalServiceManager.CanStartLocalService();
            Logger.Info($"Local service probe: files_exist={isFileExists} installed={isInstalled} can_start={canStart}");
            if (isInstalled)
            {
                if (canStart)
                {
                    // With no dispatcher the helper returns None, which takes the cancel branch.
                    if (InvokeOnMainThreadWithResult(() => CustomMessageBox.ShowOKCancel(Application.Current.MainWindow, PrepareBrandedString(Strings.LocalServiceIsNotRunningErrorDialogText), Strings.CommonUserActionRequiredErrorDialogHeaderTitle, Strings.ServiceDialogStartServiceButtonText, null, MessageBoxImage.Exclamation, true)) == MessageBoxResult.OK)
                    {
                        if (AppUtil.ExecuteAppCommandWithAdminRights("start-service"))
                        {
                            Logger.Info("Service start (elevated) launched after user prompt");
                            return true;
                        }
                        Logger.Warn("Service start (elevated) declined or failed to launch");
                    }
                    else
                    {
                        Logger.Info("User cancelled service-start prompt");
                        return false;
                    }
                }
            }
            else if (isFileExists)
            {
                // The files exist but the service is not installed, so an elevated install is
                // offered.
                if (InvokeOnMainThreadWithResult(() => CustomMessageBox.ShowOKCancel(Application.Current.MainWindow, PrepareBrandedString(Strings.LocalServiceIsNotInstalledErrorDialogText), Strings.CommonUserActionRequiredErrorDialogHeaderTitle, Strings.ServiceDialogInstallServiceButtonText, null, MessageBoxImage.Exclamation, true)) == MessageBoxResult.OK)
                {
                    if (AppUtil.ExecuteAppCommandWithAdminRights("install-service"))
                    {
                        Logger.Info("Service install (elevated) launched after user prompt");
                        return true;
                    }
                    Logger.Warn("Service install (elevated) declined or failed to launch");
                }
                else
                {
                    Logger.Info("User cancelled service-install prompt");
                    return false;
                }
            }
            else
            {
                // The service is neither installed nor present on disk. Only an error dialog is
                // shown; there is nothing to retry.
                Logger.Error("Local service files missing — cannot start service", null);
                InvokeOnMainThread(() => CustomMessageBox.ShowOK(Application.Current.MainWindow, PrepareBrandedString(Strings.LocalServiceFilesAreMissingErrorDialogText), Strings.CommonErrorDialogHeaderTitle));
                return false;
            }
            // Reached after an elevated command failed to launch, or when the installed service
            // cannot be started.
            return false;
        }

        /// <summary>
        /// Maps the service's last start-error code to a localized message. Any other code,
        /// including null, gets the generic failure text.
        /// </summary>
        private static void ShowStartErrorDialog(string errorCode)
        {
            string message;
            switch (errorCode)
            {
                case "dns_port_in_use":
                    message = Strings.StartErrorDnsPortInUse;
                    break;
                case "socks_port_in_use":
                    message = Strings.StartErrorSocksPortInUse;
                    break;
                case "invalid_dns_server":
                    message = Strings.StartErrorInvalidDnsServer;
                    break;
                case "invalid_node_address":
                    message = Strings.StartErrorInvalidNodeAddress;
                    break;
                case "os_recovery_pending":
                    message = Strings.StartErrorOsRecoveryPending;
                    break;
                default:
                    message = Strings.MainScreenFailedToStartConnection;
                    break;
            }
            InvokeOnMainThread(() => CustomMessageBox.ShowOK(Application.Current.MainWindow, message, Strings.CommonErrorDialogHeaderTitle));
        }

        /// <summary>
        /// Acts only when connected and no connect or stop is in progress. Returns true once the
        /// stop was attempted, even if it threw, because that exception is reported and swallowed.
        /// </summary>
        public static async Task<bool> StopConnection()
        {
            if (IsConnecting || !ConnectionManager.IsConnected)
            {
                return false;
            }

            IsConnecting = true;
            try
            {
                await ConnectionManager.StopConnection();
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
            }
            finally
            {
                IsConnecting = false;
            }
            return true;
        }

        public static async Task Logout()
        {
            if (IsInitialized)
            {
                // Bumped first, so any StartConnection waiting on a call sees the change at its
                // next check and abandons, stopping a tunnel it had just started.
                Interlocked.Increment(ref accountSession);
                AccountManager?.Reset();
                SettingsManager?.Reset(); // Reload all setting after account reset
                // The connection manager reset is awaited last, after the account and settings
                // have been reset.
                await ConnectionManager.Reset();
            }
        }

        public static void ShowSuccessDialog(string message)
        {
            InvokeOnMainThread(() =>
            {
                MessageBox.Show(Application.Current.MainWindow, message);
            });
        }

        /// <summary>
        /// The optional callback runs on the UI thread right after the user closes the box. Both
        /// are skipped when there is no dispatcher.
        /// </summary>
        private static void ShowOkMessageBox(string message, string title, MessageBoxImage image, Action after = null)
        {
            InvokeOnMainThread(() =>
            {
                MessageBox.Show(Application.Current.MainWindow, message, title, MessageBoxButton.OK, image);
                if (after != null)
                {
                    after();
                }
            });
        }

        public static void ShowDialog(string title, string message, Action action)
        {
            ShowOkMessageBox(message, title, MessageBoxImage.Asterisk, action);
        }

        public static void ShowErrorDialog(string message)
        {
            ShowOkMessageBox(message, Strings.CommonErrorDialogHeaderTitle, MessageBoxImage.Error, null);
        }

        public static void ShowUnexpectedErrorDialog(string message)
        {
            // The unexpected-error text becomes the title, and the message becomes the body.
            ShowOkMessageBox(message, Strings.CommonErrorDialogUnexpectedErrorText, MessageBoxImage.Error, null);
        }

        /// <summary>
        /// Dispatcher.Invoke runs the callback synchronously on the UI thread and blocks the caller
        /// until it finishes. Without an application or dispatcher nothing runs, and any exception
        /// from the callback is swallowed.
        /// </summary>
        public static void InvokeOnMainThread(Action callback)
        {
            var application = Application.Current;
            if (application != null && application.Dispatcher != null)
            {
                try
                {
                    application.Dispatcher.Invoke(callback);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Uses the same marshaling but yields default(T) when nothing could run or the callback
        /// threw. That is MessageBoxResult.None for dialog results and false for bool, which the
        /// callers above treat as cancel or not-yes.
        /// </summary>
        public static T InvokeOnMainThreadWithResult<T>(Func<T> callback)
        {
            var application = Application.Current;
            if (application != null && application.Dispatcher != null)
            {
                try
                {
                    return application.Dispatcher.Invoke(callback);
                }
                catch
                {
                }
            }
            return default(T);
        }

        public static bool IsWebUrl(string url)
        {
            // Only absolute http and https URIs pass; relative strings and other schemes such as
            // file or mailto fail.
            return Uri.TryCreate(url, UriKind.Absolute, out var parsedUrl)
                   && (parsedUrl.Scheme == Uri.UriSchemeHttp || parsedUrl.Scheme == Uri.UriSchemeHttps);
        }

        public static bool OpenWebPageUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            if (!IsWebUrl(url))
            {
                // Only open http/https links.
                Logger.Warn("Refusing to open a non-web URL");
                return false;
            }
            // Only the host is kept for error reports, so the full URL is not sent with them.
            var uriHost = new Uri(url).Host;
            try
            {
                // The shell opens the URL with its default handler. If that throws, explorer.exe
                // is tried with the URL as its argument.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
                return true;
            }
            catch (Exception ex1)
            {
                try
                {
                    Process.Start("explorer.exe", url);
                    return true;
                }
                catch (Exception ex2)
                {
                    // Both exceptions are reported only when both launches fail, and the method
                    // then returns false.
                    ExceptionManager.CaptureExceptionWithExtraData(ex1, new { host = uriHost });
                    ExceptionManager.CaptureExceptionWithExtraData(ex2, new { host = uriHost, withExplorer = true });
                }
            }
            return false;
        }
    }
}
