/*
 * Read-only view model for the QR dialog: it builds the entry's link, renders it once at
 * construction, and reports whether the entry has a non-empty password.
 */
using System.Windows;
using System.Windows.Input;
using Ralmelix.AppLogic;
using Ralmelix.Core;
using Ralmelix.ViewModels.Utils;

namespace Ralmelix.ViewModels
{
    // One server's link rendered as a QR code.
    public class VmCustomServerQr
    {
        public string Name { get; }
        public System.Windows.Media.ImageSource QrImage { get; }
        public bool HasPassword { get; }

        public ICommand CloseCommand { get; }

        public VmCustomServerQr(CustomServerEntry entry, System.Action hideDialog)
        {
            Name = entry.Server.Name;
            QrImage = CustomServerTransfer.QrCode(CustomServerLink.Make(entry));
            HasPassword = !string.IsNullOrEmpty(entry.Password);

            CloseCommand = new ActionCommand(hideDialog);
        }
    }
}
