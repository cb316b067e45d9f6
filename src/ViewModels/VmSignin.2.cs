/*
 * Drives a sign-in screen in one of three modes: password sign-in, starting a password reset by
 * email, or sign-in by scanning a QR code. ProceedCommand is built from CanProceed, BeforeProceed,
 * ExecuteActions and AfterProceed, and network results are mapped to a SigninError that the view
 * shows. In QR mode the constructor fetches a login token at once and shows it as a QR image. A
 * timer then polls LoginWithToken until it succeeds, the token expires and is refreshed, or
 * CancelCommand cancels the shared token source.
 */
using Ralmelix.API;
using Ralmelix.AppLogic;
using Ralmelix.ViewModels.Utils;
using QRCoder;
using QRCoder.Xaml;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;


namespace Ralmelix.ViewModels
{
    public class VmSignin : PropertyChangedHandler
    {
        private IAppStub app;
        private Action goNext;

        public SigninMode Mode { get; }
        public bool SigninOnly => Mode == SigninMode.SignIn;
        private SigninError _Error;
        public SigninError Error
        {
            get { return _Error; }
            set
            {
                _Error = value;
                HandlePropertyChanged(() => Error);
                HandlePropertyChanged(() => ErrorVisible);
            }
        }

        public bool ErrorVisible => Error != SigninError.None;

        private string _UserName = string.Empty;
        public string UserName
        {
            get { return _UserName; }
            set
            {
                _UserName = value;
                HandlePropertyChanged(() => UserName);
                // Re-evaluates CanProceed, which in SignIn mode needs both the user name and the
                // password to be non-empty.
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
                HandlePropertyChanged(() => ControlsEnabled);
            }
        }

        private string _PasswordText = string.Empty;
        public string PasswordText
        {
            get { return _PasswordText; }
            set
            {
                _PasswordText = value;
                HandlePropertyChanged(() => PasswordText);
                ProceedCommand.UpdateCanExecute();
            }
        }

        private int _PasswordLength;
        public int PasswordLength
        {
            get { return _PasswordLength; }
            // Stored without raising a change notification.
            set { _PasswordLength = value; }
        }

        private ImageSource _SignInQrImage;
        public ImageSource SignInQrImage
        {
            get { return _SignInQrImage; }
            set
            {
                _SignInQrImage = value;
                HandlePropertyChanged(() => SignInQrImage);
            }
        }

        public AsyncCommand<bool> ProceedCommand { get; }

        public ICommand CancelCommand { get; }
        public ICommand ForgotPasswordCommand { get; }
        public ICommand SignInWithQRCodeCommand { get; set; }

        private GenerateLoginTokenMethodData LoginTokenData { get; set; }
        private Timer loginWithQRCodeTimer;
        private bool IsTryingToLoginWithQRCode;
        /// <summary>
        /// One source per view model, never reset: once CancelCommand cancels it, any pending token
        /// fetch or QR login attempt of this instance stops for good.
        /// </summary>
        private readonly CancellationTokenSource qrLoginCancellation = new CancellationTokenSource();

        public VmSignin(SigninMode mode, IAppStub app, Action goNext, Action goBack, Action goToChangePassword, Action goToQRCode)
        {
            Mode = mode;
            this.app = app;
            this.goNext = goNext;

            ProceedCommand = new AsyncCommand<bool>(ExecuteActions, BeforeProceed, AfterProceed, CanProceed);
            CancelCommand = new ActionCommand(() =>
            {
                // Cancels before clearing state, so an in-flight RetrieveLoginToken or TryToLogin
                // sees the cancellation after its await and does not put a token or image back.
                qrLoginCancellation.Cancel();
                LoginTokenData = null;
                SignInQrImage = null;
                StopTimer();
                goBack();
            });
            ForgotPasswordCommand = new ActionCommand(goToChangePassword);
            SignInWithQRCodeCommand = new ActionCommand(goToQRCode);

            // QR mode needs no user input, so the token is requested as soon as the view model
            // exists.
            if (mode == SigninMode.QRCode)
                ProceedCommand.Execute(null);
        }

        private bool CanProceed()
        {
            // Only password sign-in gates the command on input; the email mode is checked in
            // BeforeProceed instead, and QR mode is always allowed.
            if (Mode == SigninMode.SignIn)
            {
                return UserName.Length > 0 && PasswordText.Length > 0;
            }

            return true;
        }

        private bool BeforeProceed()
        {
            // Clears any earlier error so a retry starts with nothing shown; a bad email stops
            // here with BadEmail while the controls stay enabled.
            Error = SigninError.None;

            if (Mode == SigninMode.ChangePasswordByEmail)
            {
                // Validate Email
                if (false == InputValidator.IsValidEmail(UserName))
                {
                    Error = SigninError.BadEmail;
                    return false;
                }
            }

            // Stays disabled until AfterProceed re-enables it.
            ControlsEnabled = false;

            return true;
        }

