/*
 * Builds the share screen's data once at construction: the account's share link as text and as a
 * QR image, plus commands that open the affiliate help page or a prefilled email. Nothing changes
 * afterwards, so no property raises notifications.
 */
using Ralmelix.AppLogic;
using Ralmelix.ViewModels.Utils;
using QRCoder;
using QRCoder.Xaml;
using System;
using System.Windows.Input;
using System.Windows.Media;


namespace Ralmelix.ViewModels
{
    public class VmShare : PropertyChangedHandler
    {
        public String ShareUri { get; }
        public String AffiliateSystemKbUri { get; }
        public ImageSource ShareQrImage { get; }
        public ICommand AffiliateSystemeLinkCommand { get; }
        public ICommand ShareByEmailCommand { get; }

        public VmShare(IAppStub app)
        {
            ShareUri = app.Account.ShareUri.ToString();
            AffiliateSystemKbUri = app.Account.AffiliateSystemKbUri.ToString();
            // Uses error-correction level M, and GetGraphic(10) draws each QR module ten units
            // wide; both generator objects are disposed once the drawing exists.
            using (var qrCodeData = QRCodeGenerator.GenerateQrCode(ShareUri, QRCodeGenerator.ECCLevel.M))
            {
                using (var xamlRenderer = new XamlQRCode(qrCodeData))
                {
                    ShareQrImage = xamlRenderer.GetGraphic(10);
                }
            }

            AffiliateSystemeLinkCommand = new ActionCommand(() =>
            {
                VpnAppStub.OpenUri(app.Account.AffiliateSystemKbUri);
            });

            // Subject and body are escaped once here, so the email command always sends the values
            // read at construction, and the recipient is left empty for the user to fill.
            var subject = Uri.EscapeDataString(app.Account.ShareText);
            var body = Uri.EscapeUriString(app.Account.ShareUri.ToString());
            ShareByEmailCommand = new ActionCommand(() =>
            {
                VpnAppStub.OpenUri(new Uri("mailto:?to=&subject=" + subject + "&body=" + body));
            });
        }
    }
}
