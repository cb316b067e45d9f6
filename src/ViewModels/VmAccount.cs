/*
 * Runs the signed-out screen flow of splash, sign-in, QR sign-in, registration, e-mail password
 * reset and change of own password, showing one screen at a time in CurrentView. Each step builds
 * a fresh view model and control through DisplayView. It hands that screen callbacks that are
 * other methods of this class, so screens change only through those callbacks. The only shared
 * state is app and showMainView, which is handed to the screens that lead out of this flow.
 */
using Ralmelix.AppLogic;
using Ralmelix.ViewModels.Utils;
using Ralmelix.Views.Account;
using System;
using System.Windows.Controls;

namespace Ralmelix.ViewModels
{
    public class VmAccount : PropertyChangedHandler
    {
        /// <summary>
        /// Chooses which screen the constructor opens first; VmRoot picks one per entry point.
        /// </summary>
        public enum InitialView { Splash, SignIn, ChangeMyPassword, Register }

        IAppStub app;

        Control _currentView;
        public Control CurrentView
        {
            get => _currentView;
            set {
                _currentView = value;
                HandlePropertyChanged(nameof(CurrentView));
            }
        }

        /// <summary>
        /// Handed on to the splash, sign-in, QR and change-password screens; this class never calls
        /// it itself.
        /// </summary>
        Action showMainView;

        public VmAccount(
            IAppStub app,
            Action showMainView,
            InitialView initialView
        )
        {
            this.app = app;
            this.showMainView = showMainView;

            // Values outside the four named members, such as an int cast to the enum, reach
            // default and throw, so a VmAccount is never built without a current view.
            switch (initialView)
            {
                case InitialView.Splash: ShowSplash(); break;
                case InitialView.SignIn: ShowSignin(); break;
                case InitialView.ChangeMyPassword: ChangeMyPassword(); break;
                case InitialView.Register: ShowRegister(); break;
                default: throw new InvalidOperationException();
            }
        }

        void ShowSplash()
        {
            var splash = new VmSplash(app, showMainView, ShowSignin);
            DisplayView<SplashViewControl, VmSplash>(splash);
            // Started here, not when the view loads: a minimized start shows no window but does the same work.
            splash.ProceedCommand.Execute(null);
        }

        void ShowSignin()
        {
            DisplayView<SigninViewControl, VmSignin>(
                new VmSignin(
                    SigninMode.SignIn,
                    app,
                    showMainView,
                    ShowRegister,
                    ChangePasswordByEmail,
                    SignInWithQRCode
                )
            );
        }

        void ShowRegister()
        {
            // Registration is a three-step chain. The register form's goNext shows code entry,
            // whose success shows the congratulation screen, which returns to sign-in. The code
            // screen's back action starts over with a new VmRegister.
            DisplayView<RegisterViewControl, VmRegister>(
                new VmRegister(app, RegisterMode.Register, goNext: () => {
                    // app.Account.VerificationCodeEmail is read when goNext runs, after the
                    // register step, not when this chain is built.
                    DisplayView<VerificationCodeViewControl, VmVerificationCode>(
                        new VmVerificationCode(
                            app.Account.VerificationCodeEmail,
                            app.Account.RegisterConfirm,
                            () => {
                                DisplayView<CongratulationViewControl, VmCongratulationMessage>(
                                    new VmCongratulationMessage(CongratulationMessage.Registered, ShowSignin)
                                );
                            },
                            ShowRegister
                        )
                    );
                }, goBack: ShowSignin)
            );
        }

        void ChangePasswordByEmail()
        {
            // Reuses the sign-in screen in reset mode. The argument in the slot where ShowSignin
            // passes showMainView opens code entry here instead. The change-password route is null
            // because this screen is that route.
            DisplayView<SigninViewControl, VmSignin>(
                new VmSignin(
                    SigninMode.ChangePasswordByEmail,
                    app,

                    () => {
                        // The code is checked with ChangePasswordByEmailCheckCode rather than
                        // RegisterConfirm; success opens the register form in reset mode for the
                        // new password.
                        DisplayView<VerificationCodeViewControl, VmVerificationCode>(
                            new VmVerificationCode(
                                app.Account.VerificationCodeEmail,
                                app.Account.ChangePasswordByEmailCheckCode,
                                () => {
                                    DisplayView<RegisterViewControl, VmRegister>(
                                        new VmRegister(
                                            app,
                                            RegisterMode.ChangePasswordByEmail,
                                            goNext: () => {
                                                DisplayView<CongratulationViewControl, VmCongratulationMessage>(
                                                    new VmCongratulationMessage(CongratulationMessage.PasswordChanged, ShowSignin)
                                                );
                                            },
                                            goBack: ShowSignin
                                        )
                                    );
                                },
                                ShowSignin
                            )
                        );
                    },
                    goBack: ShowSignin,
                    goToChangePassword: null,
                    goToQRCode: SignInWithQRCode
                )
            );
        }

        void SignInWithQRCode()
        {
            // VmSignin sits behind the QR control, and goToQRCode points back to this method, so
            // choosing QR again builds a fresh screen.
            DisplayView<QRCodeViewControl, VmSignin>(
                new VmSignin(
                    SigninMode.QRCode,
                    app,
                    showMainView,
                    goBack: ShowSignin,
                    goToChangePassword: null,
                    goToQRCode: SignInWithQRCode
                )
            );
        }

        void ChangeMyPassword()
        {
            // Used while signed in, so goBack returns to the main view rather than to sign-in;
            // success still ends on the sign-in screen through the congratulation message.
            DisplayView<RegisterViewControl, VmRegister>(
                new VmRegister(
                    app,
                    RegisterMode.ChangeMyPassword,
                    goNext: () => {
                        DisplayView<CongratulationViewControl, VmCongratulationMessage>(
                            new VmCongratulationMessage(CongratulationMessage.PasswordChanged, ShowSignin)
                        );
                    },
                    goBack: showMainView
                )
            );
        }


        /// <summary>
        /// Every screen change passes through here; the view model becomes the control's
        /// DataContext through the MkView overload that takes an instance.
        /// </summary>
        void DisplayView<TView, TViewModel>(TViewModel viewModel)
            where TView : Control, new()
            where TViewModel : class
        {
            CurrentView = ViewInstantiation.MkView<TView, TViewModel>(viewModel);
        }
    }
}
