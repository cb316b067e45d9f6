/*
 * Holds the client's global state as static members and runs its main flows: start-up, culture
 * selection, connecting, disconnecting, sign-out and the dialogs between them. Init must run
 * first, because it creates SettingsManager and then the account, locations, custom-server and
 * connection managers that take it. StartConnection is the longest path. It checks the local
 * service, gets a connect order from the backend (or builds one for a custom server) and checks
 * the geo-all database and the outbound adapter. It then starts the tunnel with retries, and for
 * smart routing compares what the service applied. IsConnecting and accountSession are shared by
 * the connect, stop and sign-out paths so they can detect each other.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Ralmelix.API;
using Ralmelix.Controls;
using Ralmelix.Localization;
using Ralmelix.Resources;
using Ralmelix.ViewModels;
using Sentry;

namespace Ralmelix.Core
{
    /// <summary>
    /// Every member is static, so the whole client shares one set of managers, flags and culture
    /// settings.
    /// </summary>
    public class VPNApp
    {
        /// <summary>
        /// Account generation counter, changed only by Logout through Interlocked.Increment.
        /// StartConnection copies it at entry and compares after each await; a different value
        /// means a sign-out happened meanwhile and the connect is abandoned.
        /// </summary>
        private static int accountSession;
        public static string AppVersion { get; set; }

        public static int AppBuild { get; set; }

        public static ConnectionManager ConnectionManager { get; private set; }

        /// <summary>
        /// Static initializers run before the type is first used, so this and DefaultUICultureInfo
        /// hold the thread's cultures from before any SwitchCulture call; SwitchCulture restores
        /// them when given an empty code.
        /// </summary>
        public static CultureInfo DefaultCultureInfo { get; private set; } = Thread.CurrentThread.CurrentCulture;

        public static CultureInfo DefaultUICultureInfo { get; private set; } = Thread.CurrentThread.CurrentUICulture;

        public static bool IsInitialized { get; private set; }

        public static bool IsConnecting { get; private set; }

        /// <summary>
        /// False before Init creates AccountManager, instead of throwing a null reference.
        /// </summary>
        public static bool IsAuthenticated => AccountManager != null && AccountManager.IsAuthenticated;

        public static SettingsManager SettingsManager { get; internal set; }

        public static AccountManager AccountManager { get; private set; }

        public static LocationsManager LocationsManager { get; private set; }

        public static CustomServerStore CustomServers { get; private set; }

        public static string DetectedCountryIsoCode { get; private set; }

        /// <summary>
        /// DetectedCountryIsoCode filtered through CountryCatalog: a detected code missing from the
        /// catalog yields null here, so ResolveEffectiveSmartCountries falls back to "cn" rather
        /// than using it.
        /// </summary>
        public static string DetectedCatalogCountryIsoCode =>
            CountryCatalog.Contains(DetectedCountryIsoCode) ? DetectedCountryIsoCode : null;

        public static string TermsOfServiceUrl { get; private set; }

        public static string PrivacyPolicyUrl { get; private set; }

        private static string BrandName { get; set; }

        /// <summary>
        /// Returns an empty string for null or empty input. Otherwise every "&lt;BrandName&gt;"
        /// placeholder is replaced with the brand name set by Init.
        /// </summary>
        public static string PrepareBrandedString(string str)
        {
            return !string.IsNullOrEmpty(str) ? str.Replace("<BrandName>", BrandName) : string.Empty;
        }

        /// <summary>
        /// Order matters: SettingsManager is created and loaded first because the custom-server
        /// store and account manager take it in their constructors. IsInitialized is set only at
        /// the very end, so on the unreadable or corrupt settings paths it stays false and the
        /// other managers stay null.
        /// </summary>
        public static void Init(
            string brandName,
            string appVersion,
            int appBuild,
            string serviceName,
            string serviceFileName,
            int defaultLocalServicePort,
            string localServiceDiscoveryRegistryPath,
            string termsOfServiceUrl,
            string privacyPolicyUrl)
        {
            BrandName = brandName;
            AppVersion = appVersion;
            AppBuild = appBuild;
            TermsOfServiceUrl = termsOfServiceUrl;
            PrivacyPolicyUrl = privacyPolicyUrl;
            // Settings load before anything else so an unreadable or corrupt file can stop
            // start-up before any manager depends on it.
            SettingsManager = new SettingsManager();
            var settingsLoadResult = SettingsManager.LoadSettings();
            if (settingsLoadResult == SettingsManager.LoadResult.Unreadable)
            {
                // The dialog shows the load error text from SettingsManager.LastLoadError, so the
                // user sees why the file could not be read.
                MessageBox.Show(string.Format(PrepareBrandedString(Strings.AppSettingsUnreadableErrorDialogText), SettingsManager.LastLoadError),
                    Strings.AppSettingsUnreadableErrorDialogTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
                // Shutdown is requested and Init returns at once, leaving AccountManager and
                // ConnectionManager unset; nothing after this point may run against the unreadable
                // settings.
                Application.Current.Shutdown();
                return;
            }

            // On a corrupt file the user chooses between resetting it and quitting; in both cases
            // this process exits.
            if (settingsLoadResult == SettingsManager.LoadResult.Corrupt)
            {
                if (MessageBox.Show(
                        PrepareBrandedString(Strings.AppSettingsCorruptedErrorDialogText),
                        Strings.AppSettingsCorruptedErrorDialogTitle, MessageBoxButton.YesNo, MessageBoxImage.Hand) ==
                    MessageBoxResult.Yes)
                {
                    SettingsManager.ResetSettings();
                    // After the reset a new instance is started with "--after-reset" while this
                    // one shuts down, so the next run loads the fresh defaults.
                    Process.Start(AppUtil.GetAppFilePath(), "--after-reset");
                }
                Application.Current.Shutdown();
                return;
            }
            CustomServers = new CustomServerStore(SettingsManager);
            AccountManager = new AccountManager(appBuild, SettingsManager);
            // The unique identifier must exist before the Sentry scope below, which uses
            // SettingsManager.UniqueIdentifier as the user id.
            AccountManager.GenerateOrRecoverUniqueIdentifier();
            LocationsManager = new LocationsManager(AccountManager);

            ConnectionManager = new ConnectionManager(serviceName, serviceFileName, defaultLocalServicePort,
                localServiceDiscoveryRegistryPath);
            // A saved culture code wins. With none, DetectCulture picks one from the OS, and
            // because SwitchCulture writes the code back to settings, the detected choice is saved
            // for later runs.
            string cultureCode = SettingsManager.CultureCode;
            if (!string.IsNullOrEmpty(cultureCode))
                SwitchCulture(cultureCode);
            else
                DetectCulture();
            // The email is attached to crash reports only when a signed-in account object exists;
            // otherwise only the installation identifier is sent.
            if (AccountManager.IsAuthenticated && AccountManager.Account != null)
            {
                SentrySdk.ConfigureScope(scope => scope.User = new SentryUser()
                {
                    Id = SettingsManager.UniqueIdentifier,
                    Email = AccountManager.Account.Email
                });
            }
            else
            {
                SentrySdk.ConfigureScope(scope => scope.User = new SentryUser()
                {
                    Id = SettingsManager.UniqueIdentifier,
                });
            }
            // Example breadcrumb for version "2.1" build 57: "Starting GUI (2.1b57)".
            ExceptionManager.Breadcrumb(
                "Starting GUI (" + appVersion + "b" + appBuild.ToString() + ")", "lifecycle");
            IsInitialized = true;
        }

        /// <summary>
        /// Passes the list straight to APIServer; nothing is stored in this class.
        /// </summary>
        public static void SetAPIUrls(IList<string> urls)
        {
            APIServer.SetAPIBaseUrls(urls);
        }

        /// <summary>
        /// Records the country code of the user's current location. A non-null
        /// value supersedes any cached detection; <paramref name="trustworthy"/>
        /// false falls back to the last trusted detection from settings.
        /// </summary>
        public static void SetDetectedCountryIsoCode(string isoCode, bool trustworthy = true)
        {
            // An untrusted call ignores isoCode completely and falls back to the last trusted
            // value saved in settings, or null when that value is not a valid alpha-2 code.
            if (!trustworthy)
            {
                string cached = SettingsManager.LastDetectedCountryIsoCode;
                DetectedCountryIsoCode = CountryCatalog.IsValidAlpha2(cached) ? cached : null;
            }
            else
            {
                // Only a code that NormalizeAlpha2 accepts is stored and saved. An invalid trusted
                // code clears the in-memory value but leaves the saved value as it was, so a later
                // untrusted call can still fall back to it.
                string normalized = CountryCatalog.NormalizeAlpha2(isoCode);
                if (normalized != null)
                {
                    DetectedCountryIsoCode = normalized;
                    SettingsManager.LastDetectedCountryIsoCode = normalized;
                }
                else
                {
                    // Reset rather than keep a stale country.
                    DetectedCountryIsoCode = null;
                }
            }
        }

        /// <summary>
        /// The countries smart routing will apply for the next connect: the
        /// user's override if set, else the detected location, else the
        /// default. Always non-empty.
        /// </summary>
        public static List<string> ResolveEffectiveSmartCountries()
        {
            // Fallback order: saved smart-routing countries after normalization, then the detected
            // country if the catalog knows it, then a list holding only "cn". Example: no saved
            // countries and a detected catalog code of "ir" gives ["ir"].
            var countries = SettingsManager.NormalizeCountryCodes(SettingsManager.SmartRoutingCountries);
            if (countries.Count > 0)
                return countries;
            string detected = DetectedCatalogCountryIsoCode;
            return !string.IsNullOrEmpty(detected)
                ? new List<string> { detected }
                : new List<string> { "cn" };
        }

        /// <summary>
        /// Resolves the geo-all database manifest entry and remembers it for
        /// later manual downloads. Null on any failure.
        /// </summary>
        public static async Task<AppUpdateFile> ResolveGeoAllDatabaseUpdate()
        {
            // A cached manifest entry with a URL is returned without any network request, so
            // repeated connects do not query the backend again.
            if (SettingsManager.GeoAllDatabaseUpdate is AppUpdateFile cached &&
                !string.IsNullOrEmpty(cached.Url))
                return cached;

            try
            {
                var data = await AccountManager.GetAppUpdateWithFiles();
                // The geo-all file is matched by its file name, ignoring case. A null response or
                // a null file list both give a null entry through the null-conditional chain.
                var entry = data?.Files?.FirstOrDefault(f =>
                    string.Equals(f.Filename, "geo-all.mmdb",
                        StringComparison.OrdinalIgnoreCase));
                if (entry is { Url: { } url } && !string.IsNullOrEmpty(url))
                {
                    // The entry is cached only when it is newer than the installed file. Example:
                    // installed version 4, manifest version 4 — the entry is returned but not
                    // cached.
                    if (entry.Version > SettingsManager.GeoAllDatabaseFileVersion)
                        SettingsManager.GeoAllDatabaseUpdate = entry;
                    return entry;
                }
            }
            catch (Exception ex)
            {
                // Any failure (network, parsing) is reported and turned into a null result, so
                // callers treat it as "nothing to download".
                ExceptionManager.CaptureException(ex);
            }

            return null;
        }

        /// <summary>
        /// Normalizes a node's country value to an uppercase alpha-2 code for the
        /// routing config; anything we cannot trust is sent as empty.
        /// </summary>
        public static string NormalizeNodeCountry(string country)
        {
            // Returns an empty string whenever NormalizeAlpha2 yields null, so the routing config
            // always gets a string.
            return CountryCatalog.NormalizeAlpha2(country) ?? string.Empty;
        }

        /// <summary>
        /// Renders alpha-2 codes with the current culture's display names.
        /// </summary>
        public static string FormatCountryList(IEnumerable<string> codes)
        {
            // Keeps the order of the input and joins the display names with ", ", for example
            // "China, Iran" for ["cn","ir"] in English.
            return string.Join(", ", codes.Select(LocalizationHelper.GetCountryDisplayName));
        }

        /// <summary>
        /// The dashboard's VPN-mode row label: "SOCKS5" plus a summary of the
        /// SOCKS5 settings in effect, so the user does not have to open the
        /// settings page to learn where the proxy listens or who may connect.
        /// </summary>
        public static string BuildSocksModeLabel()
        {
            // The scope text depends only on SystemWideProxy: system-wide when set, local-only
            // otherwise.
            string scope = SettingsManager.SystemWideProxy
                ? LocalizationHelper.GetString("loc_SocksScopeSystemWide")
                : LocalizationHelper.GetString("loc_SocksScopeLocalOnly");
            // The format string receives the port as its first argument and the scope text as its
            // second; the result is wrapped in parentheses after the SOCKS5 mode name.
            string summary = string.Format(LocalizationHelper.GetString("loc_SocksSummaryFormat"),
                SettingsManager.LocalSOCKS5Port, scope);
            return LocalizationHelper.GetString("loc_VpnModeSocks") + " (" + summary + ")";
        }

        /// <summary>
        /// Upper bound for the stop request sent to the tunnel service when the
        /// GUI exits.
        /// </summary>
        public static readonly TimeSpan ShutdownStopTimeout = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Does nothing when Init never created a ConnectionManager, for example after a settings
        /// error.
        /// </summary>
        public static void Shutdown()
        {
            var manager = ConnectionManager;
            if (manager == null)
                return;

            // Status checks stop first so polling does not race the stop request that follows.
            manager.StopConnectionStatusChecks();

            // The exit waits at most ShutdownStopTimeout (3 s). When the stop takes longer, the
            // GUI goes on closing and only a warning is logged.
            bool stopped = WaitForStop(() => manager.LocalServiceManager.StopConnection(), ShutdownStopTimeout);
            if (!stopped)
                Logger.Warn("Stop RPC did not finish within " + ShutdownStopTimeout.TotalSeconds + " s of GUI exit");
        }

        /// <summary>
        /// Runs the stop request on a thread-pool thread and waits up to
        /// <paramref name="timeout"/> for it to finish. Returns whether it
        /// completed in time; faults are logged, never rethrown.
        /// </summary>
        public static bool WaitForStop(Func<Task> stop, TimeSpan timeout)
        {
            // Task.Run with a Func<Task> unwraps the inner task, so Wait observes the stop request
            // itself rather than just its launch.
            try
            {
                Task stopTask = Task.Run(stop);
                // Wait returns false on timeout and leaves the task running. A fault within the
                // timeout surfaces as an AggregateException, handled below.
                return stopTask.Wait(timeout);
            }
            catch (AggregateException ex)
            {
                // The inner exception is logged because the AggregateException only wraps the real
                // failure.
                Logger.Error("Stop RPC failed during GUI exit", ex.InnerException);
                return false;
            }
        }

        /// <summary>
        /// Only Chinese UI languages are told apart: CHT maps to zh-TW, CHS and any other Chinese
        /// variant to zh-CN. Every non-Chinese language falls back to en-US.
        /// </summary>
        public static void DetectCulture()
        {
            CultureInfo uiCulture = Thread.CurrentThread.CurrentUICulture;
            switch (uiCulture.TwoLetterISOLanguageName)
            {
                case "zh":
                    switch (uiCulture.ThreeLetterWindowsLanguageName)
                    {
                        case "CHT":
                            SwitchCulture("zh-TW");
                            break;
                        case "CHS":
                            SwitchCulture("zh-CN");
                            break;
                        default:
                            SwitchCulture("zh-CN");
                            break;
                    }

                    break;
                default:
                    SwitchCulture("en-US");
                    break;
            }
        }

        /// <summary>
        /// Sets both the formatting and UI culture of the calling thread, saves the code, and
        /// refreshes both localization layers. Any exception, such as an unknown culture name from
        /// the CultureInfo constructor, is reported and leaves the state partly switched.
        /// </summary>
        public static void SwitchCulture(string cultureCode)
        {
            try
            {
                // An empty code means "follow the system": the cultures captured at type
                // initialization are restored, and the empty code is still written to settings
                // below.
                if (string.IsNullOrEmpty(cultureCode))
                {
                    if (DefaultCultureInfo != null)
                        Thread.CurrentThread.CurrentCulture = DefaultCultureInfo;
                    if (DefaultUICultureInfo != null)
                        Thread.CurrentThread.CurrentUICulture = DefaultUICultureInfo;
                }
                else
                {
                    var ci = new CultureInfo(cultureCode);
                    if (ci != null)
                    {
                        Thread.CurrentThread.CurrentCulture = ci;
                        Thread.CurrentThread.CurrentUICulture = ci;
                    }
                }

                // Saving the code here is what lets Init reuse it on the next start.
                SettingsManager.CultureCode = cultureCode;
                LocalizationManager.UpdateValues();
                LocalizationHelper.SwitchCulture(cultureCode);
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
            }
        }

        /// <summary>
        /// Returns true only when the tunnel started and, for smart routing, the applied settings
        /// were accepted. Every other outcome, including errors already shown in a dialog, returns
        /// false.
        /// </summary>
        public static async Task<bool> StartConnection(VmRoot root, string nodeIDName)
        {
            // Refuses to overlap with another connect or with StopConnection, which share the
            // IsConnecting flag.
            if (IsConnecting)
            {
                return false;
            }

            if (!ConnectionManager.IsDisconnected)
            {
                return false;
            }

            // Set only after both checks pass, and cleared in the finally block so an exception
            // cannot leave the flag stuck.
            IsConnecting = true;
            // Capture the account generation: a sign-out or account
            // switch during any await below invalidates this connect, and the
            // flow abandons rather than completing against the torn-down session.
            int session = accountSession;
            try
            {
                // True means an elevated start or install of the service was launched; the
                // three-second pause gives it time to come up. False continues anyway, and the
                // tunnel start below then fails and is handled by the retry loop.
                if (ValidateLocalServiceIsOkAndRetryAfterDelay())
                {
                    await Task.Delay(3000);
                }

                // Also abandons when no auth data exists, since the backend connect request below
                // needs a signed-in account.
                if (session != accountSession || AccountManager.AuthData == null)
                {
                    Logger.Info("Connect abandoned: signed out before the connect request");
                    return false;
                }

                // Custom servers are recognised by their ID name; all other names go to the
                // backend.
                CustomServer customServer = CustomServer.IsCustomIDName(nodeIDName)
                    ? CustomServers.Find(nodeIDName)
                    : null;
                if (CustomServer.IsCustomIDName(nodeIDName) && customServer == null)
                {
                    // The user removed this server while the connect was being
                    // set up; connecting to a half-removed entry helps nobody.
                    Logger.Info("Connect abandoned: the selected custom server no longer exists");
                    return false;
                }

                // For a custom server the backend is bypassed: the flow is aimed
                // at the custom host with the user-supplied password as the
                // proxy token.
                ConnectMethodData connectMethodData = customServer != null
                    ? new ConnectMethodData
                    {
                        Action = "connect",
                        ServerNode = customServer.ToFullVpnNode(),
                        ProxyToken = CustomServers.Password(customServer),
                    }
                    : await AccountManager.Connect(
                        SettingsManager.UniqueIdentifier,
                        Environment.MachineName,
                        nodeIDName,
                        SettingsManager.EnhancedMode);
                // Checked before the null test so a connect abandoned by sign-out shows no error.
                if (session != accountSession)
                {
                    Logger.Info("Connect abandoned: signed out during the connect request");
                    return false;
                }
                // A missing response becomes an exception carrying a localized network-error
                // message, which the general catch below shows to the user.
                if (connectMethodData == null)
                {
                    throw new Exception(Strings.ConnectionErrorNetworkRequestFailed);
                }

                // Auth data from the connect response is saved before the action is read, whatever
                // the action turns out to be.
                AccountManager.SaveConnectAuthData(connectMethodData.AuthData);
                // Only "connect" and "subscribe" do anything here. Any other action leaves the
                // switch with nothing done and the method returns false.
                switch (connectMethodData.Action)
                {
                    case "connect":
                        var fullNodeModel = connectMethodData.ServerNode;
                        string proxyToken = connectMethodData.ProxyToken;
                        // The settings are copied into locals here, before the geo database and
                        // adapter dialogs, so the request uses the values read at this point.
                        var dnsServer = DnsServer.GetServerByIDName(SettingsManager.DnsServerIDName);
                        var routingMode = SettingsManager.RoutingMode;
                        bool allowIntranet = SettingsManager.AllowIntranet;
                        string bypassDomains = string.Join(",", SettingsManager.BypassDomains);
                        var vpnMode = SettingsManager.VpnMode;
                        int localSocks5Port = SettingsManager.LocalSOCKS5Port;
                        int localTunnelMtu = SettingsManager.TunnelMtu;
                        bool systemWideProxy = SettingsManager.SystemWideProxy;
                        bool resolveBypassLocally = SettingsManager.ResolveBypassLocally;
                        // True only when the installed geo database is newer than the one bundled
                        // with the app.
                        bool useDownloadedGeoDatabase =
                            SettingsManager.GeoDatabaseFileVersion > SettingsManager.GetBundledDatabaseFileVersion();
                        string outboundInterfaceGuid = SettingsManager.OutboundInterfaceGuid;
                        string outboundInterfaceName = SettingsManager.OutboundInterfaceName;
                        // Never empty: at worst it holds only "cn", as
                        // ResolveEffectiveSmartCountries guarantees.
                        var smartCountries = ResolveEffectiveSmartCountries();
                        bool smartDomainSuffixEnabled = SettingsManager.SmartRoutingUseDomainSuffixRules;
                        string userCountryIsoCode = DetectedCountryIsoCode ?? string.Empty;
                        string nodeCountryIsoCode = NormalizeNodeCountry(fullNodeModel?.Country);

                        // False means the user cancelled in one of the geo-all database dialogs;
                        // the connect stops with no further message.
                        if (!await EnsureGeoAllDatabaseAsync(routingMode, smartCountries))
                        {
                            return false;
                        }

                        // Check for the outbound interface
                        if (!string.IsNullOrEmpty(outboundInterfaceGuid) && !NetworkAdapters.IsAvailable(outboundInterfaceGuid, outboundInterfaceName))
                        {
                            // Only a saved adapter that is not currently available triggers the
                            // prompt. Any answer other than OK, including the default None when no
                            // dispatcher is available, cancels the connect.
                            if (InvokeOnMainThreadWithResult(() => CustomMessageBox.ShowOKCancel(
                                Application.Current.MainWindow,
                                string.Format(Strings.OutboundAdapterMissingWarningText, outboundInterfaceName),
                                Strings.OutboundAdapterMissingWarningTitle,
                                null, null, MessageBoxImage.Exclamation)) != MessageBoxResult.OK)
                            {
                                return false;
                            }
                        }

                        // The custom-server username and server name are null for backend nodes
                        // through the null-conditional access.
                        var startRequest = new TunnelStartRequest
                        {
                            Node = fullNodeModel,
                            Account = AccountManager.Account,
                            ProxyToken = proxyToken,
                            NodeUsername = customServer?.Username,
                            NodeServerName = customServer?.EffectiveServerName,
                            DnsServer = dnsServer,
                            RoutingMode = routingMode,
                            AllowIntranet = allowIntranet,
                            BypassDomains = bypassDomains,
                            PerAppExclude = SettingsManager.PerAppExclude,
                            PerAppIncludeMode = SettingsManager.PerAppIncludeMode,
                            PerAppIncludeLocalDns = SettingsManager.PerAppIncludeLocalDns,
                            VpnMode = vpnMode,
                            Socks5Port = localSocks5Port,
                            TunnelMtu = localTunnelMtu,
                            SystemWideProxy = systemWideProxy,
                            ResolveBypassLocally = resolveBypassLocally,
                            UseDownloadedGeoDatabase = useDownloadedGeoDatabase,
                            OutboundInterfaceGuid = outboundInterfaceGuid,
                            OutboundInterfaceName = outboundInterfaceName,
                            SmartCountries = smartCountries.ToArray(),
                            SmartDomainSuffixEnabled = smartDomainSuffixEnabled,
                            SmartUdpDirect = SettingsManager.SmartRoutingUdpDirect,
                            UserCountryIsoCode = userCountryIsoCode,
                            NodeCountryIsoCode = nodeCountryIsoCode,
                            DebugLogging = SettingsManager.DebugLoggingEnabled
                        };

                        // Initial connection attempt
                        const int maxStartAttempts = 3; // Initial attempt + 2 retries
                        // Counts only retries taken after a recoverable failure. A failure that is
                        // not recoverable shows an error dialog and leaves the loop at once.
                        int retryCount = 0;

                        // Sequential retry mechanism
                        while (retryCount < maxStartAttempts)
                        {
                            // Checked before each attempt because the three-second delays between
                            // attempts are awaits during which a sign-out can happen.
                            if (session != accountSession)
                            {
                                Logger.Info("Connect abandoned: signed out before the tunnel start");
                                return false;
                            }
                            bool isStarted = await ConnectionManager.StartConnection(startRequest);
                            // A tunnel that came up after a sign-out is stopped again so it does
                            // not keep running for an account that is gone.
                            if (session != accountSession)
                            {
                                Logger.Info("Connect abandoned: signed out during the tunnel start; stopping it");
                                await ConnectionManager.StopConnection();
                                return false;
                            }
                            // A started tunnel ends the method here, so the loop only continues
                            // after failed starts.
                            if (isStarted)
                            {
                                // For smart routing, cross-check against what the service
                                // reports having applied; the dialog fires only on a mismatch.
                                if (routingMode == RoutingMode.Smart && !await VerifyAppliedSmartRouting(smartCountries, smartDomainSuffixEnabled))
                                {
                                    return false;
                                }

                                return true;
                            }

                            // A tunnel still tearing down can make a start fail; waiting three
                            // seconds and trying again covers that case. Example: attempt 1 fails
                            // while disconnecting, retryCount becomes 1 and attempt 2 follows.
                            if (ConnectionManager.ConnectionState == ConnectionState.Disconnecting)
                            {
                                await Task.Delay(3000);
                                retryCount++;
                                continue;
                            }

                            // A true result means a service start or install was launched, so the
                            // attempt is retried after the delay. When the third attempt also ends
                            // on one of these retry paths, the loop ends without an error dialog
                            // and the method returns false.
                            if (ValidateLocalServiceIsOkAndRetryAfterDelay())
                            {
                                await Task.Delay(3000);
                                retryCount++;
                                continue;
                            }

                            // A failure with no recovery shows the service's error code as a
                            // localized message; unknown codes get the generic text.
                            ShowStartErrorDialog(ConnectionManager.LastStartError);
                            break;
                        }

                        break;
                    // Uses the backend's own dialog text when provided, else the generic
                    // expired-subscription text; in both cases closing the box opens the purchase
                    // screen.
                    case "subscribe":
                        if (connectMethodData.Dialog != null)
                        {
                            root.ShowMessageBox(connectMethodData.Dialog.Title, connectMethodData.Dialog.Text, () => { root.ShowPurchase(); });
                        }
                        else
                        {
                            root.ShowMessageBox(Strings.CommonErrorDialogHeaderTitle, Strings.MainScreenSubscriptionHasExpired, () => { root.ShowPurchase(); });
                        }

                        break;
                    case "openurl":
                        break;
                    case "logout":
                        break;
                }
            }
            catch (Exception ex) when (session != accountSession)
            {
                // The account was signed out / switched during an await: the
                // notifications and session state of this connect are already
                // torn down, so there is nothing to report and nothing to show.
                Logger.Info("Connect abandoned after sign-out: " + ex.GetType().Name);
            }
            catch (ApiException ex)
            {
                // An expired free trial gets its own message and is not sent to the crash
                // reporter; the finally block still clears IsConnecting.
                if (ex.ErrorCode == "FreeTrialHasExpired")
                {
                    ShowErrorDialog(Strings.MainScreenFreeTrialHasExpiredText);
                    return false;
                }
                // All other API errors are both reported and shown with their own message.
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
                // Runs on every exit, including the early returns inside the try block.
                IsConnecting = false;
            }

            return false;
        }

        /// <summary>
        /// Smart routing direct-routes the non-China entries of the country
        /// list but ships only the built-in China database; other countries
        /// need the downloaded geo-all database. Checked at connect time (not
        /// at save time) because the detected country may change between
        /// sessions. Returns false when the user cancels the connect.
        /// </summary>
        private static async Task<bool> EnsureGeoAllDatabaseAsync(RoutingMode routingMode, List<string> smartCountries)
        {
            // Only smart routing with at least one country other than "cn" (in either case) needs
            // the downloaded database; "cn" alone is covered by the built-in one.
            bool needsDatabase = routingMode == RoutingMode.Smart &&
                smartCountries.Any(c => !string.Equals(c, "cn", StringComparison.OrdinalIgnoreCase));
            // Example: ["cn"] with smart routing needs nothing; ["cn","ir"] needs the database;
            // any non-smart routing mode needs nothing.
            if (!needsDatabase)
            {
                return true;
            }

            // The file counts as outdated only when a cached manifest entry has a version higher
            // than the installed one. With no cached entry, a present file is taken as current.
            bool fileMissing = !SmartCountryDatabaseDownloader.GeoAllDatabaseExists();
            var cached = SettingsManager.GeoAllDatabaseUpdate;
            bool fileOutdated = cached != null && cached.Version > SettingsManager.GeoAllDatabaseFileVersion;
            if (!fileMissing && !fileOutdated)
            {
                return true;
            }

            // When a cached entry with a URL exists, this returns it without a network request.
            AppUpdateFile update = await ResolveGeoAllDatabaseUpdate();
            // For a present file, a manifest version no higher than the installed one means there
            // is nothing to update, so update is dropped and the method can return true below.
            if (update != null && !fileMissing)
            {
                // An update with an unchanged version is not an update.
                fileOutdated = update.Version > SettingsManager.GeoAllDatabaseFileVersion;
                if (!fileOutdated)
                    update = null;
            }
            // A missing file with no reachable manifest leaves hasDownloadable false, which leads
            // to the connect-anyway-only dialog.
            bool hasDownloadable = update != null && !string.IsNullOrEmpty(update.Url);
            if (!fileMissing && !fileOutdated)
            {
                return true;
            }

            string promptText = fileMissing
                ? Strings.SmartCountryDatabaseMissingDownloadText
                : Strings.SmartCountryDatabaseOutdatedDownloadText;
            MessageBoxResult choice;
            // With a download available the three-way dialog is shown: Yes downloads, No connects
            // without the database, Cancel stops the connect.
            if (hasDownloadable)
            {
                choice = InvokeOnMainThreadWithResult(() => CustomMessageBox.ShowYesNoCancel(
                    promptText,
                    Strings.SmartCountryDatabaseMissingTitle,
                    yesButtonText: Strings.SmartCountryDatabaseMissingDownloadButtonText,
                    noButtonText: Strings.SmartCountryDatabaseMissingConnectAnywayButtonText,
                    cancelButtonText: null, icon: MessageBoxImage.Exclamation));
            }
            else
            {
                // Without a download only "connect anyway" is offered; OK is mapped to No and
                // anything else to Cancel, so the checks below handle both dialogs alike.
                bool connect = InvokeOnMainThreadWithResult(() => CustomMessageBox.ShowOKCancel(
                    Application.Current.MainWindow,
                    promptText,
                    Strings.SmartCountryDatabaseMissingTitle,
                    okButtonText: Strings.SmartCountryDatabaseMissingConnectAnywayButtonText,
                    cancelButtonText: null, icon: MessageBoxImage.Warning) == MessageBoxResult.OK);
                choice = connect ? MessageBoxResult.No : MessageBoxResult.Cancel;
            }

            if (choice == MessageBoxResult.Cancel)
            {
                return false;
            }

            // The hasDownloadable check ensures update and its URL are non-null before the
            // download uses them.
            if (choice == MessageBoxResult.Yes && hasDownloadable)
            {
                try
                {
                    await SmartCountryDatabaseDownloader.DownloadAndStageAsync(update.Url, "geo-all.mmdb");
                    // The new version is committed only after the download and staging finished
                    // without an exception.
                    SettingsManager.CommitGeoAllDatabaseVersion(update.Version, true);
                }
                catch (Exception ex)
                {
                    ExceptionManager.CaptureException(ex);
                    // On a failed download the user still chooses: OK connects without the new
                    // database, anything else cancels.
                    bool connectAnyway = InvokeOnMainThreadWithResult(() => CustomMessageBox.ShowOKCancel(
                        Application.Current.MainWindow,
                        Strings.SmartCountryDatabaseDownloadFailedText,
                        Strings.SmartCountryDatabaseMissingTitle,
                        null, null, MessageBoxImage.Exclamation) == MessageBoxResult.OK);
                    if (!connectAnyway)
                        return false;
                }
            }

            // Reached for "connect anyway", a finished download, and a failed download the user
            // chose to ignore.
            return true;
        }

        /// <summary>
        /// Compares the smart-routing configuration applied by the core (carried in
        /// the start result) with what this connect sent. On a mismatch the user
        /// decides: stay connected, or drop the possibly half-applied tunnel.
        /// </summary>
        private static async Task<bool> VerifyAppliedSmartRouting(List<string> smartCountries, bool smartDomainSuffixEnabled)
        {
            // Both values come from the start result that ConnectionManager stored.
            var appliedCountries = ConnectionManager.SmartCountriesApplied;
            var appliedSuffix = ConnectionManager.SmartDomainSuffixEnabledApplied;

            // When the service reports no countries, its list is taken as just "cn". The set
            // ignores case and duplicates. Example: sent ["cn","ir"], service reports nothing, so
            // {"cn"} differs and this is a mismatch.
            bool countriesMismatch =
                !new HashSet<string>(appliedCountries ?? new[] { "cn" }, StringComparer.OrdinalIgnoreCase)
                    .SetEquals(smartCountries);
            // A missing suffix report counts as "disabled", so it is a mismatch only when this
            // connect enabled the suffix rules.
            bool domainSuffixMismatch =
                appliedSuffix.HasValue ? appliedSuffix.Value != smartDomainSuffixEnabled : !smartDomainSuffixEnabled;

            if (!countriesMismatch && !domainSuffixMismatch)
            {
                return true;
            }

            // The message shows both lists when the service reported its countries, and only the
            // requested list when it did not.
            string appliedText = appliedCountries == null
                ? string.Format(Strings.SmartCountryAppliedMismatchUnknownText, FormatCountryList(smartCountries))
                : string.Format(Strings.SmartCountryAppliedMismatchWarningText, FormatCountryList(smartCountries), FormatCountryList(appliedCountries));
            // When only the domain-suffix flag differs, the country text is replaced with the
            // suffix-specific message.
            if (!countriesMismatch)
                appliedText = Strings.SmartCountryAppliedSuffixMismatchText;
            // Yes drops the connection; No or any other result keeps the tunnel running and
            // returns true.
            bool dropTheConnection = InvokeOnMainThreadWithResult(() => CustomMessageBox.ShowYesNo(
                appliedText,
                Strings.SmartCountryAppliedMismatchWarningTitle,
                yesButtonText: Strings.SmartCountryAppliedMismatchDisconnectButtonText,
                noButtonText: Strings.SmartCountryAppliedMismatchStayConnectedButtonText,
                icon: MessageBoxImage.Warning)) == MessageBoxResult.Yes;

            if (dropTheConnection)
            {
                try
                {
                    // A stop that returns false or throws is only logged; the method still returns
                    // false because the user rejected the connection.
                    if (!await ConnectionManager.StopConnection())
                        Logger.Warn("Disconnect after rejected smart routing did not stop the tunnel");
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
        /// Returns true only when an elevated service start or install was launched after the user
        /// agreed. Every other path returns false, and the caller then goes on without waiting.
        /// </summary>
        private static bool ValidateLocalServiceIsOkAndRetryAfterDelay()
        {
            bool isServiceInstalled = ConnectionManager.LocalServiceManager.IsLocalServiceInstalled();
            bool localServiceExists = ConnectionManager.LocalServiceManager.IsLocalServiceFileExists();
            bool canStart = ConnectionManager.LocalServiceManager.CanStartLocalService();
            Logger.Info($"Local service probe: files_exist={localServiceExists} installed={isServiceInstalled} can_start={canStart}");
            // Installed but not startable gives no prompt at all and falls through to the final
            // return false.
            if (isServiceInstalled)
            {
                if (canStart && InvokeOnMainThreadWithResult(() => CustomMessageBox.ShowOKCancel(Application.Current.MainWindow, PrepareBrandedString(Strings.LocalServiceIsNotRunningErrorDialogText),
                        Strings.CommonUserActionRequiredErrorDialogHeaderTitle, Strings.ServiceDialogStartServiceButtonText,
                        null, MessageBoxImage.Exclamation, true)) == MessageBoxResult.OK)
                {
                    // Start-service runs as an elevated app command. A declined elevation prompt
                    // or a failed launch logs a warning and reaches the final return false.
                    if (AppUtil.ExecuteAppCommandWithAdminRights("start-service"))
                    {
                        Logger.Info("Service start (elevated) launched after user prompt");
                        return true;
                    }
                    Logger.Warn("Service start (elevated) declined or failed to launch");
                }
                else if (canStart)
                {
                    // Reached when the service can start but the prompt returned anything other
                    // than OK.
                    Logger.Info("User cancelled service-start prompt");
                    return false;
                }
            }
            else if (localServiceExists)
            {
                // Service files exist but the service is not installed: the user is offered an
                // elevated install.
                if (InvokeOnMainThreadWithResult(() => CustomMessageBox.ShowOKCancel(Application.Current.MainWindow, PrepareBrandedString(Strings.LocalServiceIsNotInstalledErrorDialogText),
                        Strings.CommonUserActionRequiredErrorDialogHeaderTitle, Strings.ServiceDialogInstallServiceButtonText,
                        null, MessageBoxImage.Exclamation, true)) == MessageBoxResult.OK)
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
                // Neither the service nor its files exist. Nothing can be done from here, so only
                // an error dialog is shown.
                Logger.Error("Local service files missing — cannot start service");
                InvokeOnMainThread(() => CustomMessageBox.ShowOK(System.Windows.Application.Current.MainWindow,
                    PrepareBrandedString(Strings.LocalServiceFilesAreMissingErrorDialogText),
                    Strings.CommonErrorDialogHeaderTitle, null, MessageBoxImage.Hand));
                return false;
            }

            return false;
        }

        /// <summary>
        /// A null or unknown code falls to the discard arm and shows the generic start-failure
        /// text.
        /// </summary>
        private static void ShowStartErrorDialog(string errorCode)
        {
            string message = errorCode switch
            {
                "dns_port_in_use" => Strings.StartErrorDnsPortInUse,
                "socks_port_in_use" => Strings.StartErrorSocksPortInUse,
                "invalid_dns_server" => Strings.StartErrorInvalidDnsServer,
                "invalid_node_address" => Strings.StartErrorInvalidNodeAddress,
                "os_recovery_pending" => Strings.StartErrorOsRecoveryPending,
                "service_unreachable" => Strings.StartErrorServiceUnreachable,
                _ => Strings.MainScreenFailedToStartConnection,
            };

            InvokeOnMainThread(() => CustomMessageBox.ShowOK(
                Application.Current.MainWindow,
                message,
                Strings.CommonErrorDialogHeaderTitle,
                null, MessageBoxImage.Hand));
        }

        /// <summary>
        /// Returns true once a stop was tried, even if it threw; false only when another connect or
        /// stop is in progress or nothing is connected.
        /// </summary>
        public static async Task<bool> StopConnection()
        {
            if (IsConnecting)
            {
                return false;
            }

            if (!ConnectionManager.IsConnected)
            {
                return false;
            }

            // Shares the flag with StartConnection, so no connect can begin while this stop is
            // running.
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

        /// <summary>
        /// Switches to the unauthenticated state.
        /// </summary>
        public static async Task Logout()
        {
            // Before Init finishes, the managers may be null, so nothing is reset.
            if (IsInitialized)
            {
                // First, so any in-flight connect stops at its next await check.
                Interlocked.Increment(ref accountSession);
                // The null-conditional calls skip a manager that is missing; ConnectionManager is
                // used directly.
                AccountManager?.Reset();
                SettingsManager?.Reset();
                await ConnectionManager.Reset();
            }
        }

        /// <summary>
        /// Runs on the UI thread and blocks the caller until the box is closed, because
        /// InvokeOnMainThread calls the dispatcher synchronously.
        /// </summary>
        public static void ShowSuccessDialog(string message)
        {
            InvokeOnMainThread(() =>
            {
                MessageBox.Show(Application.Current.MainWindow, message);
            });
        }

        /// <summary>
        /// The optional callback runs on the UI thread only after the modal box is closed.
        /// </summary>
        private static void ShowOkMessageBox(string message, string title, MessageBoxImage image, Action after = null)
        {
            InvokeOnMainThread(
                () =>
                {
                    MessageBox.Show(Application.Current.MainWindow, message, title, MessageBoxButton.OK, image);
                    after?.Invoke();
                });
        }

        public static void ShowDialog(string title, string message, Action action)
        {
            ShowOkMessageBox(message, title, MessageBoxImage.Asterisk, action);
        }

        public static void ShowErrorDialog(string message)
        {
            ShowOkMessageBox(message, Strings.CommonErrorDialogHeaderTitle, MessageBoxImage.Hand);
        }

        public static void ShowUnexpectedErrorDialog(string message)
        {
            ShowOkMessageBox(message, Strings.CommonErrorDialogUnexpectedErrorText, MessageBoxImage.Hand);
        }

        /// <summary>
        /// Dispatcher.Invoke runs the callback synchronously on the UI thread. Exceptions from the
        /// callback are swallowed, and with no application or dispatcher nothing runs.
        /// </summary>
        public static void InvokeOnMainThread(Action callback)
        {
            var application = Application.Current;
            if (application?.Dispatcher != null)
            {
                try
                {
                    application.Dispatcher.Invoke(() => { callback(); });
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns default(T) when there is no dispatcher or the callback throws. For
        /// MessageBoxResult that is None and for bool it is false, which the callers above read as
        /// a refusal.
        /// </summary>
        public static T InvokeOnMainThreadWithResult<T>(Func<T> callback)
        {
            var application = Application.Current;
            if (application?.Dispatcher != null)
            {
                try
                {
                    return application.Dispatcher.Invoke(() => { return callback(); });
                }
                catch
                {
                }
            }

            return default;
        }

        /// <summary>
        /// true when the URL is a plain web URL (http/https scheme). Guards
        /// Process.Start calls fed with URLs from remote data (server notices):
        /// ShellExecute handles arbitrary schemes, which must never be usable
        /// as an execution primitive in a privacy-critical VPN client.
        /// </summary>
        public static bool IsWebUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) &&
                   (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// A null, empty or non-http(s) URL is refused before any process is started.
        /// </summary>
        public static bool OpenWebPageUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }

            if (!IsWebUrl(url))
            {
                Logger.Warn("Refusing to open a non-web URL");
                return false;
            }

            // Parsing cannot fail here because IsWebUrl already accepted the URL; only the host is
            // kept for error reports, not the full address.
            string urlHost = new Uri(url).Host;
            try
            {
                // Shell execution opens the URL in the default browser.
                Process.Start(new ProcessStartInfo()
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
                    // If the shell launch throws, explorer.exe is tried with the same URL as a
                    // second way to open it.
                    Process.Start("explorer.exe", url);

                    return true;
                }
                catch (Exception ex2)
                {
                    // Both exceptions are reported only when the fallback also fails, each tagged
                    // with the host and the second one marked as the fallback.
                    ExceptionManager.CaptureExceptionWithExtraData(ex1, new { host = urlHost });
                    ExceptionManager.CaptureExceptionWithExtraData(ex2, new { host = urlHost, fallback = true });
                }
            }

            return false;
        }
    }
}
