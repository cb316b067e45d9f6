/*
 * Drives the sign-in screen in three modes: username and password login, the first email step of a
 * password change, and QR-code login. Each mode runs through ProceedCommand. Its before-step
 * clears the error, checks the email in change-password mode and disables the controls. Its action
 * calls the account API and maps the network result to a SigninError. Its after-step re-enables
 * the controls and moves on after success, except in QR mode. In QR mode the constructor starts
 * the command at once: it fetches a login token, shows it as a QR image and starts a timer that
 * keeps trying a token login. Polling ends when a login succeeds, restarts with a fresh token when
 * the token expires, and stops when Cancel trips the shared cancellation source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using Ralmelix.API;
using Ralmelix.AppLogic;
using Ralmelix.Core;
using Ralmelix.ViewModels.Utils;
using QRCoder;
using QRCoder.Xaml;

namespace Ralmelix.ViewModels
{
    public class VmSignin : PropertyChangedHandler
    {
        #region Properties

        public SigninMode Mode { get; }

        public bool SigninOnly => Mode == SigninMode.SignIn;

        private SigninError _Error;
        public SigninError Error
        {
            get { return _Error; }
            set
            {
                _Error = value;

                // ErrorVisible is derived from Error, so both names are raised on every change.
                HandlePropertyChanged("Error");
                HandlePropertyChanged("ErrorVisible");
            }
        }

        public bool ErrorVisible => (Error != SigninError.None);

        private string _UserName = string.Empty;

        public string UserName
        {
            get { return _UserName; }
            set
            {
                _UserName = value;

                HandlePropertyChanged("UserName");

                // Refreshes ProceedCommand so that CanProceed sees the new user name.
                ProceedCommand.UpdateCanExecute();
            }
        }

        private bool _ControlsEnabled = true;

        public bool ControlsEnabled
        {
            get { return _ControlsEnabled; }
            set
            {
                _ControlsEnabled = value;

                HandlePropertyChanged("ControlsEnabled");
            }
        }

        private string _PasswordText = string.Empty;

        public string PasswordText
        {
            get { return _PasswordText; }
            set
            {
                _PasswordText = value;

                HandlePropertyChanged("PasswordText");

                // Same refresh as for UserName; both fields feed CanProceed in SignIn mode.
                ProceedCommand.UpdateCanExecute();
            }
        }

        private int _PasswordLength;

        public int PasswordLength
        {
            get { return _PasswordLength; }
            set
            {
                _PasswordLength = value;
            }
        }

        private ImageSource _SignInQrImage;

        public ImageSource SignInQrImage
        {
            get { return _SignInQrImage; }
            set
            {
                _SignInQrImage = value;

                HandlePropertyChanged("SignInQrImage");
            }
        }

        public AsyncCommand<bool> ProceedCommand { get; }

        public ICommand CancelCommand { get; }

        public ICommand ForgotPasswordCommand { get; }

        public ICommand SignInWithQRCodeCommand { get; set; }

        #endregion Properties

        #region Private Variables

        private IAppStub app;

        private Action goNext;

        #endregion Private Variables

        #region QR Code

        /// <summary>
        /// Token from the last GenerateLoginToken call; while it is null, TryToLogin returns
        /// without calling the server.
        /// </summary>
        private GenerateLoginTokenMethodData LoginTokenData;

        /// <summary>
        /// Fires TimerCallback every five seconds while a QR code is shown; StopTimer halts it and
        /// drops the reference.
        /// </summary>
        private System.Threading.Timer loginWithQRCodeTimer;

        /// <summary>
        /// Set while a token login call is in flight, so ticks that overlap it return at once
        /// instead of sending parallel logins.
        /// </summary>
        private bool IsTryingToLoginWithQRCode;
        /// <summary>
        /// Created once per view model and cancelled by CancelCommand. It is never reset, so after
        /// Cancel every later QR step returns early.
        /// </summary>
        private readonly CancellationTokenSource qrLoginCancellation = new CancellationTokenSource();

        #endregion QR Code

        #region Constructor

        public VmSignin(SigninMode mode, IAppStub app, Action goNext, Action goBack, Action goToChangePassword, Action goToQRCode)
        {
            Mode = mode;

            this.app = app;
            this.goNext = goNext;

            ProceedCommand = new AsyncCommand<bool>(ExecuteActions, BeforeProceed, AfterProceed, CanProceed);

            // Cancels first so that an in-flight token fetch or login sees it, then clears the
            // token, image and timer before navigating back.
            CancelCommand = new ActionCommand(() =>
            {
                qrLoginCancellation.Cancel();

                LoginTokenData = null;

                SignInQrImage = null;

                StopTimer();

                goBack.Invoke();
            });

            ForgotPasswordCommand = new ActionCommand(goToChangePassword);

            SignInWithQRCodeCommand = new ActionCommand(goToQRCode);

            // QR mode needs no user input, so the token fetch starts as soon as the view model
            // exists.
            if (mode == SigninMode.QRCode)
            {
                ProceedCommand.Execute(null);
            }
        }

        #endregion Constructor

        #region Actions

        private bool CanProceed()
        {
            // Only SignIn mode needs input, with both fields non-empty. Every other mode can
            // proceed here; change-password mode gets its email check in BeforeProceed instead.
            return (Mode != SigninMode.SignIn || (UserName.Length > 0 && PasswordText.Length > 0));
        }

        private bool BeforeProceed()
        {
            // Clears the last error before each attempt. A bad email stops here with BadEmail,
            // before the controls are disabled.
            Error = SigninError.None;

            if (Mode == SigninMode.ChangePasswordByEmail)
            {
                if (!InputValidator.IsValidEmail(UserName))
                {
                    Error = SigninError.BadEmail;

                    return false;
                }
            }

            ControlsEnabled = false;

            return true;
        }

        /// <summary>
        /// Returns true only for a successful login, a successful email step or a retrieved token.
        /// Any other result ends in false, and a mode outside the three known values throws.
        /// </summary>
        private async Task<bool> ExecuteActions(object parameter)
        {
            // Login
            // OR
            // Change password
            // OR
            // Retrieve login token

            // Flush DNS
            DnsApi.FlushDNS();

            // Capture user input
            var userName = UserName;

            // Execute action by mode
            switch (Mode)
            {
                case SigninMode.SignIn:
                    {
                        var password = PasswordText;

                        // Login
                        var result = await app.Account.Login(userName, password);

                        switch (result)
                        {
                            case NetworkActionResult.Success:
                                {
                                    Error = SigninError.None;

                                    return true;
                                }

                            case NetworkActionResult.Failure:
                                {
                                    Error = SigninError.BadCredentials;

                                    return false;
                                }

                            case NetworkActionResult.ConnectionError:
                                {
                                    Error = SigninError.ConnectionFailed;

                                    return false;
                                }

                            case NetworkActionResult.TooManyRequests:
                                {
                                    Error = SigninError.TooManyRequests;

                                    return false;
                                }
                        }

                        break;
                    }

                case SigninMode.ChangePasswordByEmail:
                    {
                        // Change password, step-1: email verification code
                        var result = await app.Account.ChangePasswordByEmailBegin(userName);

                        switch (result)
                        {
                            case NetworkActionResult.Success:
                                {
                                    Error = SigninError.None;

                                    return true;
                                }

                            case NetworkActionResult.Failure:
                                {
                                    // In this mode a Failure from the server is shown as BadEmail,
                                    // not BadCredentials.
                                    Error = SigninError.BadEmail;

                                    return false;
                                }

                            case NetworkActionResult.ConnectionError:
                                {
                                    Error = SigninError.ConnectionFailed;

                                    return false;
                                }

                            case NetworkActionResult.TooManyRequests:
                                {
                                    Error = SigninError.TooManyRequests;

                                    return false;
                                }
                        }

                        break;
                    }

                case SigninMode.QRCode:
                    {
                        // Retrieve login token
                        return await RetrieveLoginToken();
                    }

                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Reached when the call returns a result that none of the inner cases list.
            return false;
        }

        #endregion Actions

        #region QR Code

        private void StopTimer()
        {
            // Both due time and period of -1 are infinite, which stops further callbacks before
            // the reference is dropped.
            loginWithQRCodeTimer?.Change(-1, -1);
            loginWithQRCodeTimer = null;
        }

        private async Task<bool> RetrieveLoginToken()
        {
            // Stops polling and clears the old token and image before the fetch, so a stale token
            // is not polled while a new one is requested.
            StopTimer();

            LoginTokenData = null;

            SignInQrImage = null;

            var retrieveTokenResult = await app.Account.GenerateLoginToken();

            // A Cancel that arrives during the fetch discards the result.
            if (qrLoginCancellation.IsCancellationRequested)
            {
                return false;
            }

            if (retrieveTokenResult.Result == NetworkActionResult.Success)
            {
                LoginTokenData = retrieveTokenResult.Data;

                // Success without token data still returns true, but no QR image is shown and no
                // timer is started.
                if (LoginTokenData != null && LoginTokenData.LoginToken != null)
                {
                    // The QrCode string is preferred as the image payload, with the bare
                    // LoginToken used when it is null; polling uses LoginToken either way.
                    GenerateQRCode(LoginTokenData.QrCode ?? LoginTokenData.LoginToken);
                    StartLoginWithQRCodeTimer(LoginTokenData.ExpireDate);
                }

                return true;
            }

            return false;
        }

        private void GenerateQRCode(string payload)
        {
            using (var qrCodeData = QRCodeGenerator.GenerateQrCode(payload, QRCodeGenerator.ECCLevel.M, true))
            using (var xamlRenderer = new XamlQRCode(qrCodeData))
            {
                // The drawing is produced and assigned through InvokeOnMainThread, so the bound
                // property changes on the UI thread.
                VPNApp.InvokeOnMainThread(() => { SignInQrImage = xamlRenderer.GetGraphic(10); });
            }
        }

        // Starts a timer to signin with QR code after generating it.
        private void StartLoginWithQRCodeTimer(DateTime? expireDate)
        {
            // A due time of 0 and a period of 5000 ms give a first tick at once and then one every
            // five seconds, each on a thread-pool thread.
            loginWithQRCodeTimer = new Timer(TimerCallback, null, 0, 5000);
        }

        private void TimerCallback(Object o)
        {
            // Each tick moves to the UI thread and starts TryToLogin without awaiting it; the
            // in-flight flag is what keeps attempts from overlapping.
            VPNApp.InvokeOnMainThread(() =>
            {
                TryToLogin();
            });
        }

        private async Task TryToLogin()
        {
            // Each attempt first waits five more seconds, so the first try comes about five
            // seconds after the QR code appears, then about every five seconds.
            await Task.Delay(5000);

            var cancellation = qrLoginCancellation.Token;

            // Checked after the delay, so a Cancel or a finished login during the wait prevents
            // the call.
            if (IsTryingToLoginWithQRCode || LoginTokenData == null || cancellation.IsCancellationRequested)
            {
                return;
            }

            IsTryingToLoginWithQRCode = true;

            var result = await app.Account.LoginWithToken(LoginTokenData.LoginToken, cancellation);

            // If Cancel arrived while the call was running, a login that still succeeded is undone
            // with Logout, so backing out does not leave the user signed in.
            if (cancellation.IsCancellationRequested)
            {
                if (result == NetworkActionResult.Success)
                {
                    await app.Account.Logout();
                }

                return;
            }

            switch (result)
            {
                case NetworkActionResult.Success:
                    {
                        Error = SigninError.None;

                        LoginTokenData = null;

                        StopTimer();

                        // Navigation is sent to the UI thread. The in-flight flag stays set and
                        // the timer is stopped, so no later tick tries again.
                        VPNApp.InvokeOnMainThread(() => { goNext.Invoke(); });

                        return;
                    }

                case NetworkActionResult.LoginTokenHasExpired:
                    {
                        // An expired token reruns ProceedCommand, which fetches a new token and QR
                        // code and restarts the timer.
                        ProceedCommand.Execute(null);

                        break;
                    }
            }

            // Any other result clears the flag, so the next tick retries with the same token.
            IsTryingToLoginWithQRCode = false;
        }

        #endregion QR Code

        #region After Action

        private void AfterProceed(bool success)
        {
            // The controls come back in every mode. In QR mode a successful token fetch does not
            // navigate; navigation waits for TryToLogin.
            ControlsEnabled = true;

            if (Mode != SigninMode.QRCode)  //QR Code needs to remain disabled to allow continuous sign in
            {
                if (success)
                {
                    goNext.Invoke();
                }
            }
        }

        #endregion After Action
    }
}
