/*
 * Drives the account settings screen. Read-only account details come straight from the app stub's
 * account object on every get, and commands open dialogs for a custom referral code, email
 * binding, referrer binding, language choice and logout. Each dialog view is built by
 * ViewInstantiation.MkView around a view model, usually this one, and is shown and hidden through
 * the shared dialog controls. Async commands pair a worker that returns a result with a post
 * action that turns that result into UI feedback. Because getters read live data, each change is
 * surfaced by raising property-changed for every affected name after an operation succeeds.
 */
using System;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Linq;
using Ralmelix.AppLogic;
using Ralmelix.ViewModels.Utils;
using Ralmelix.Core;
using Ralmelix.Resources;
using Ralmelix.Views.Main;
using Ralmelix.Views.Account;

namespace Ralmelix.ViewModels
{
    public class VmAccountSettings : PropertyChangedHandler
    {
        /// <summary>
        /// Source of account and connection data; getters read through it on each call, so no
        /// account value is cached in this class.
        /// </summary>
        readonly IAppStub app;

        /// <summary>
        /// Dialog host used to show each dialog this class opens and to hide it when an action
        /// finishes or is cancelled.
        /// </summary>
        readonly VmMain.DialogControls dialogControls;

        readonly Action goToSignin;
        /// <summary>
        /// Optional callback run after an email is bound; it may be null, hence the
        /// null-conditional invoke.
        /// </summary>
        readonly Action onAccountChanged;


        public string Email { get { return app.Account.UserName; } }

        /// <summary>
        /// Returns an empty string when the account has no expiry, otherwise the value formatted
        /// with a fixed year-month-day, 24-hour pattern.
        /// </summary>
        public string ExpirationDate { get
            {
                DateTime? expire = app.Account.ExpirationDate;
                if (expire == null)
                {
                    return string.Empty;
                }

                return expire.Value.ToString("yyyy-MM-dd HH:mm");
            }
        }
        public bool HasEmail { get { return app.Account.HasEmail; } }
        /// <summary>
        /// Inverse of HasEmail; both are raised together after a successful bind so the bind-email
        /// entry hides.
        /// </summary>
        public bool ShowBindEmail { get { return !HasEmail; } }

        /// <summary>
        /// Plain auto-property bound to the email input; it raises no change notification of its
        /// own.
        /// </summary>
        public string BindEmail_Email { get; set; }

        public string BindEmail_ButtonText { get { return Strings.BindEmailButtonText; } }
        public string BindEmail_DialogHeader { get { return Strings.BindEmailDialogHeader; } }
        public string BindEmail_EmailPlaceholder { get { return Strings.BindEmailEmailPlaceholder; } }
        public string BindEmail_SendCodeText { get { return Strings.BindEmailSendCodeButtonText; } }
        public ICommand BindEmail_ShowCommand { get; private set; }
        public ICommand BindEmail_SendCodeCommand { get; private set; }

        public bool ShowBindReferrer { get { return app.Account.CanBindReferrer; } }

        public string BindReferrer_Code { get; set; }
        public string BindReferrer_Hint { get { return bindReferrerHint; } }
        /// <summary>
        /// True only once a non-empty hint has been fetched; opening the referrer dialog clears the
        /// hint first.
        /// </summary>
        public bool BindReferrer_HintVisible { get { return !string.IsNullOrEmpty(bindReferrerHint); } }
        public string BindReferrer_ButtonText { get { return Strings.BindReferrerButtonText; } }
        public string BindReferrer_DialogHeader { get { return Strings.BindReferrerDialogHeader; } }
        public string BindReferrer_BindText { get { return Strings.BindReferrerBindButtonText; } }
        public ICommand BindReferrer_ShowCommand { get; private set; }
        public ICommand BindReferrer_BindCommand { get; private set; }


        public bool IsExpired { get { return app.Account.IsExpired; } }

        public string ReferralCode { get { return app.Account.ReferralCode; } }

        public string CustomReferralCode { get { return app.Account.CustomReferralCode; } }
        /// <summary>
        /// Hides the custom code display while the account has no custom code, including when it is
        /// null.
        /// </summary>
        public bool CustomReferralCodeVisible { get { return !string.IsNullOrEmpty(CustomReferralCode); } }


        public ICommand HideDialogCommand { get; private set; }


        /// <summary>
        /// Input for the custom referral code; it is trimmed on apply and ignored when blank.
        /// </summary>
        public string CustomizeCode_Code { get; set; }

