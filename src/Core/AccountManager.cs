/*
 * Holds the signed-in session: the access and refresh tokens, the account record and any app
 * update notice, mirrored into SettingsManager so the constructor can restore them. Login, token
 * login and registration fetch account data through APIServer first, and only then store tokens
 * and account, set the Sentry user and start a ten-minute background refresh timer. Restore and
 * refresh capture a session counter before awaiting, and drop their result if a login,
 * registration or Reset changed it meanwhile. Both events are raised only through
 * VPNApp.InvokeOnMainThread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ralmelix.Core
{
    // Note that accessing MainWindow and its child classes must be done on the main thread
    // which means that it must be accessed using VPNApp.InvokeOnMainThread
    public class AccountManager
    {
        /// <summary>
        /// Raised on the main thread with the new value when the Account setter receives a value
        /// unequal to the current one, including null from Reset.
        /// </summary>
        public event AccountChanged? AccountChanged;

        /// <summary>
        /// Raised each time AppUpdateData is set to data that HasAppUpdate accepts, with no check
        /// for a change, so every refresh that returns the same pending update raises it again.
        /// </summary>
        public event NewVersionAvailable? NewVersionAvailable;

        private const int AccountCheckIntervalInMinutes = 10;

        /// <summary>
        /// Build number of the running app, compared with ForBuildsLowerThan in HasAppUpdate.
        /// </summary>
        private int AppBuild { get; set; }

        private Ralmelix.API.AppUpdateData? appUpdateData;

        private Ralmelix.API.Account? account;

        /// <summary>
        /// A System.Timers.Timer fires on a thread-pool thread, which is why its handler posts the
        /// refresh to the main thread. It is started by StartMonitoringAccount and stopped only by
        /// Reset.
        /// </summary>
        private System.Timers.Timer AccountCheckTimer = new System.Timers.Timer();
        
        private SettingsManager SettingsManager { get; set; }

        public Ralmelix.API.AuthData? AuthData { get; private set; }

        public Ralmelix.API.AppUpdateData? AppUpdateData
        {
            get => appUpdateData;
            // Null data, or data for builds at or below AppBuild, is stored without raising
            // NewVersionAvailable.
            set 
            {
                appUpdateData = value;

                if (HasAppUpdate())
                {
                    VPNApp.InvokeOnMainThread(() =>
                    {
                        NewVersionAvailable?.Invoke(value);
                    });
                }
            }
        }

        /// <summary>
        /// The comparison is strict. With AppBuild 120, ForBuildsLowerThan 121 reports an update
        /// and 120 does not. Null update data never reports one.
        /// </summary>
        public bool HasAppUpdate()
        {
            return appUpdateData != null && AppBuild < appUpdateData.ForBuildsLowerThan;
        }

        public Ralmelix.API.Account? Account
        {
            get => account;
            set
            {
                // Assigning a value equal to the current one stores nothing and raises no event.
                if (account != value)
                {
                    account = value;

                    VPNApp.InvokeOnMainThread(() =>
                    {
                        AccountChanged?.Invoke(value);
                    });
                }
            }
        }

        /// <summary>
        /// Only checks that a token is held, not that the server still accepts it.
        /// ChangeMyPassword, Purchase, Connect and GenerateUrl read AuthData.AccessToken without
        /// this check, so they may only be called while authenticated.
        /// </summary>
        public bool IsAuthenticated => AuthData != null && !string.IsNullOrEmpty(AuthData.AccessToken);

        /// <summary>
        /// Set for the duration of RefreshAccount so an overlapping timer tick returns at once
        /// instead of starting a second fetch.
        /// </summary>
        private bool IsUpdatingAccount;

        // incremented whenever an authenticated operation begins; used to discard stale
        // background refreshes that could otherwise overwrite a newly logged-in session
        private int sessionId;

        /// <summary>
        /// Restores a previous session from SettingsManager without contacting the server; the
        /// timer is configured here but not started until a login or TryToLogIntoAccount succeeds.
        /// </summary>
        public AccountManager(int appBuild, SettingsManager settingsManager)
        {
            AppBuild = appBuild;
            SettingsManager = settingsManager;

            // 1000 * 60 * 10 = 600000 ms, so one refresh every ten minutes.
            AccountCheckTimer.Interval = 1000 * 60 * AccountCheckIntervalInMinutes;
            AccountCheckTimer.Elapsed += AccountCheckTimer_Elapsed;

            string accessToken = settingsManager.AccessToken;
            string refreshToken = settingsManager.RefreshToken;

            // Both tokens must be non-empty; with either missing, AuthData and Account stay null
            // and IsAuthenticated is false.
            if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(refreshToken)) return;

            AuthData = new API.AuthData()
            {
                AccessToken = accessToken,
                RefreshToken = refreshToken,
            };

            // The saved account is shown until TryToLogIntoAccount or a refresh replaces it with
            // server data.
            Account = settingsManager.Account;
        }

        /// <summary>
        /// Runs on a timer thread, so the refresh is posted to the main thread, keeping account
        /// state and events on one thread.
        /// </summary>
        private void AccountCheckTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            VPNApp.InvokeOnMainThread(() =>
            {
                CheckAccountExpiration();
            });
        }

        /// <summary>
        /// Checks the restored tokens by fetching account data. Returns false when not
        /// authenticated, when the fetch yields null, or when the session changed while it awaited.
        /// </summary>
        public async Task<bool> TryToLogIntoAccount()
        {
            if (!IsAuthenticated) return false;

            var session = sessionId;

            var accountData = await Ralmelix.API.APIServer.GetAccountData(AuthData.AccessToken);

            // Example: sessionId 4 is captured, the user logs in meanwhile and makes it 5, so 4 !=
            // 5 and the older response is discarded.
            if (accountData != null && session == sessionId)
            {
                SettingsManager.Account = accountData.Account;

                Account = accountData.Account;

                AppUpdateData = accountData.AppUpdateData;

                // Background refresh begins only after this success; a failed restore leaves the
                // timer off.
                StartMonitoringAccount();

                // Sentry user.id is the unique identifier, not the email.
                Sentry.SentrySdk.ConfigureScope(scope =>
                {
                    scope.User = new Sentry.SentryUser
                    {
                        Id = SettingsManager.UniqueIdentifier,
                        Email = accountData.Account.Email
                    };
                });

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false on a null response or one without data; otherwise returns the result of
        /// ProcessAuthData.
        /// </summary>
        public async Task<bool> Login(string email, string password)
        {
            var loginData = await Ralmelix.API.APIServer.Login(email, password);

            if (loginData == null || !loginData.HasData) return false;

            return await ProcessAuthData(loginData.AuthData);
        }

        /// <summary>
        /// Cancellation is checked only after each await completes: the request is not aborted, but
        /// a cancelled attempt stores nothing.
        /// </summary>
        public async Task<bool> LoginWithToken(string token, CancellationToken cancellation = default)
        {
            var loginData = await Ralmelix.API.APIServer.LoginWithToken(token);

            if (loginData == null || !loginData.HasData || cancellation.IsCancellationRequested) return false;

            var authData = new API.AuthData()
            {
                AccessToken = loginData.AuthData.AccessToken,
                RefreshToken = loginData.AuthData.RefreshToken,
            };

            return await ProcessAuthData(authData, cancellation);
        }

        /// <summary>
        /// Tokens are validated and account data fetched before any state changes, so a failure or
        /// cancellation leaves the current session untouched.
        /// </summary>
        private async Task<bool> ProcessAuthData(Ralmelix.API.AuthData? authData, CancellationToken cancellation = default)
        {
            if (authData == null || !authData.IsValid()) return false;

            var accountData = await Ralmelix.API.APIServer.GetAccountData(authData.AccessToken);

            if (accountData == null || cancellation.IsCancellationRequested) return false;

            // Incremented only once the new session is accepted, which invalidates refreshes still
            // awaiting with the previous token.
            sessionId++;
            AuthData = authData;

            SettingsManager.AccessToken = authData.AccessToken;
            SettingsManager.RefreshToken = authData.RefreshToken;

            Account = accountData.Account;

            AppUpdateData = accountData.AppUpdateData;

            SettingsManager.Account = accountData.Account;

            StartMonitoringAccount();

            // Sentry user.id is the unique identifier, not the email.
            Sentry.SentrySdk.ConfigureScope(scope =>
            {
                scope.User = new Sentry.SentryUser
                {
                    Id = SettingsManager.UniqueIdentifier,
                    Email = accountData.Account.Email
                };
            });

            return true;
        }

        /// <summary>
        /// Stores tokens obtained elsewhere, without fetching the account, changing sessionId or
        /// starting the timer.
        /// </summary>
        public void SaveConnectAuthData(Ralmelix.API.AuthData? authData)
        {
            if (authData == null || !authData.IsValid()) return;

            AuthData = authData;

            SettingsManager.AccessToken = authData.AccessToken;
            SettingsManager.RefreshToken = authData.RefreshToken;
        }

        public async Task<bool> SendRegistrationCode(string email)
        {
            return await Ralmelix.API.APIServer.SendRegistrationCode(email);
        }

        public async Task<bool> SendPasswordResetCode(string email)
        {
            return await Ralmelix.API.APIServer.SendPasswordResetCode(email);
        }

        public async Task<Ralmelix.API.GenerateLoginTokenMethodData?> GenerateLoginToken()
        {
            return await Ralmelix.API.APIServer.GenerateLoginToken();
        }
        
        /// <summary>
        /// Returns the stored identifier if it has one; otherwise creates a GUID once and persists
        /// it, so later calls and the Sentry user id reuse it.
        /// </summary>
        public string GenerateOrRecoverUniqueIdentifier()
        {
            string? identifier = SettingsManager.UniqueIdentifier;

            if (!string.IsNullOrEmpty(identifier))
            {
                return identifier;
            }

            identifier = Guid.NewGuid().ToString();

            SettingsManager.UniqueIdentifier = identifier;

            return identifier;
        }
        
        public async Task<bool> Register(string email, string password, string code)
        {
            // The identifier is sent with registration and created first if this install has none.
            var createData = await Ralmelix.API.APIServer.Register(GenerateOrRecoverUniqueIdentifier(), email, password, code);

            // Needs a successful response carrying tokens, and the account fetch with the new
            // access token must also succeed, before anything is stored.
            if (createData != null && createData.AuthData != null && createData.IsSuccess)
            {
                var accountData = await Ralmelix.API.APIServer.GetAccountData(createData.AuthData.AccessToken);

                if (accountData != null && accountData.IsSuccess)
                {
                    // A new session, so a refresh still awaiting with the old token drops its result.
                    sessionId++;
                    AuthData = createData.AuthData;

                    SettingsManager.AccessToken = AuthData.AccessToken;
                    SettingsManager.RefreshToken = AuthData.RefreshToken;

                    // Assigns Account first, raising AccountChanged, then persists the same value.
                    SettingsManager.Account = Account = accountData.Account;

                    StartMonitoringAccount();

                    // Sentry user.id is the unique identifier, not the email.
                    Sentry.SentrySdk.ConfigureScope(scope =>
                    {
                        scope.User = new Sentry.SentryUser
                        {
                            Id = SettingsManager.UniqueIdentifier,
                            Email = accountData.Account.Email
                        };
                    });

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true once the server accepts the binding, even if the follow-up account fetch
        /// fails. In that case the local account, if any, is patched with the lower-cased email and
        /// saved instead.
        /// </summary>
        public async Task<bool> BindEmail(string email, string code)
        {
            if (!IsAuthenticated) return false;

            if (!await Ralmelix.API.APIServer.BindAccountEmail(AuthData.AccessToken, email, code)) return false;

            var accountData = await Ralmelix.API.APIServer.GetAccountData(AuthData.AccessToken);
            if (accountData != null && accountData.IsSuccess && accountData.Account != null)
            {
                SettingsManager.Account = Account = accountData.Account;
            }
            else if (Account != null)
            {
                Account.Email = email.ToLower();
                SettingsManager.Account = Account;
            }

            return true;
        }

        /// <summary>
        /// Same pattern as BindEmail, but a thrown fetch also falls back. The fallback marks the
        /// local account as no longer able to bind a referrer.
        /// </summary>
        public async Task<bool> BindReferralCode(string code)
        {
            if (!IsAuthenticated) return false;

            if (!await Ralmelix.API.APIServer.BindReferralCode(AuthData.AccessToken, code)) return false;

            try
            {
                var accountData = await Ralmelix.API.APIServer.GetAccountData(AuthData.AccessToken);
                if (accountData != null && accountData.IsSuccess && accountData.Account != null)
                {
                    SettingsManager.Account = Account = accountData.Account;
                    return true;
                }
            }
            catch (Exception)
            {
                // Fall back to local state mutation below.
            }

            if (Account != null)
            {
                Account.canBindReferrer = false;
                SettingsManager.Account = Account;
            }
            return true;
        }

        public async Task<Ralmelix.API.BindReferrerScreenConfigData?> GetBindReferrerScreenConfig()
        {
            // No access token is required.
            return await Ralmelix.API.APIServer.GetBindReferrerScreenConfig();
        }

        public async Task<bool> CheckChangePasswordCode(string email, string code)
        {
            // The code is checked when the new password is submitted.
            return true;
        }

        public async Task<bool> ChangePassword(string email, string code, string password)
        {
            return await Ralmelix.API.APIServer.ChangePassword(email, code, password);
        }

        public async Task<bool> ChangeMyPassword(string password)
        {
            return await Ralmelix.API.APIServer.ChangeMyPassword(AuthData.AccessToken, password);
        }

        public async Task<Ralmelix.API.PaymentData?> Purchase(Ralmelix.API.PaymentPlan plan, Ralmelix.API.PaymentMethod method)
        {
            return await Ralmelix.API.APIServer.Purchase(AuthData.AccessToken, plan, method);
        }

        public async Task<Ralmelix.API.ConnectMethodData?> Connect(string deviceUid, string deviceName, string nodeIDName, bool isEnhancedMode)
        {
            return await Ralmelix.API.APIServer.Connect(AuthData.AccessToken, deviceUid, deviceName, nodeIDName, isEnhancedMode);
        }

        /// <summary>
        /// No refresh runs immediately; the first one comes one full interval later.
        /// </summary>
        private void StartMonitoringAccount()
        {
            AccountCheckTimer.Enabled = true;
            AccountCheckTimer.Start();
        }

        /// <summary>
        /// Declared async void so it can be called from the posted lambda; fetch exceptions are
        /// caught inside RefreshAccount.
        /// </summary>
        private async void CheckAccountExpiration()
        {
            await RefreshAccount(Ralmelix.API.APIServer.GetAccountData);
        }

        /// <summary>
        /// Takes the fetch as a parameter; the timer passes APIServer.GetAccountData. Returns at
        /// once when a refresh is already running or no session exists.
        /// </summary>
        private async Task RefreshAccount(Func<string, Task<Ralmelix.API.AccountMethodData?>> getAccountData)
        {
            if (IsUpdatingAccount || !IsAuthenticated) return;

            IsUpdatingAccount = true;
            var session = sessionId;

            try
            {
                var accountData = await getAccountData(AuthData.AccessToken);

                if (accountData != null && session == sessionId)
                {
                    SettingsManager.Account = accountData.Account;

                    Account = accountData.Account;

                    AppUpdateData = accountData.AppUpdateData;
                }
            }
            catch (Exception)
            {
                // Transient background-refresh failure; next timer tick retries.
                // Swallow explicitly to keep the timer loop alive.
            }
            finally
            {
                // Cleared in finally, so a failed fetch never blocks refreshes on later ticks.
                IsUpdatingAccount = false;
            }
        }

        private void StopMonitoringAccount()
        {
            AccountCheckTimer.Enabled = false;
            AccountCheckTimer.Stop();
        }

        /// <summary>
        /// Clears the in-memory session and stops the timer; this method does not touch
        /// SettingsManager.
        /// </summary>
        public void Reset()
        {
            // Bumped first so any fetch still in flight discards its result instead of restoring
            // the session being cleared.
            sessionId++;
            AuthData = null;
            Account = null;
            StopMonitoringAccount();
        }

        public async Task<string> GenerateUrl(Ralmelix.API.APIServer.UrlKind kind)
        {
            return await Ralmelix.API.APIServer.GenerateUrl(AuthData.AccessToken, kind);
        }

        /// <summary>
        /// Passes a null token when signed out and turns any exception into null, so callers see a
        /// single failure value.
        /// </summary>
        public async Task<Ralmelix.API.AppUpdatesWithFilesMethodData?> GetAppUpdateWithFiles()
        {
            try
            {
                return await Ralmelix.API.APIServer.GetAppUpdateWithFiles(AuthData?.AccessToken);
            }
            catch (Exception) { return null; }
        }
    }
}
