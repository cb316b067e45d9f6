/*
 * View model for a failure dialog with two commands: retry, which only runs the hide callback
 * supplied by the caller, and support, which opens the account support address through the app
 * stub.
 */
using System;
using System.Threading.Tasks;
using Ralmelix.API;
using System.Windows.Input;
using Ralmelix.ViewModels.Utils;
using Ralmelix.AppLogic;

namespace Ralmelix.ViewModels
{
    public class VmAPIDetectionFailedDialog : PropertyChangedHandler
    {
        private Action hideDialog;

        public ICommand RetryCommand { get; }

        public ICommand ShowSupportChatCommand { get; }


        public VmAPIDetectionFailedDialog(Action hideDialog)
        {
            this.hideDialog = hideDialog;

            // Retry does no work of its own here; it only invokes the hide callback passed to the
            // constructor.
            RetryCommand = new ActionCommand(hideDialog);
            ShowSupportChatCommand = new ActionCommand(ShowSupportChat);
        }

        private async Task<bool> PerformUpdateAsync(object parameter)
        {
            return true;
        }

        private void PostUpdateAction(bool result)
        {
            hideDialog();
        }

        private void ShowSupportChat()
        {
            AppLogic.VpnAppStub.OpenUri(VpnAppAccount.SupportUri);
        }
    }
}