        public ICommand CustomizeCode_ShowCommand { get; private set; }
        public ICommand CustomizeCode_ApplyCommand { get; private set; }


        public ICommand ChangePasswordCommand { get; }


        /// <summary>
        /// Fixed list of three selectable languages; the first entry also serves as the fallback
        /// selection.
        /// </summary>
        public LanguageItem[] Language_Items { get; private set; }

        /// <summary>
        /// The accept command switches the app culture to this item's CultureCode.
        /// </summary>
        public LanguageItem Language_SelectedItem { get; set; }

        public string Language_Name { get { return LocalizationHelper.CurrentLanguageName; } }

        public ICommand Language_ShowCommand { get; }
        public ICommand Language_AcceptCommand { get; }

        public ICommand Logout_ShowCommand { get; }
        public ICommand Logout_ConfirmCommand { get; }


        /// <summary>
        /// Wires each command to its handler and preselects the language matching the current
        /// culture. goToChangePassword is kept only inside its command, and onAccountChanged may be
        /// omitted.
        /// </summary>
        public VmAccountSettings(IAppStub app,
            VmMain.DialogControls dialogControls,
            Action goToSignin,
            Action goToChangePassword,
            Action onAccountChanged = null)
        {
            this.app = app;
            this.dialogControls = dialogControls;
            this.goToSignin = goToSignin;
            this.onAccountChanged = onAccountChanged;

            HideDialogCommand = new ActionCommand(this.dialogControls.HideDialog);

            CustomizeCode_ShowCommand = new ActionCommand(Cmd_ShowCustomizeCode);
            CustomizeCode_ApplyCommand = new ActionCommand(Cmd_ApplyCustomizeCode);
            BindEmail_ShowCommand = new ActionCommand(Cmd_ShowBindEmail);
            // The first delegate produces the network result; the second receives it and updates
            // the UI.
            BindEmail_SendCodeCommand = new AsyncCommand<NetworkActionResult>(
                Cmd_BindEmail_SendCodeAsync,
                PostBindEmail_SendCode);
            BindReferrer_ShowCommand = new ActionCommand(Cmd_ShowBindReferrer);
            BindReferrer_BindCommand = new AsyncCommand<NetworkActionResult>(
                Cmd_BindReferrer_BindAsync,
                PostBindReferrer_Bind);


            ChangePasswordCommand = new ActionCommand(goToChangePassword);

            Language_ShowCommand = new ActionCommand(Cmd_ShowLanguage);
            Language_AcceptCommand = new ActionCommand(Cmd_AcceptLanguage);
            Language_Items = new LanguageItem[]
            {
                new LanguageItem() { FlagSource = new Uri(@"/Resources/CountryFlags/cn.png", UriKind.Relative), NativeName = @"简体中文", EnglishName = @"Simplified Chinese", CultureCode = "zh-CHS" },
                new LanguageItem() { FlagSource = new Uri(@"/Resources/CountryFlags/cn.png", UriKind.Relative), NativeName = @"繁體中文", EnglishName = @"Traditional Chinese", CultureCode = "zh-CHT" },
                new LanguageItem() { FlagSource = new Uri(@"/Resources/CountryFlags/us.png", UriKind.Relative), NativeName = @"English", EnglishName = @"English", CultureCode = "en-US" },
            };
            // Matching is by exact culture code, so a saved culture outside the three codes, e.g.
            // en-GB, falls back to the first item, Simplified Chinese.
            var selectedLanguageItem = Language_Items.FirstOrDefault(x => x.CultureCode == LocalizationHelper.SelectedCultureName);
            Language_SelectedItem = selectedLanguageItem ?? Language_Items[0];

            Logout_ShowCommand = new ActionCommand(Cmd_ShowLogout);
            // Logout takes two steps: Logout_ShowCommand opens a confirmation view bound to this
            // view model, and its confirm runs this command.
            Logout_ConfirmCommand = new AsyncCommand<bool>(
                PerformLogoutAsync,
                PostLogoutAction);
        }



        private void Cmd_ShowCustomizeCode()
        {
            // The dialog view binds to this view model, so CustomizeCode_Code and the apply
            // command are reached through it.
            var control = ViewInstantiation.MkView<CustomizeCodeViewControl, VmAccountSettings>(this);
            dialogControls.ShowDialog(control);
        }

