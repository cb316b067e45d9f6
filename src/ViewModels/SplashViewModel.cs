/*
 * Splash screen error kinds and loading stages; SplashError.None is the default, and DetectingAPI
 * is the first status.
 */
using Ralmelix.AppLogic;
using System.Windows;
using Ralmelix.Resources;
using System.Windows.Threading;

namespace Ralmelix.ViewModels
{
    public enum SplashError
    {
        None, ConnectionFailed, BadCredentials
    }

    public enum SplashLoadingStatus
    {
        DetectingAPI,
        CheckingForUpdates,
        UpdatingSmartRoutes
    }
}
