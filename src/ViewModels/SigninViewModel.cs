/*
 * Declares the sign-in error kinds and screen modes; SigninError.None and SigninMode.SignIn are
 * the zero defaults.
 */
using Ralmelix.AppLogic;
using Ralmelix.Localization;
using Ralmelix.Resources;
using System.Windows;

namespace Ralmelix.ViewModels
{
    public enum SigninError
    {
        None,
        ConnectionFailed,
        BadCredentials,
        BadEmail,
        TooManyRequests
    }
    
    public enum SigninMode
    {
        SignIn,
        QRCode,
        ChangePasswordByEmail
    }
}