        private void Cmd_ApplyCustomizeCode()
        {
            // Null or whitespace-only input closes the dialog without touching the account; for
            // example, "  " trims to empty.
            var input = (CustomizeCode_Code ?? string.Empty).Trim();
            if (input == string.Empty) {
                dialogControls.HideDialog();
                return;
            }
            app.Account.SetCustomReferralCode(input);
            dialogControls.HideDialog();
            // CustomReferralCode reads live from the account, so both it and its visibility flag
            // must be re-announced for the view to update.
            HandlePropertyChanged(nameof(CustomReferralCode));
            HandlePropertyChanged(nameof(CustomReferralCodeVisible));
        }



        private void Cmd_ShowBindEmail()
        {
            var control = ViewInstantiation.MkView<BindEmailViewControl, VmAccountSettings>(this);
            dialogControls.ShowDialog(control);
        }

        /// <summary>
        /// Blank input yields Failure without a network call, and the post action reports that
        /// through its default branch as the generic send-code error.
        /// </summary>
        private Task<NetworkActionResult> Cmd_BindEmail_SendCodeAsync(object parameter)
        {
            var email = (BindEmail_Email ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(email))
            {
                return Task.FromResult(NetworkActionResult.Failure);
            }
            else
            {
                return app.Account.BindEmailBegin(email);
            }
        }

        /// <summary>
        /// Only Success moves on to code entry. Each other result shows its own error message, and
        /// this method does not hide the bind-email dialog in those cases.
        /// </summary>
        private void PostBindEmail_SendCode(NetworkActionResult result)
        {
            switch (result)
            {
                case NetworkActionResult.Success:
                    ShowBindEmailCodeEntry();
                    break;
                case NetworkActionResult.AlreadyExists:
                    VPNApp.ShowErrorDialog(Strings.BindEmailErrorAlreadyTakenText);
                    break;
                case NetworkActionResult.TooManyRequests:
                    VPNApp.ShowErrorDialog(Strings.CommonFailedToSendVerificationCodeNeedToWaitDialogText);
                    break;
                case NetworkActionResult.ConnectionError:
                    VPNApp.ShowErrorDialog(Strings.ConnectionErrorNetworkRequestFailed);
                    break;
                default:
                    VPNApp.ShowErrorDialog(Strings.BindEmailErrorSendCodeFailedText);
                    break;
            }
        }

        /// <summary>
        /// Opens a verification-code dialog. Its view model receives the account's
        /// VerificationCodeEmail, the account's BindEmailConfirm method, OnBindEmailConfirmed and
        /// the hide action.
        /// </summary>
        private void ShowBindEmailCodeEntry()
        {
            var model = new VmVerificationCode(
                app.Account.VerificationCodeEmail,
                app.Account.BindEmailConfirm,
                OnBindEmailConfirmed,
                dialogControls.HideDialog);

            var control = ViewInstantiation.MkView<VerificationCodeViewControl, VmVerificationCode>(model);
            dialogControls.ShowDialog(control);
        }

        /// <summary>
        /// Success callback handed to the verification view model. It hides the dialog,
        /// re-announces the email properties, notifies the optional listener, then shows a success
        /// message.
        /// </summary>
        private void OnBindEmailConfirmed()
        {
            dialogControls.HideDialog();

            HandlePropertyChanged(nameof(Email));
            HandlePropertyChanged(nameof(HasEmail));//then the bind email will go away
            HandlePropertyChanged(nameof(ShowBindEmail));
            onAccountChanged?.Invoke();

            VPNApp.ShowDialog(Strings.BindEmailSuccessTitle, Strings.BindEmailSuccessText, null);
        }



        /// <summary>
        /// Hint text fetched from the account each time the referrer dialog opens; null means there
        /// is no hint to show.
        /// </summary>
        private string bindReferrerHint;
        /// <summary>
        /// async void because it runs from an ActionCommand. The dialog is shown at once with
        /// cleared input and no hint, and the hint appears once the await completes.
        /// </summary>
        private async void Cmd_ShowBindReferrer()
        {
            // BindReferrer_Code is a plain auto-property, so clearing it needs an explicit change
            // notification before the text box empties.
            BindReferrer_Code = string.Empty;
            bindReferrerHint = null;
            HandlePropertyChanged(nameof(BindReferrer_Code));
            HandlePropertyChanged(nameof(BindReferrer_Hint));
            HandlePropertyChanged(nameof(BindReferrer_HintVisible));

            var control = ViewInstantiation.MkView<BindReferrerViewControl, VmAccountSettings>(this);
            dialogControls.ShowDialog(control);
            
            // The dialog is already visible at this point; the notifications below reveal the hint
            // after it arrives.
            bindReferrerHint = await app.Account.GetBindReferrerHint();

            HandlePropertyChanged(nameof(BindReferrer_Hint));
            HandlePropertyChanged(nameof(BindReferrer_HintVisible));
        }

