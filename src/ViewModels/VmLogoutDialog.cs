/*
 * Standalone logout confirmation view model. Confirm awaits the supplied logout function, then
 * hides the dialog and navigates to sign-in; the hide command only closes the dialog.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Ralmelix.ViewModels.Utils;

namespace Ralmelix.ViewModels
{
    public class VmLogoutDialog
    {
        Func<Task> performLogoutFn;
        Action goToSignin;
        Action hideDialog;

        public ICommand Logout_ConfirmCommand { get; }
        public ICommand HideDialogCommand { get; }

        public VmLogoutDialog(Func<Task> performLogoutFn, Action goToSignin, Action hideDialog )
        {
            this.performLogoutFn = performLogoutFn;
            this.goToSignin = goToSignin;
            this.hideDialog = hideDialog;

            Logout_ConfirmCommand = new AsyncCommand<bool>(
                PerformLogoutAsync,
                PostLogoutAction);
            HideDialogCommand = new ActionCommand( this.hideDialog );
        }

        /// <summary>
        /// The returned flag is always true, whatever the logout function did.
        /// </summary>
        private async Task<bool> PerformLogoutAsync(object parameter)
        {
            await performLogoutFn();
            return true;
        }

        /// <summary>
        /// Runs after the logout task completes; the boolean is not inspected, and the dialog is
        /// hidden before navigation.
        /// </summary>
        private void PostLogoutAction(bool logoutResult)
        {
            hideDialog();
            goToSignin();
        }
    }
}
