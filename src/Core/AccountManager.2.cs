/*
 * Holds the signed-in session: the access and refresh tokens, the account and any pending app
 * update, and keeps them in SettingsManager so a later start can restore them. Every sign-in path
 * (Login, LoginWithToken, Register and TryToLogIntoAccount with restored tokens) fetches the
 * account through APIServer.GetAccountData before storing it and starting a ten-minute refresh
 * timer. The timer hops to the main thread and calls RefreshAccount. The sessionId counter is
 * captured before each awaited fetch; when Reset or a new login has bumped it, the late result is
 * thrown away. Property setters raise AccountChanged and NewVersionAvailable on the main thread.
 */
using Sentry;
using Ralmelix.API;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ralmelix.Core
{
    /// <summary>
    /// Raised on the main thread by the Account setter with the new value, which is null after
    /// Reset.
    /// </summary>
    public delegate void AccountChanged(Account account);
    /// <summary>
    /// Raised on the main thread when the assigned update data targets a build above this one.
    /// </summary>
    public delegate void NewVersionAvailable(AppUpdateData appUpdateData);

    public class AccountManager
    {
        public event AccountChanged AccountChanged;
        public event NewVersionAvailable NewVersionAvailable;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a pool thread, which is why
        /// AccountCheckTimer_Elapsed marshals to the main thread.
        /// </summary>
        private System.Timers.Timer AccountCheckTimer = new System.Timers.Timer();
        private const int AccountCheckIntervalInMinutes = 10;

        private int AppBuild { get; set; }
        private SettingsManager SettingsManager { get; set; }

        public AuthData AuthData { get; private set; }

        private AppUpdateData appUpdateData;
        /// <summary>
        /// The setter has no equality check, so each refresh that returns a still-applicable update
        /// raises NewVersionAvailable again, about every ten minutes.
        /// </summary>
        public AppUpdateData AppUpdateData
        {
            set
            {
                appUpdateData = value;
                if (HasAppUpdate())
                {
                    VPNApp.InvokeOnMainThread(() =>
                    {
                        this.NewVersionAvailable?.Invoke(value);
                    });
                }
            }
            get
            {
                return appUpdateData;
            }
        }

        public bool HasAppUpdate()
        {
            // The update applies only when this build is strictly below the threshold. For
            // example, build 120 with ForBuildsLowerThan 121 gets it, but build 121 does not.
            return appUpdateData != null && this.AppBuild < appUpdateData.ForBuildsLowerThan;
        }

        private Account account;
        /// <summary>
        /// Raises AccountChanged only when the new value differs from the stored one by !=. The
        /// handler gets the captured value, not whatever the field holds when the main thread runs
        /// it.
        /// </summary>
        public Account Account
        {
            set
            {
                if (account != value)
                {
                    account = value;
                    VPNApp.InvokeOnMainThread(() =>
                    {
                        this.AccountChanged?.Invoke(value);
                    });
                }
            }
            get
            {
                return account;
            }
        }

        /// <summary>
        /// Only a non-empty access token counts here; the refresh token is not checked.
        /// </summary>
        public bool IsAuthenticated
        {
            get
            {
                return AuthData != null && !String.IsNullOrEmpty(AuthData.AccessToken);
            }
        }

        /// <summary>
        /// Restores the session from saved tokens without calling the server. If either token is
        /// missing, AuthData stays null and the account is not loaded. The timer is set up but not
        /// started; a later sign-in or TryToLogIntoAccount starts it.
        /// </summary>
        public AccountManager(int appBuild, SettingsManager settingsManager)
        {
            this.AppBuild = appBuild;
            this.SettingsManager = settingsManager;

            // 10 × 60 × 1000 = 600000 ms.
            AccountCheckTimer.Interval = AccountCheckIntervalInMinutes * 60 * 1000;
            AccountCheckTimer.Elapsed += AccountCheckTimer_Elapsed;


            var accessToken = settingsManager.AccessToken;
            var refreshToken = settingsManager.RefreshToken;
            if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(refreshToken))
            {
                return;
            }
            this.AuthData = new AuthData()
            {
                AccessToken = accessToken,
                RefreshToken = refreshToken
            };
            this.Account = settingsManager.Account;
        }

        /// <summary>
        /// Runs CheckAccountExpiration on the main thread, so refreshes and the property setters
        /// never run on the timer's thread.
        /// </summary>
        private void AccountCheckTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Ralmelix.VPNApp.InvokeOnMainThread(() =>
            {
                CheckAccountExpiration();
            });
        }

        /// <summary>
        /// Checks the restored tokens against the server. It returns false when there is no token,
        /// no reply, or the session changed while the fetch was awaited; otherwise it stores the
        /// account and update data and starts monitoring.
        /// </summary>
        public async Task<bool> TryToLogIntoAccount()
        {
            if (!IsAuthenticated)
            {
                return false;
            }
            // If Reset or ProcessAuthData runs during the await, sessionId moves on and the reply
            // below is ignored.
            var session = sessionId;
            var accountData = await APIServer.GetAccountData(AuthData.AccessToken);
            if (accountData != null && session == sessionId)
            {
                this.SettingsManager.Account = accountData.Account;
                this.Account = accountData.Account;
                this.AppUpdateData = accountData.AppUpdateData;
                StartMonitoringAccount();
                Sentry.SentrySdk.ConfigureScope(scope =>
                {
                    scope.User = new Sentry.SentryUser { Id = this.SettingsManager.UniqueIdentifier, Email = accountData.Account.Email };
                });
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false for a null reply or one without data; otherwise ProcessAuthData checks the
        /// tokens and loads the account.
        /// </summary>
        public async Task<bool> Login(string email, string password)
        {
            var loginData = await APIServer.Login(email, password);
            if (loginData == null || !loginData.HasData)
            {
                return false;
            }
            return await ProcessAuthData(loginData.AuthData);
        }

        /// <summary>
        /// The cancellation token is tested only after the server replies and is not passed to
        /// APIServer.LoginWithToken. A cancelled call can still reach the server but stores
        /// nothing.
        /// </summary>
        public async Task<bool> LoginWithToken(string token, CancellationToken cancellation = default(CancellationToken))
        {
            var loginData = await APIServer.LoginWithToken(token);
            if (loginData == null || !loginData.HasData || cancellation.IsCancellationRequested)
            {
                return false;
            }
            var authData = new AuthData()
            {
                AccessToken = loginData.AuthData.AccessToken,
                RefreshToken = loginData.AuthData.RefreshToken
            };
            return await ProcessAuthData(authData, cancellation);
        }

		/// <summary>
		/// Shared by Login and LoginWithToken. It stores nothing until the account fetch succeeds,
		/// then bumps sessionId before committing, so any refresh or TryToLogIntoAccount still
		/// awaiting with the old session drops its result.
		/// </summary>
		private async Task<bool> ProcessAuthData(AuthData authData, CancellationToken cancellation = default(CancellationToken))
		{
			if (authData == null || !authData.IsValid())
			{
				return false;
			}
            var accountData = await APIServer.GetAccountData(authData.AccessToken);
            if (accountData == null || cancellation.IsCancellationRequested)
            {
                return false;
            }
			// Must come before the assignments below so stale in-flight results from the previous
			// session are discarded.
			this.sessionId++;
			this.AuthData = authData;
			this.SettingsManager.AccessToken = authData.AccessToken;
			this.SettingsManager.RefreshToken = authData.RefreshToken;
			this.Account = accountData.Account;
			this.AppUpdateData = accountData.AppUpdateData;
			this.SettingsManager.Account = accountData.Account;
			this.StartMonitoringAccount();
			Sentry.SentrySdk.ConfigureScope(scope =>
			{
				scope.User = new Sentry.SentryUser { Id = this.SettingsManager.UniqueIdentifier, Email = accountData.Account.Email };
			});
			return true;
		}

        /// <summary>
        /// Saves (but does NOT validate) the access/refresh token the service returns on connect
        /// so a later startup can resume an authenticated session. Unlike ProcessAuthData, this
        /// does not round-trip the account via APIServer.GetAccountData; TryToLogIntoAccount
        /// validates the token later.
        /// </summary>
        public void SaveConnectAuthData(AuthData authData)
        {
            if (authData == null || !authData.IsValid())
            {
                return;
            }
            // Unlike ProcessAuthData, this neither bumps sessionId nor starts the refresh timer.
            this.AuthData = authData;
            this.SettingsManager.AccessToken = authData.AccessToken;
            this.SettingsManager.RefreshToken = authData.RefreshToken;
        }

        public async Task<bool> SendRegistrationCode(string email)
        {
            return await APIServer.SendRegistrationCode(email);
        }

        public async Task<bool> SendPasswordResetCode(string email)
        {
            return await APIServer.SendPasswordResetCode(email);
        }

        public async Task<GenerateLoginTokenMethodData> GenerateLoginToken()
        {
            return await APIServer.GenerateLoginToken();
        }

        /// <summary>
        /// Returns the saved identifier, or creates a GUID and saves it. This value is also the
        /// Sentry user Id set after every sign-in.
        /// </summary>
        public string GenerateOrRecoverUniqueIdentifier()
        {
            var identifier = this.SettingsManager.UniqueIdentifier;
            if (!string.IsNullOrEmpty(identifier))
            {
                return identifier;
            }
            identifier = System.Guid.NewGuid().ToString();
            this.SettingsManager.UniqueIdentifier = identifier;
            return identifier;
        }

        /// <summary>
        /// Stores nothing unless both the registration reply and the follow-up account fetch report
        /// IsSuccess. When the fetch fails, the new tokens are not kept, even though registration
        /// succeeded.
        /// </summary>
        public async Task<bool> Register(string email, string password, string code)
        {
            var uniqueIdentifier = GenerateOrRecoverUniqueIdentifier();
            var createData = await APIServer.Register(uniqueIdentifier, email, password, code);
            if (createData != null && (createData.AuthData != null && createData.IsSuccess))
            {
                var authData = createData.AuthData;
                var accountData = await APIServer.GetAccountData(authData.AccessToken);
                if (accountData != null && accountData.IsSuccess)
                {
                    this.AuthData = authData;
                    this.SettingsManager.AccessToken = AuthData.AccessToken;
                    this.SettingsManager.RefreshToken = AuthData.RefreshToken;
                    // The chained assignment sets Account first (which can raise AccountChanged)
                    // and then saves the same object to settings.
                    this.SettingsManager.Account = this.Account = accountData.Account;
                    this.StartMonitoringAccount();
                    Sentry.SentrySdk.ConfigureScope(scope =>
                        {
                            scope.User = new Sentry.SentryUser { Id = this.SettingsManager.UniqueIdentifier, Email = accountData.Account.Email };
                        });
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true whenever the server accepts the binding, even if the follow-up refresh
        /// fails. In that case the local account just takes the email.
        /// </summary>
        public async Task<bool> BindEmail(string email, string code)
        {
            if (!IsAuthenticated)
            {
                return false;
            }
            var ok = await APIServer.BindAccountEmail(AuthData.AccessToken, email, code);
            if (!ok)
            {
                return false;
            }
            var accountData = await APIServer.GetAccountData(AuthData.AccessToken);
            if (accountData != null && accountData.IsSuccess && accountData.Account != null)
            {
                this.SettingsManager.Account = this.Account = accountData.Account;
            }
            else if (Account != null)
            {
                Account.Email = email.ToLower();
                this.SettingsManager.Account = Account;
            }
            return true;
        }

        /// <summary>
        /// Once the server accepts the code, the method returns true. A failed or throwing refresh
        /// falls back to marking the local account as no longer able to bind a referrer.
        /// </summary>
        public async Task<bool> BindReferralCode(string code)
        {
            if (!IsAuthenticated)
            {
                return false;
            }
            var isBound = await APIServer.BindReferralCode(AuthData.AccessToken, code);
            if (!isBound)
            {
                return false;
            }
            try
            {
                var accountData = await APIServer.GetAccountData(AuthData.AccessToken);
                if (accountData != null && accountData.IsSuccess && accountData.Account != null)
                {
                    this.SettingsManager.Account = this.Account = accountData.Account;
                    return true;
                }
            }
            catch (Exception)
            {
            }
            if (Account != null)
            {
                // Keeps the UI from offering the referral binding again while the server copy is
                // not reloaded.
                Account.canBindReferrer = false;
                this.SettingsManager.Account = Account;
            }
            return true;
        }

        public async Task<BindReferrerScreenConfigData> GetBindReferrerScreenConfig()
        {
            return await APIServer.GetBindReferrerScreenConfig();
        }

        public async Task<bool> CheckChangePasswordCode(string email, string code)
        {
            return true;
        }

        public async Task<bool> ChangePassword(string email, string code, string password)
        {
            return await APIServer.ChangePassword(email, code, password);
        }

        /// <summary>
        /// The caller must be signed in: AuthData is dereferenced with no null check.
        /// </summary>
        public async Task<bool> ChangeMyPassword(string password)
        {
            return await APIServer.ChangeMyPassword(AuthData.AccessToken, password);
        }

        /// <summary>
        /// The caller must be signed in, since AuthData.AccessToken is read directly.
        /// </summary>
        public async Task<PaymentData> Purchase(PaymentPlan plan, PaymentMethod method)
        {
            return await APIServer.Purchase(AuthData.AccessToken, plan, method);
        }

        /// <summary>
        /// The caller must be signed in, since AuthData.AccessToken is read directly.
        /// </summary>
        public async Task<ConnectMethodData> Connect(string deviceUid, string deviceName, string nodeIDName, bool isEnhancedMode)
        {
            return await APIServer.Connect(AuthData.AccessToken, deviceUid, deviceName, nodeIDName, isEnhancedMode);
        }

        private void StartMonitoringAccount()
        {
            AccountCheckTimer.Enabled = true;
            AccountCheckTimer.Start();
        }

        /// <summary>
        /// async void: no caller can await it or see its exceptions, so RefreshAccount catches
        /// everything itself.
        /// </summary>
        private async void CheckAccountExpiration()
        {
            await RefreshAccount(APIServer.GetAccountData);
        }

        /// <summary>
        /// Bumped by ProcessAuthData and Reset; awaited fetches compare it to their captured copy
        /// to detect a session change.
        /// </summary>
        private int sessionId;
        /// <summary>
        /// A plain bool is enough here because the timer path always reaches RefreshAccount on the
        /// main thread.
        /// </summary>
        private bool IsUpdatingAccount = false;
        /// <summary>
        /// The fetch function is passed in. The method returns early while another refresh is in
        /// flight or nobody is signed in. Results from a session that ended during the await are
        /// dropped, and exceptions are swallowed.
        /// </summary>
        private async Task RefreshAccount(Func<string, Task<AccountMethodData>> getAccountData)
        {
            if (IsUpdatingAccount || !IsAuthenticated)
            {
                return;
            }
            IsUpdatingAccount = true;
            var session = sessionId;
            try
            {
                var accountData = await getAccountData(AuthData.AccessToken);
                if (accountData != null && session == sessionId)
                {
                    this.SettingsManager.Account = accountData.Account;
                    this.Account = accountData.Account;
                    this.AppUpdateData = accountData.AppUpdateData;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Cleared in finally so a throwing fetch does not block every later refresh.
                IsUpdatingAccount = false;
            }
        }

        private void StopMonitoringAccount()
        {
            AccountCheckTimer.Enabled = false;
            AccountCheckTimer.Stop();
        }

        /// <summary>
        /// Bumping sessionId first makes any in-flight fetch discard its reply. Setting Account to
        /// null raises AccountChanged(null). The tokens saved in SettingsManager are not cleared
        /// here.
        /// </summary>
        public void Reset()
        {
            sessionId++;
            AuthData = null;
            Account = null;
            StopMonitoringAccount();
        }

        /// <summary>
        /// The caller must be signed in, since AuthData.AccessToken is read directly.
        /// </summary>
        public async Task<string> GenerateUrl(APIServer.UrlKind kind)
        {
            return await APIServer.GenerateUrl(AuthData.AccessToken, kind);
        }

        /// <summary>
        /// Works signed out: a null AuthData passes a null token, and any exception becomes a null
        /// result.
        /// </summary>
        public async Task<AppUpdatesWithFilesMethodData> GetAppUpdateWithFiles()
        {
            try
            {
                string accessToken = this.AuthData?.AccessToken;
                return await APIServer.GetAppUpdateWithFiles(accessToken);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
