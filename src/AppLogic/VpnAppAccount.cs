/*
 * Wraps the shared account manager for the UI: login, logout, registration, email binding,
 * password reset, referral binding and login-token calls. Each call maps manager results and API
 * error codes into booleans or NetworkActionResult values. Multi-step flows keep their in-between
 * state in this object, so RegisterBegin must precede RegisterConfirm, BindEmailBegin must precede
 * BindEmailConfirm, and a password reset runs Begin, then CheckCode, then Perform. Every
 * successful login sets UserName from the account email and then runs the injected post-login
 * hook, while Logout clears local secrets before running the injected logout hook. Several
 * read-only properties read through to the manager's current account and yield null or false while
 * none is loaded.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ralmelix.API;
using Ralmelix.Core;

namespace Ralmelix.AppLogic
{
    public class VpnAppAccount : IAppAccount
    {
        /// <summary>
        /// Keeps this initial value until a login or RegisterBegin assigns it; DisplayName falls
        /// back to it when no account details are loaded.
        /// </summary>
        public string UserName { get; private set; } = "<user name not set>";
        /// <summary>
        /// Holds the password only between RegisterBegin and a successful RegisterConfirm, and is
        /// cleared on logout.
        /// </summary>
        public string Password { get; private set; } = "#INVALID_PASSWORD";
        public static Uri SupportUri { get; private set; } = new Uri("https://helpdesk.example");

        /// <summary>
        /// Picks the first non-empty value of email, then username, then UID from the loaded
        /// account. UID is only checked for null, and if it is null the local UserName is used.
        /// Example: an empty email and the username "bob" give "bob".
        /// </summary>
        public string DisplayName
        {
            get
            {
                var account = VPNApp.AccountManager?.Account;
                if (account == null)
                {
                    return UserName; // Logged in, haven't fetched account details yet
                }

                if (!string.IsNullOrEmpty(account.Email))
                {
                    return account.Email;
                }

                if (!string.IsNullOrEmpty(account.Username))
                {
                    return account.Username;
                }

                return account.UID ?? this.UserName;
            }
        }

        public DateTime? ExpirationDate
            => VPNApp.AccountManager?.Account?.ExpirationDate;

        /// <summary>
        /// Compares with true so that a missing manager or account counts as not expired instead of
        /// yielding null.
        /// </summary>
        public bool IsExpired
            => VPNApp.AccountManager?.Account?.IsExpired() == true;

        /// <summary>
        /// Target address for whichever email-code flow is running. RegisterBegin, a successful
        /// BindEmailBegin or ChangePasswordByEmailBegin sets it, and the matching confirm step
        /// reads it.
        /// </summary>
        public string VerificationCodeEmail { get; private set; } = "#INVALID_VERIFICATION_CODE_EMAIL#";
        /// <summary>
        /// Set by the confirm and check steps and consumed by ChangePasswordByEmailPerform; cleared
        /// after a successful reset.
        /// </summary>
        public string VerificationCode { get; private set; } = "#INVALID_VERIFICATION_CODE#";

        public string ReferralCode =>
            VPNApp.AccountManager?.Account?.ReferralCode;

        /// <summary>
        /// Kept only locally: set through SetCustomReferralCode and reset to null on Logout.
        /// </summary>
        public string CustomReferralCode
        {
            get; private set;
        }

        public Uri ShareUri => new Uri(VPNApp.AccountManager.Account.shareAppUrl);
        public string ShareText => VPNApp.AccountManager.Account.shareAppText;

        public Uri AffiliateSystemKbUri => new Uri("https://helpdesk.example/8-%E5%90%88%E4%BC%99%E4%BA%BA%E9%A1%B9%E7%9B%AE/");

        /// <summary>
        /// Supplied by the owner. onLoginSuccess may be null and is then skipped; onLogout is
        /// awaited unconditionally.
        /// </summary>
        private Func<Task> onLoginSuccess;
        private Func<Task> onLogout;

        internal VpnAppAccount(Func<Task> onLoginSuccess, Func<Task> onLogout)
        {
            this.onLoginSuccess = onLoginSuccess;
            this.onLogout = onLogout;
        }

        public async Task<AppUpdatesWithFilesMethodData> GetAppUpdateWithFiles()
        {
            return await VPNApp.AccountManager.GetAppUpdateWithFiles();
        }

        /// <summary>
        /// Shared by all three login paths, and runs only after UserName has been updated from the
        /// account.
        /// </summary>
        private async Task RunLoginSuccessHook()
        {
            // A failed post-login refresh (a transient API error) must not turn a
            // successful login into a reported failure or crash the login flow.
            try
            {
                if (this.onLoginSuccess != null)
                {
                    await this.onLoginSuccess();
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"Post-login refresh failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Attempts a login without new credentials through the manager. A false result or an
        /// ApiException gives Failure, and any other exception gives ConnectionError.
        /// RunLoginSuccessHook catches its own errors, so a failing hook cannot turn a success into
        /// ConnectionError.
        /// </summary>
        public async Task<NetworkActionResult> TryLogin()
        {
            try
            {
                if (await VPNApp.AccountManager.TryToLogIntoAccount())
                {
                    this.UserName = VPNApp.AccountManager.Account.Email;

                    await this.RunLoginSuccessHook();

                    return NetworkActionResult.Success;
                }
            }
            catch (ApiException e)
            {
                // handled below
            }
            catch (Exception e)
            {
                return NetworkActionResult.ConnectionError;
            }

            return NetworkActionResult.Failure;
        }

        /// <summary>
        /// Uses the same result mapping as TryLogin, but with explicit credentials; the local
        /// UserName becomes the account's email, not the name that was typed in.
        /// </summary>
        public async Task<NetworkActionResult> Login(string userName, string password)
        {
            try
            {
                if (await VPNApp.AccountManager.Login(userName, password))
                {
                    this.UserName = VPNApp.AccountManager.Account.Email;

                    await this.RunLoginSuccessHook();

                    return NetworkActionResult.Success;
                }
            }
            catch (ApiException e)
            {
                // Handled in general code below
            }
            catch (Exception e)
            {
                return NetworkActionResult.ConnectionError;
            }

            return NetworkActionResult.Failure;
        }

        /// <summary>
        /// Works like Login, except that two API error codes about the token's state get their own
        /// results; other API errors fall through to Failure.
        /// </summary>
        public async Task<NetworkActionResult> LoginWithToken(string token, CancellationToken cancellation = default)
        {
            try
            {
                if (await VPNApp.AccountManager.LoginWithToken(token, cancellation))
                {
                    this.UserName = VPNApp.AccountManager.Account.Email;

                    await this.RunLoginSuccessHook();

                    return NetworkActionResult.Success;
                }
            }
            catch (ApiException e)
            {
                switch (e.ErrorCode)
                {
                    case "TokenHasExpired":
                        return NetworkActionResult.LoginTokenHasExpired;
                    case "TokenNotActivated":
                        return NetworkActionResult.LoginTokenNotActivated;
                }
                // else fall through
            }
            catch (Exception e)
            {
                return NetworkActionResult.ConnectionError;
            }

            return NetworkActionResult.Failure;
        }

        /// <summary>
        /// Clears local secrets first, so they are gone even if the logout hook throws.
        /// </summary>
        public async Task Logout()
        {
            this.CustomReferralCode = null;
            this.Password = null;

            await onLogout();
        }

        /// <summary>
        /// Stores the credentials before sending the code because RegisterConfirm reads them back;
        /// they stay set even when sending fails. Any exception is reported as false.
        /// </summary>
        public async Task<bool> RegisterBegin(string userName, string password)
        {
            this.UserName = userName;
            this.Password = password;
            this.VerificationCodeEmail = userName;

            try
            {
                if (await VPNApp.AccountManager.SendRegistrationCode(userName))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                // Handled below
            }

            return false;
        }

        /// <summary>
        /// Registers with the name and password saved by RegisterBegin plus the emailed code.
        /// Password is cleared only on success, so a wrong code can be retried.
        /// </summary>
        public async Task<bool> RegisterConfirm(string verificationCode)
        {
            try
            {
                if (await VPNApp.AccountManager.Register(this.UserName, this.Password, verificationCode))
                {
                    this.Password =  null;

                    return true;
                }
            }
            catch (Exception e)
            {
                // Handled below
            }
            return false;
        }

        /// <summary>
        /// Any exception, from the network or the API, is folded into false.
        /// </summary>
        public async Task<bool> ChangeMyPassword(string newPassword)
        {
            try
            {
                return await VPNApp.AccountManager.ChangeMyPassword(newPassword);
            }
            catch (Exception e)
            {
                return false;
            }
        }

        public bool HasEmail => !string.IsNullOrEmpty(VPNApp.AccountManager.Account?.Email);

        /// <summary>
        /// Records the address only once the code was sent, so a failed attempt leaves the earlier
        /// VerificationCodeEmail in place for BindEmailConfirm.
        /// </summary>
        public async Task<NetworkActionResult> BindEmailBegin(string email)
        {
            try
            {
                if (await VPNApp.AccountManager.SendRegistrationCode(email))
                {
                    VerificationCodeEmail = email;
                    return NetworkActionResult.Success;
                }
            }
            catch (ApiException e)
            {
                // Rate limiting and an email already in use map to specific results; any other API
                // code gives Failure.
                switch (e.ErrorCode)
                {
                    case "TooManyRequests":
                        return NetworkActionResult.TooManyRequests;
                    case "EmailAlreadyTaken":
                        return NetworkActionResult.AlreadyExists;
                }
                // Handled below
            }
            catch (Exception e)
            {
                return NetworkActionResult.ConnectionError;
            }
            return NetworkActionResult.Failure;
        }

        /// <summary>
        /// Binds the address saved by BindEmailBegin. On success UserName follows the account's new
        /// email, and keeps its old value if the account or its email is null afterwards.
        /// </summary>
        public async Task<bool> BindEmailConfirm(string verificationCode)
        {
            this.VerificationCode = verificationCode;
            try
            {
                if (await VPNApp.AccountManager.BindEmail(this.VerificationCodeEmail, verificationCode))
                {
                    this.UserName = VPNApp.AccountManager.Account?.Email ?? this.UserName;
                    return true;
                }
            }
            catch (Exception e)
            {
                // Handled below
            }
            return false;
        }

        public bool CanBindReferrer => VPNApp.AccountManager.Account?.canBindReferrer ?? false;

        public async Task<NetworkActionResult> BindReferralCode(string code)
        {
            try
            {
                if (await VPNApp.AccountManager.BindReferralCode(code))
                {
                    return NetworkActionResult.Success;
                }
            }
            catch (ApiException e)
            {
                // Two codes both mean the code itself is unusable and share InvalidCode; unknown
                // codes give Failure.
                switch (e.ErrorCode)
                {
                    case "InvalidReferralCode":
                    case "BadParameters":
                        return NetworkActionResult.InvalidCode;
                    case "ReferrerAlreadyBinded":
                        return NetworkActionResult.AlreadyBound;
                    case "CantBindToOwnReferralCode":
                        return NetworkActionResult.CantBindToOwnCode;
                    case "BindPeriodExpired":
                        return NetworkActionResult.PeriodExpired;
                }
                // Handled below
            }
            catch (Exception e)
            {
                return NetworkActionResult.ConnectionError;
            }
            return NetworkActionResult.Failure;
        }

        /// <summary>
        /// Returns null both when the config response is null and when any exception occurs, so
        /// callers cannot tell the two cases apart.
        /// </summary>
        public async Task<string> GetBindReferrerHint()
        {
            try
            {
                var resp = await VPNApp.AccountManager.GetBindReferrerScreenConfig();
                return resp?.ReferralCodeHint;
            }
            catch (Exception e)
            {
                return null;
            }
        }

        /// <summary>
        /// A null token from the manager is treated as Failure; only a non-null result is wrapped
        /// as a success.
        /// </summary>
        public async Task<NetworkActionResponse<GenerateLoginTokenMethodData>> GenerateLoginToken()
        {
            try
            {
                GenerateLoginTokenMethodData result;
                if ((result = await VPNApp.AccountManager.GenerateLoginToken()) != null)
                {
                    return new NetworkActionResponse<GenerateLoginTokenMethodData>(result);
                }
            }
            catch (ApiException e)
            {
                if (e.ErrorCode == "TooManyRequests")
                {
                    return new NetworkActionResponse<GenerateLoginTokenMethodData>(NetworkActionResult.TooManyRequests);
                }
                // Handled below
            }
            catch (Exception e)
            {
                return new NetworkActionResponse<GenerateLoginTokenMethodData>(NetworkActionResult.ConnectionError);
            }
            return new NetworkActionResponse<GenerateLoginTokenMethodData>(NetworkActionResult.Failure);
        }

        /// <summary>
        /// Saves the email before the request, so CheckCode and Perform use it even if this call
        /// fails and the user retries.
        /// </summary>
        public async Task<NetworkActionResult> ChangePasswordByEmailBegin(string email)
        {
            this.VerificationCodeEmail = email;
            try
            {
                if (await VPNApp.AccountManager.SendPasswordResetCode(email))
                {
                    return NetworkActionResult.Success;
                }
            }
            catch (ApiException e)
            {
                if (e.ErrorCode == "TooManyRequests")
                {
                    return NetworkActionResult.TooManyRequests;
                }
                // Handled below
            }
            catch (Exception e)
            {
                return NetworkActionResult.ConnectionError;
            }
            return NetworkActionResult.Failure;
        }

        /// <summary>
        /// Stores the code before checking it, so Perform sends the code that was entered most
        /// recently.
        /// </summary>
        public async Task<bool> ChangePasswordByEmailCheckCode(string verificationCode)
        {
            this.VerificationCode = verificationCode;
            try
            {
                if (await VPNApp.AccountManager.CheckChangePasswordCode(this.VerificationCodeEmail, verificationCode))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                // Handled below
            }
            return false;
        }

        /// <summary>
        /// Needs Begin and CheckCode to have run, since it sends the saved email and code. Both are
        /// cleared only on success, so after an invalid-code error the user can enter a new code
        /// through CheckCode.
        /// </summary>
        public async Task<NetworkActionResult> ChangePasswordByEmailPerform(string newPassword)
        {
            try
            {
                if (await VPNApp.AccountManager.ChangePassword(this.VerificationCodeEmail,
                    this.VerificationCode, newPassword))
                {
                    this.VerificationCodeEmail = null;
                    this.VerificationCode = null;
                    return NetworkActionResult.Success;
                }
            }
            catch (ApiException e)
            {
                if (e.ErrorCode == "InvalidVerificationCode")
                {
                    return NetworkActionResult.InvalidCode;
                }
                // Handled below
            }
            catch (Exception e)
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
