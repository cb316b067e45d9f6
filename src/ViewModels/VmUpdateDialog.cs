/*
 * Backs an update-offer dialog whose title and text come from the offer, with a localized header
 * as the fallback title. Download opens the offer URL; on success the dialog closes, and on
 * failure a network error is shown and the dialog stays open. Remind-later and close both only
 * hide the dialog.
 */
using System;
using System.Threading.Tasks;
using Ralmelix.API;
using System.Windows.Input;
using Ralmelix.ViewModels.Utils;
using Ralmelix.AppLogic;
using Ralmelix.Core;

namespace Ralmelix.ViewModels
{
    public class VmUpdateDialog : PropertyChangedHandler
    {
        private AppUpdateOffer appUpdateData;
        private Action hideDialog;

        public ICommand DownloadCommand { get; }
        public ICommand RemindLaterCommand { get; }
        public ICommand HideDialogCommand { get; }

        public string DialogTitle {
            get {
                // Falls back to the localized header when the offer or its title is null;
                // DialogText has no fallback and may return null.
                return appUpdateData?.Title ?? Resources.Strings.UpdateScreenFormHeaderText;
            }
        }
        public string DialogText {
            get {
                return appUpdateData?.Text;
            }
        }


        public Action<string> ShowError { get; set; } = VPNApp.ShowErrorDialog;


        public VmUpdateDialog(AppUpdateOffer appUpdateData, Action hideDialog)
        {
            this.appUpdateData = appUpdateData;
            this.hideDialog = hideDialog;

            DownloadCommand = new AsyncCommand<bool>(
                PerformUpdateAsync,
                PostUpdateAction);
            RemindLaterCommand = new ActionCommand(HideDialog);
            HideDialogCommand = new ActionCommand(HideDialog);
        }

        private async Task<bool> PerformUpdateAsync(object parameter)
        {
            // Returns false when there is no offer or the page could not be opened, and the post
            // action then shows the error instead of closing.
            return appUpdateData != null && VPNApp.OpenWebPageUrl(appUpdateData.Url);
        }

        private void PostUpdateAction(bool result)
        {
            if (!result)
            {
                ShowError(Resources.Strings.ConnectionErrorNetworkRequestFailed);
            }
            else
            {
                HideDialog();
            }
        }

        private void HideDialog()
        {
            hideDialog();
        }
    }
}