        /// <summary>
        /// Blank input returns EmptyInput without a request, and the post action turns that into
        /// the empty-code message.
        /// </summary>
        private Task<NetworkActionResult> Cmd_BindReferrer_BindAsync(object parameter)
        {
            var code = (BindReferrer_Code ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(code))
            {
                return Task.FromResult(NetworkActionResult.EmptyInput);
            }
            else
            {
                return app.Account.BindReferralCode(code);
            }
        }

        /// <summary>
        /// Only Success and PeriodExpired close the dialog; other results leave it open so the code
        /// can be changed. After success, ShowBindReferrer is raised so the view re-reads
        /// CanBindReferrer.
        /// </summary>
        private void PostBindReferrer_Bind(NetworkActionResult result)
        {
            switch (result)
            {
                case NetworkActionResult.Success:
                    dialogControls.HideDialog();
                    HandlePropertyChanged(nameof(ShowBindReferrer));
                    VPNApp.ShowDialog(Strings.BindReferrerSuccessTitle, Strings.BindReferrerSuccessText, null);
                    break;
                case NetworkActionResult.EmptyInput:
                    VPNApp.ShowErrorDialog(Strings.BindReferrerCodeEmptyText);
                    break;
                case NetworkActionResult.InvalidCode:
                    VPNApp.ShowErrorDialog(Strings.BindReferrerErrorInvalidCodeText);
                    break;
                case NetworkActionResult.AlreadyBound:
                    VPNApp.ShowErrorDialog(Strings.BindReferrerErrorAlreadyBoundText);
                    break;
                case NetworkActionResult.CantBindToOwnCode:
                    VPNApp.ShowErrorDialog(Strings.BindReferrerErrorOwnCodeText);
                    break;
                case NetworkActionResult.PeriodExpired:
                    dialogControls.HideDialog();
                    VPNApp.ShowErrorDialog(Strings.BindReferrerErrorPeriodExpiredText);
                    break;
                case NetworkActionResult.ConnectionError:
                    VPNApp.ShowErrorDialog(Strings.ConnectionErrorNetworkRequestFailed);
                    break;
                default:
                    VPNApp.ShowErrorDialog(Strings.BindReferrerErrorFailedText);
                    break;
            }
        }



        public void Cmd_ShowLanguage()
        {
            var control = ViewInstantiation.MkView<SelectLanguageViewControl, VmAccountSettings>(this);
            // The language view binds to Language_Items and Language_SelectedItem on this view
            // model.
            dialogControls.ShowDialog(control);
        }

        /// <summary>
        /// Switches the culture, then re-announces Language_Name and each localized label, because
        /// their getters read Strings at call time. The node list is refreshed after the switch,
        /// then the dialog closes.
        /// </summary>
        public void Cmd_AcceptLanguage()
        {
            VPNApp.SwitchCulture(Language_SelectedItem.CultureCode);
            HandlePropertyChanged(nameof(Language_Name));
            HandlePropertyChanged(nameof(BindEmail_ButtonText));
            HandlePropertyChanged(nameof(BindEmail_DialogHeader));
            HandlePropertyChanged(nameof(BindEmail_EmailPlaceholder));
            HandlePropertyChanged(nameof(BindEmail_SendCodeText));
            HandlePropertyChanged(nameof(BindReferrer_ButtonText));
            HandlePropertyChanged(nameof(BindReferrer_DialogHeader));
            HandlePropertyChanged(nameof(BindReferrer_BindText));

            app.Connection.RefreshNodes();

            dialogControls.HideDialog();
        }



        private void Cmd_ShowLogout()
        {
            // Confirmation view; its confirm binds to Logout_ConfirmCommand and its cancel to
            // HideDialogCommand.
            var control = ViewInstantiation.MkView<LogoutViewControl, VmAccountSettings>(this);
            dialogControls.ShowDialog(control);
        }

        /// <summary>
        /// The result is always true, and the post action does not look at it.
        /// </summary>
        private async Task<bool> PerformLogoutAsync(object parameter)
        {
            await app.Account.Logout();
            return true;
        }

        /// <summary>
        /// Hides the dialog first, then runs the sign-in navigation supplied by the caller.
        /// </summary>
        private void PostLogoutAction(bool logoutResult)
        {
            dialogControls.HideDialog();
            goToSignin();
        }
    }
}