        private async Task<bool> ExecuteActions(object parameter)
        {
            DnsApi.FlushDNS();

            // Inputs are read once before awaiting, so edits made while the request runs do not
            // affect it.
            var userName = UserName;

            switch (Mode)
            {
                case SigninMode.SignIn:
                    var password = PasswordText;

                    var signInResult = await app.Account.Login(userName, password);
                    switch (signInResult)
                    {
                        case NetworkActionResult.Success:
                            Error = SigninError.None;
                            return true;

                        case NetworkActionResult.Failure:
                            Error = SigninError.BadCredentials;
                            return false;

                        case NetworkActionResult.ConnectionError:
                            Error = SigninError.ConnectionFailed;
                            return false;

                        case NetworkActionResult.TooManyRequests:
                            Error = SigninError.TooManyRequests;
                            return false;

                        // Unmapped results return false without setting an error, and since
                        // BeforeProceed cleared it, nothing is shown to the user.
                        default:
                            return false;
                    }

                case SigninMode.ChangePasswordByEmail:
                    var changeResult = await app.Account.ChangePasswordByEmailBegin(userName);
                    switch (changeResult)
                    {
                        case NetworkActionResult.Success:
                            Error = SigninError.None;
                            return true;

                        // In this mode Failure means the address was not accepted, so it is
                        // reported as BadEmail.
                        case NetworkActionResult.Failure:
                            Error = SigninError.BadEmail;
                            return false;

                        case NetworkActionResult.ConnectionError:
                            Error = SigninError.ConnectionFailed;
                            return false;

                        case NetworkActionResult.TooManyRequests:
                            Error = SigninError.TooManyRequests;
                            return false;

                        default:
                            return false;
                    }

                // Success here only means a token was fetched; navigation happens later from
                // TryToLogin.
                case SigninMode.QRCode:
                    return await RetrieveLoginToken();

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void StopTimer()
        {
            // Disables future callbacks before dropping the reference; a tick already posted still
            // reaches TryToLogin, which checks LoginTokenData and the cancellation itself.
            loginWithQRCodeTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            loginWithQRCodeTimer = null;
        }

        private async Task<bool> RetrieveLoginToken()
        {
            // The old timer, token and image are cleared first so an expired code is neither shown
            // nor polled while the new one is fetched.
            StopTimer();

            LoginTokenData = null;
            SignInQrImage = null;

            var result = await app.Account.GenerateLoginToken();
            // If the screen was cancelled during the request, the new token is discarded.
            if (qrLoginCancellation.IsCancellationRequested)
                return false;

            if (result.Result == NetworkActionResult.Success)
            {
                LoginTokenData = result.Data;
                if (LoginTokenData != null && LoginTokenData.LoginToken != null)
                {
                    GenerateQRCode(LoginTokenData.LoginToken);
                    StartLoginWithQRCodeTimer(LoginTokenData.ExpireDate);
                }

                // Returns true on Success even when no token came back; in that case no QR image
                // is drawn and no timer is started.
                return true;
            }

            return false;
        }

        private void GenerateQRCode(string token)
        {
            using (var qrCodeData = QRCodeGenerator.GenerateQrCode(token, QRCodeGenerator.ECCLevel.M))
            {
                using (var xamlRenderer = new XamlQRCode(qrCodeData))
                {
                    // SignInQrImage is bound by the view, so the image is produced and assigned
                    // through the main thread.
                    VPNApp.InvokeOnMainThread(() =>
                    {
                        SignInQrImage = xamlRenderer.GetGraphic(10);
                    });
                }
            }
        }

        private void StartLoginWithQRCodeTimer(DateTime? expireDate)
        {
            // Due time 0 makes the first tick immediate, followed by one tick every 5000 ms.
            loginWithQRCodeTimer = new Timer(TimerCallback, null, 0, 5000);
        }

        private void TimerCallback(object o)
        {
            // Timer callbacks run on a pool thread, so each tick posts the attempt to the main
            // thread; the returned task is not awaited.
            VPNApp.InvokeOnMainThread(() =>
            {
                TryToLogin();
            });
        }

        private async Task TryToLogin()
        {
            // Each attempt waits 5 s first, so with ticks every 5 s a new call often arrives while
            // the previous one is still waiting on the network, and the flag check below turns it
            // away.
            await Task.Delay(5000);

            var cancellation = qrLoginCancellation.Token;
            // Skips when an attempt is already running, no token is held, or the screen was
            // cancelled.
            if (IsTryingToLoginWithQRCode || LoginTokenData == null || cancellation.IsCancellationRequested)
                return;

            IsTryingToLoginWithQRCode = true;

            var result = await app.Account.LoginWithToken(LoginTokenData.LoginToken, cancellation);
            if (cancellation.IsCancellationRequested)
            {
                // Login succeeded but cancellation won the race, so ensure no stale token is set
                if (result == NetworkActionResult.Success)
                    await app.Account.Logout();

                return;
            }

            switch (result)
            {
                case NetworkActionResult.Success:

                    Error = SigninError.None;
                    LoginTokenData = null;
                    StopTimer();
                    VPNApp.InvokeOnMainThread(() =>
                    {
                        goNext();
                    });

                    return;

                case NetworkActionResult.LoginTokenHasExpired:

                    // An expired token makes the command fetch a fresh one, and RetrieveLoginToken
                    // restarts the timer for it.
                    ProceedCommand.Execute(null);

                    break;
            }
            // Other results, failures included, only clear the flag so the next tick retries with
            // the same token; after a success the flag stays set, which stops any tick still in
            // flight.
            IsTryingToLoginWithQRCode = false;
        }

        private void AfterProceed(bool success)
        {
            ControlsEnabled = true;

            // In QR mode the command only fetched a token, so navigation is left to TryToLogin.
            if (Mode != SigninMode.QRCode)
            {
                if (success)
                    goNext();
            }
        }
    }
}
