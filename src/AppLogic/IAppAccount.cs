/*
 * Declares the account operations the app works through: login with no arguments, by password or
 * by token, registration, password and email flows, referral binding and update checks, plus
 * read-only profile values. Multi-step flows are split into one call that takes the input and a
 * later call that takes a verification code. Calls returning NetworkActionResult can report
 * specific outcomes such as TooManyRequests, while bool-returning ones report only success or
 * failure.
 */
using Ralmelix.API;
using Ralmelix.Core;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ralmelix.AppLogic
{
    public interface IAppAccount
    {
        string UserName { get; }
        string DisplayName { get; }
        string VerificationCodeEmail { get; }
        DateTime? ExpirationDate { get; }
        bool IsExpired { get; }
        string ReferralCode { get; }
        string CustomReferralCode { get; }
        bool HasEmail { get; }
        bool CanBindReferrer { get; }
        Uri ShareUri { get; }
        string ShareText { get; }
        Uri AffiliateSystemKbUri { get; }

        Task<NetworkActionResult> TryLogin();
        Task<NetworkActionResult> Login(string userName, string password);
        /// <summary>
        /// The cancellation token defaults to none, so callers may omit it.
        /// </summary>
        Task<NetworkActionResult> LoginWithToken(string token, CancellationToken cancellation = default(CancellationToken));
        Task Logout();
        Task<bool> RegisterBegin(string userName, string password);
        Task<bool> RegisterConfirm(string verificationCode);
        Task<bool> ChangeMyPassword(string newPassword);
        Task<NetworkActionResult> ChangePasswordByEmailPerform(string newPassword);
        Task<bool> ChangePasswordByEmailCheckCode(string verificationCode);
        Task<NetworkActionResponse<GenerateLoginTokenMethodData>> GenerateLoginToken();
        Task<NetworkActionResult> ChangePasswordByEmailBegin(string email);
        Task<NetworkActionResult> BindEmailBegin(string email);
        Task<bool> BindEmailConfirm(string verificationCode);
        Task<string> GetBindReferrerHint();
        Task<NetworkActionResult> BindReferralCode(string code);
        /// <summary>
        /// Unlike the other operations it returns void, so callers get no completion or result.
        /// </summary>
        void SetCustomReferralCode(string newReferralCode);
        Task<AppUpdatesWithFilesMethodData> GetAppUpdateWithFiles();
    }
}
