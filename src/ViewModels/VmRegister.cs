/*
 * View model for a password form used in three modes: registering a new account, changing the
 * current user's password, and setting a password through an emailed code. Each time a password
 * box changes, its setter recomputes the rule flags and popup visibility and raises change
 * notifications for them. ConfirmCommand wraps three steps: PreAction checks the input locally and
 * disables the controls, Execute calls the account method chosen by Mode, and PostAction moves on
 * when the call succeeded and enables the controls again. Errors are shown through the ShowError
 * delegate, which defaults to the app's error dialog.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Ralmelix.AppLogic;
using Ralmelix.Core;
using Ralmelix.ViewModels.Utils;

namespace Ralmelix.ViewModels
{
    public class VmRegister : Utils.PropertyChangedHandler
    {
        internal Action<string> ShowError { get; set; } = VPNApp.ShowErrorDialog;

        private readonly IAppStub app;
        private readonly Action goNext;

        public RegisterMode Mode { get; }
        /// <summary>
        /// True only in Register mode, and PreAction uses it to require a valid email only in that
        /// mode.
        /// </summary>
        public bool RegisterOnly => Mode == RegisterMode.Register;

        public string UserName { get; set; } // Two-way binding
        
        // Controls

        private bool _ControlsEnabled = true;
        public bool ControlsEnabled
        {
            get { return _ControlsEnabled; }
            set { _ControlsEnabled = value; HandlePropertyChanged(nameof(ControlsEnabled)); }
        }

        public ICommand ConfirmCommand { get; }
        public ICommand CancelCommand { get; }

        // Password - Input

        private string _Password1Text;
        public string Password1Text
        {
            get { return _Password1Text; }
            // Only the first box's rules are checked here; whether the two boxes match is checked
            // when Password2Text is set.
            set { _Password1Text = value; HandlePropertyChanged(nameof(Password1Text)); HandleFirstPasswordChanged(); }
        }

        private string _Password2Text;
        public string Password2Text
        {
            get { return _Password2Text; }
            set { _Password2Text = value; HandlePropertyChanged(nameof(Password2Text)); HandleSecondPasswordChanged(); }
        }

        // Password - Popups

        public bool FirstPasswordPopupVisible { get; private set; }
        public bool PasswordLengthOk { get; private set; }
        public bool PasswordSymbolsOk { get; private set; }
        public bool PasswordNumbersOk { get; private set; }
        
        public bool SecondPasswordPopupVisible { get; private set; }

        // Constructor

        public VmRegister(IAppStub app, RegisterMode mode, Action goNext, Action goBack)
        {
            this.app = app;
            this.Mode = mode;
            this.goNext = goNext;
            this.ConfirmCommand = new AsyncCommand<bool>(Execute, PreAction, PostAction);
            this.CancelCommand = new ActionCommand(goBack);
        }

        // Event handlers from the view

        public void HandleFirstPasswordChanged()
        {
            var pwd = Password1Text;

            // A null password, for example before any input, fails every rule and shows the popup.
            // An empty string takes the path below and gives the same flags.
            if (pwd == null)
            {
                PasswordLengthOk = false;
                PasswordSymbolsOk = false;
                PasswordNumbersOk = false;
                FirstPasswordPopupVisible = true;

                HandlePropertyChanged(nameof(PasswordLengthOk));
                HandlePropertyChanged(nameof(PasswordSymbolsOk));
                HandlePropertyChanged(nameof(PasswordNumbersOk));
                HandlePropertyChanged(nameof(FirstPasswordPopupVisible));
                return;
            }

            // PasswordSymbolsOk is true when the password has at least one letter. For example,
            // "abcdefg1" passes all three rules and hides the popup, while "abcdefgh" has no
            // digit, so the popup stays visible.
            PasswordLengthOk = pwd.Length >= 8;
            PasswordSymbolsOk = pwd.Any(Char.IsLetter);
            PasswordNumbersOk = pwd.Any(Char.IsNumber);

            FirstPasswordPopupVisible = !PasswordLengthOk || !PasswordSymbolsOk || !PasswordNumbersOk;

            HandlePropertyChanged(nameof(PasswordLengthOk));
            HandlePropertyChanged(nameof(PasswordSymbolsOk));
            HandlePropertyChanged(nameof(PasswordNumbersOk));
            HandlePropertyChanged(nameof(FirstPasswordPopupVisible));
        }

        public void HandleSecondPasswordChanged()
        {
            // Uses ordinal string equality, so two null boxes count as a match and the popup stays
            // hidden until the boxes differ.
            SecondPasswordPopupVisible = Password1Text != Password2Text;
            HandlePropertyChanged(nameof(SecondPasswordPopupVisible));
        }

        // Actions

        private bool PreAction()
        {
            // Retrieve controls settings

            var email = UserName;
            var pwd1 = Password1Text;
            var pwd2 = Password2Text;

            // Do local validation

            if (String.IsNullOrEmpty(pwd1) || String.IsNullOrEmpty(pwd2))
                return false;

            // The mismatch popup only informs the user, so the match is enforced again here before
            // any network call.
            if (pwd1 != pwd2)
                return false;

            // UserName is sent only by RegisterBegin, so the email is checked only in that mode.
            if (RegisterOnly && !InputValidator.IsValidEmail(email))
                return false;

            // Controls are disabled only after every check passes, so input that fails validation
            // stays editable.
            ControlsEnabled = false;
            return true;
        }

        private async Task<bool> Execute(object parameter) // Is executed asynchronously
        {
            // Note: .NET marshalls back to the UI thread since this is invoked from async code.

            // Flush DNS to make server discovery possible

            DnsApi.FlushDNS();

            // Parameters

            var password = Password1Text;

            // Register and ChangeMyPassword return their bool result directly. The by-email mode
            // turns a NetworkActionResult into a bool and shows an error dialog itself. Any other
            // Mode value throws.
            switch (Mode)
            {
                case RegisterMode.Register:
                    {
                        return await app.Account.RegisterBegin(UserName, password);
                    }
                case RegisterMode.ChangeMyPassword:
                    {
                        return await app.Account.ChangeMyPassword(password);
                    }
                case RegisterMode.ChangePasswordByEmail:
                    {
                        var result = await app.Account.ChangePasswordByEmailPerform(password);
                        return HandleChangePasswordByEmailResult(result);
                    }
                default:
                    {
                        throw new InvalidOperationException();
                    }
            }
        }

        /// <summary>
        /// Only Success returns true. InvalidCode gets a specific message, and every other result
        /// is reported as a failed network request.
        /// </summary>
        private bool HandleChangePasswordByEmailResult(NetworkActionResult result)
        {
            switch (result)
            {
                case NetworkActionResult.Success:
                    {
                        return true;
                    }
                case NetworkActionResult.InvalidCode:
                    {
                        ShowError(Resources.Strings.CommonVerificationCodeIsInvalidErrorDialogText);
                        return false;
                    }
                default:
                    {
                        ShowError(Resources.Strings.ConnectionErrorNetworkRequestFailed);
                        return false;
                    }
            }
        }

        private void PostAction(bool success)
        {
            // Note: .NET marshalls back to the UI thread when this method is invoked from async code

            if (success)
                goNext();

            // Controls are re-enabled whether or not the call succeeded, and after goNext has run.
            ControlsEnabled = true;
        }
    }
}
