/*
 * Adapts the global account manager to the UI's account interface, turning each call's outcome
 * into a bool or a NetworkActionResult code. Login paths record the loaded account's email as
 * UserName and then run the injected post-login hook. Logout clears local secrets and runs the
 * logout hook. Registration, email binding and password reset are multi-step flows whose email,
 * password and code are kept in properties between calls, so each Begin step must come before its
 * Confirm or Perform step on the same instance. Most read-only properties read the manager's
 * current account on every access instead of caching it.
 */
using System;
using System.Threading.Tasks;
using Ralmelix.API;
using Ralmelix.Core;

namespace Ralmelix.AppLogic
{
    public /* for ui testing purposes, should be internal */ class VpnAppAccount : IAppAccount
    {
        /// <summary>
        /// Falls back in order through email, username, UID and then the locally stored UserName,
        /// and returns UserName directly when there is no account. For example, an account with an
        /// empty Email and Username "u1" displays "u1".
        /// </summary>
        public string DisplayName
        {
            get
            {
                var account = VPNApp.AccountManager?.Account;
                if (account == null)
                {
                    return UserName;
                }

                if (!string.IsNullOrEmpty(account.Email))
                {
                    return account.Email;
                }
                if (!string.IsNullOrEmpty(account.Username))
                {
                    return account.Username;
                }

                return account.UID ?? UserName;
            }
        }

        public DateTime? ExpirationDate => VPNApp.AccountManager?.Account?.ExpirationDate;
        public bool IsExpired
        {
            get
            {
                // Comparing to true makes a null manager or account, whose result is null, count
                // as not expired.
                return VPNApp.AccountManager?.Account?.IsExpired() == true;
            }
        }

        public string ReferralCode => VPNApp.AccountManager?.Account?.ReferralCode;
        /// <summary>
        /// Set only through SetCustomReferralCode and cleared by Logout; it is never read from the
        /// account manager.
        /// </summary>
        public string CustomReferralCode { get; private set; }

        /// <summary>
        /// These read the manager and account without ?., so they need a manager and a loaded
        /// account.
        /// </summary>
        public Uri ShareUri => new Uri(VPNApp.AccountManager.Account.shareAppUrl);
        public string ShareText => VPNApp.AccountManager.Account.shareAppText;

        public Uri AffiliateSystemKbUri => new Uri("https://help.example/8-%E5%90%88%E4%BC%99%E4%BA%BA%E9%A1%B9%E7%9B%AE/");

        /// <summary>
        /// Static, so every instance shares the same value.
        /// </summary>
        public static Uri SupportUri { get; private set; } = new Uri("https://help.example");

        /// <summary>
        /// Placeholder values that stand until a login, registration, email-bind or reset flow sets
        /// them.
        /// </summary>
        public string UserName { get; private set; } = "<user name not set>";
        public string Password { get; private set; } = "#INVALID_PASSWORD";
        public string VerificationCodeEmail { get; private set; } = "#INVALID_VERIFICATION_CODE_EMAIL#";
        public string VerificationCode { get; private set; } = "#INVALID_VERIFICATION_CODE#";

        /// <summary>
        /// Both callbacks come from the owner. onLoginSuccess is null-checked before use, but
        /// Logout awaits onLogout directly, so that one must be non-null.
        /// </summary>
        private Func<Task> onLoginSuccess;
        private Func<Task> onLogout;

        internal VpnAppAccount(Func<Task> onLoginSuccess, Func<Task> onLogout)
        {
            this.onLoginSuccess = onLoginSuccess;
            this.onLogout = onLogout;
        }
        /// <summary>
        /// Passes straight through to the account manager. Unlike the other calls here, its
        /// exceptions are not caught and reach the caller.
        /// </summary>
        public async Task<AppUpdatesWithFilesMethodData> GetAppUpdateWithFiles()
        {
            AppUpdatesWithFilesMethodData privilegedShuttingDownAppUpdate = await VPNApp.AccountManager.GetAppUpdateWithFiles();
            return privilegedShuttingDownAppUpdate;
        }

        private async Task RunLoginSuccessHook()
        {
            // Hook failures must not abort a login that already succeeded, so log and carry on.
            try
            {
                if (onLoginSuccess != null)
                {
                    await onLoginSuccess();
                }
            }
            catch (Exception e)
            {
                // Only the exception type and message are logged, and the caller still reports the
                // login as Success.
                Logger.Warn($"Post-login refresh failed: {e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>
        /// Logs in without credentials from the caller. A false result and an ApiException both
        /// give Failure, and any other exception gives ConnectionError.
        /// </summary>
        public async Task<NetworkActionResult> TryLogin()
        {
            try
            {
                if (await VPNApp.AccountManager.TryToLogIntoAccount() == true)
                {
                    // UserName comes from the loaded account's Email, not from any input, so it
                    // reflects the account itself.
                    UserName = VPNApp.AccountManager.Account.Email;
                    await RunLoginSuccessHook();
                    return NetworkActionResult.Success;
                }
            }
            catch (ApiException)
            {
                // Expected business failure: fall through to NetworkActionResult.Failure.
            }
            catch (Exception)
            {
                return NetworkActionResult.ConnectionError;
            }
            return NetworkActionResult.Failure;
        }

        /// <summary>
        /// Uses the same outcome mapping as TryLogin. The userName argument is passed on but never
        /// stored; UserName is set from the account instead.
        /// </summary>
        public async Task<NetworkActionResult> Login(string userName, string password)
        {
            try
            {
                if (await VPNApp.AccountManager.Login(userName, password) == true)
                {
                    UserName = VPNApp.AccountManager.Account.Email;
                    await RunLoginSuccessHook();
                    return NetworkActionResult.Success;
                }
            }
            catch (ApiException)
            {
                // Expected business failure -> generic Failure.
            }
            catch (Exception)
            {
                return NetworkActionResult.ConnectionError;
            }
            return NetworkActionResult.Failure;
        }
        /// <summary>
        /// Two token error codes map to their own results. Any other ApiException code leaves the
        /// switch and falls through to Failure. The cancellation token is forwarded to the manager,
        /// and an OperationCanceledException is not an ApiException, so it lands in the general
        /// catch as ConnectionError.
        /// </summary>
        public async Task<NetworkActionResult> LoginWithToken(string token, System.Threading.CancellationToken cancellation = default(System.Threading.CancellationToken))
        {
            try
            {
                if (await VPNApp.AccountManager.LoginWithToken(token, cancellation) == true)
                {
                    UserName = VPNApp.AccountManager.Account.Email;
                    await RunLoginSuccessHook();
                    return NetworkActionResult.Success;
                }
            }
            catch (ApiException e)
            {
                switch (e.ErrorCode)
                {
                    case "TokenHasExpired": return NetworkActionResult.LoginTokenHasExpired;
                    case "TokenNotActivated": return NetworkActionResult.LoginTokenNotActivated;
                }
            }
            catch (Exception)
            {
                return NetworkActionResult.ConnectionError;
            }
            return NetworkActionResult.Failure;
        }

        /// <summary>
        /// Clears the custom referral code and the pending password before the hook runs. UserName
        /// and the verification fields keep their values.
        /// </summary>
        public async Task Logout()
        {
            CustomReferralCode = null;
            Password = null;

            await this.onLogout();
        }

        /// <summary>
        /// Stores the credentials before the network call, so they stay set even if sending the
        /// code fails. RegisterConfirm later reads UserName and Password from here. Any exception
        /// is swallowed and reported as false.
        /// </summary>
        public async Task<bool> RegisterBegin(string userName, string password)
        {
            UserName = userName;
            Password = password;

            // The code is sent to the user name itself, so that same value is recorded as the
            // verification address.
            VerificationCodeEmail = userName;

            try
            {
                if (await VPNApp.AccountManager.SendRegistrationCode(userName) == true)
                {
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Depends on RegisterBegin having set UserName and Password; without that step the
        /// placeholder values are sent. Password is cleared only on success, so a wrong code can be
        /// retried without entering the password again.
        /// </summary>
        public async Task<bool> RegisterConfirm(string verificationCode)
        {
            try
            {
                if (await VPNApp.AccountManager.Register(UserName, Password, verificationCode) == true)
                {
                    Password = null;
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }
        /// <summary>
        /// Every exception becomes false, so the caller cannot tell a rejected change from a
        /// network error.
        /// </summary>
        public async Task<bool> ChangeMyPassword(string newPassword)
        {
            try
            {
                return await VPNApp.AccountManager.ChangeMyPassword(newPassword);
            }
            catch (Exception) { }
            return false;
        }

        public bool HasEmail => !string.IsNullOrEmpty(VPNApp.AccountManager.Account?.Email);

        /// <summary>
        /// Unlike RegisterBegin, this updates VerificationCodeEmail only after the code is sent, so
        /// a failed attempt keeps the previous address for BindEmailConfirm. Unrecognised
        /// ApiException codes fall through to Failure.
        /// </summary>
        public async Task<NetworkActionResult> BindEmailBegin(string email)
        {
            try
            {
                if (await VPNApp.AccountManager.SendRegistrationCode(email) == true)
                {
                    VerificationCodeEmail = email;
                    return NetworkActionResult.Success;
                }
            }
            catch (ApiException e)
            {
                switch (e.ErrorCode)
                {
                    case "TooManyRequests": return NetworkActionResult.TooManyRequests;
                    case "EmailAlreadyTaken": return NetworkActionResult.AlreadyExists;
                }
            }
            catch (Exception)
            {
                return NetworkActionResult.ConnectionError;
            }
            return NetworkActionResult.Failure;
        }

        /// <summary>
        /// Sends the address saved by BindEmailBegin. On success, UserName follows the account's
        /// email, and it keeps its old value if the account or its email is null.
        /// </summary>
        public async Task<bool> BindEmailConfirm(string verificationCode)
        {
            VerificationCode = verificationCode;
            try
            {
                var success = await VPNApp.AccountManager.BindEmail(VerificationCodeEmail, verificationCode);
                if (success)
                {
                    UserName = VPNApp.AccountManager.Account?.Email ?? UserName;
                }
                return success;
            }
            catch (Exception) { }
            return false;
        }

        public bool CanBindReferrer => VPNApp.AccountManager.Account?.canBindReferrer == true;

        /// <summary>
        /// InvalidReferralCode and BadParameters both map to InvalidCode. Any other ApiException
        /// code falls out of the switch to Failure.
        /// </summary>
        public async Task<NetworkActionResult> BindReferralCode(string code)
        {
            try
            {
                if (await VPNApp.AccountManager.BindReferralCode(code) == true)
                {
                    return NetworkActionResult.Success;
                }
            }
            catch (ApiException e)
            {
                switch (e.ErrorCode)
                {
                    case "InvalidReferralCode": return NetworkActionResult.InvalidCode;
                    case "BadParameters": return NetworkActionResult.InvalidCode;
                    case "ReferrerAlreadyBinded": return NetworkActionResult.AlreadyBound;
                    case "CantBindToOwnReferralCode": return NetworkActionResult.CantBindToOwnCode;
                    case "BindPeriodExpired": return NetworkActionResult.PeriodExpired;
                }
            }
            catch (Exception)
            {
                return NetworkActionResult.ConnectionError;
            }
            return NetworkActionResult.Failure;
        }

        /// <summary>
        /// Returns null both when the config has no hint and when the call throws, so a null result
        /// does not show which happened.
        /// </summary>
        public async Task<string> GetBindReferrerHint()
        {
            try
            {
                var config = await VPNApp.AccountManager.GetBindReferrerScreenConfig();
                return config?.ReferralCodeHint;
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Success wraps the returned data. A null result, or any ApiException other than
        /// TooManyRequests, yields a Failure response with null Data.
        /// </summary>
        public async Task<NetworkActionResponse<GenerateLoginTokenMethodData>> GenerateLoginToken()
        {
            try
            {
                var data = await VPNApp.AccountManager.GenerateLoginToken();
                if (data != null)
                    return new NetworkActionResponse<GenerateLoginTokenMethodData>(data);
            }
            catch (ApiException e)
            {
                if (e.ErrorCode == "TooManyRequests")
                    return new NetworkActionResponse<GenerateLoginTokenMethodData>(NetworkActionResult.TooManyRequests);
            }
            catch (Exception)
            {
                return new NetworkActionResponse<GenerateLoginTokenMethodData>(NetworkActionResult.ConnectionError);
            }
            return new NetworkActionResponse<GenerateLoginTokenMethodData>(NetworkActionResult.Failure);
        }

        /// <summary>
        /// Unlike BindEmailBegin, this stores the email before the request, so the later reset
        /// steps use it even if sending the code failed.
        /// </summary>
        public async Task<NetworkActionResult> ChangePasswordByEmailBegin(string email)
        {
            VerificationCodeEmail = email;
            try
            {
                if (await VPNApp.AccountManager.SendPasswordResetCode(email) == true)
                {
                    return NetworkActionResult.Success;
                }
            }
            catch (ApiException e)
            {
                if (e.ErrorCode == "TooManyRequests")
                    return NetworkActionResult.TooManyRequests;
            }
            catch (Exception)
            {
                return NetworkActionResult.ConnectionError;
            }
            return NetworkActionResult.Failure;
        }

        /// <summary>
        /// Saves the code even when the check fails. ChangePasswordByEmailPerform then sends this
        /// stored code together with the stored email.
        /// </summary>
        public async Task<bool> ChangePasswordByEmailCheckCode(string verificationCode)
        {
            VerificationCode = verificationCode;
            try
            {
                if (await VPNApp.AccountManager.CheckChangePasswordCode(VerificationCodeEmail, verificationCode) == true)
                {
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Needs both earlier steps. On success the stored email and code are cleared, so a
        /// repeated call sends nulls. On failure they are kept for a retry.
        /// </summary>
        public async Task<NetworkActionResult> ChangePasswordByEmailPerform(string newPassword)
        {
            try
            {
                if (await VPNApp.AccountManager.ChangePassword(VerificationCodeEmail, VerificationCode, newPassword) == true)
                {
                    VerificationCodeEmail = null;
                    VerificationCode = null;
                    return NetworkActionResult.Success;
                }
            }
            catch (ApiException e)
            {
                if (e.ErrorCode == "InvalidVerificationCode")
                    return NetworkActionResult.InvalidCode;
            }
            catch (Exception)
            {
                return NetworkActionResult.ConnectionError;
            }
            return NetworkActionResult.Failure;
        }

        public void SetCustomReferralCode(string newReferralCode)
        {
            this.CustomReferralCode = newReferralCode;
        }
    }
}
