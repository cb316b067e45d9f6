/*
 * Prepares the share screen from the account: its share and affiliate link texts, a QR image of
 * the share link, and commands that open the affiliate page or a prefilled email. Everything is
 * computed once in the constructor.
 */
using System;
using System.Windows.Input;
using Ralmelix.ViewModels.Utils;
using Ralmelix.AppLogic;
using System.Windows.Media;

namespace Ralmelix.ViewModels
{
	public class VmShare : PropertyChangedHandler
	{
		public string ShareUri { get; }
		public string AffiliateSystemKbUri { get; }

		public ImageSource ShareQrImage { get; }
		public ICommand AffiliateSystemeLinkCommand { get; }
		public ICommand ShareByEmailCommand { get; }

		public VmShare(IAppStub app)
		{
			ShareUri = app.Account.ShareUri.ToString();
			AffiliateSystemKbUri = app.Account.AffiliateSystemKbUri.ToString();

			// Medium error correction with forced UTF-8 at 10 pixels per module; both the code
			// data and the renderer are disposed once the image has been produced.
			using (var data = QRCoder.QRCodeGenerator.GenerateQrCode(ShareUri,
				QRCoder.QRCodeGenerator.ECCLevel.M, forceUtf8: true))
			using (var qr = new QRCoder.Xaml.XamlQRCode(data))
				ShareQrImage = qr.GetGraphic(pixelsPerModule: 10);
			
			AffiliateSystemeLinkCommand = new ActionCommand(() => {
				VpnAppStub.OpenUri(app.Account.AffiliateSystemKbUri);
			});

			// The subject is percent-encoded with EscapeDataString so it fits inside the mailto
			// query; the body uses EscapeUriString.
			var mailSubject = Uri.EscapeDataString(app.Account.ShareText);
			var mailBody = Uri.EscapeUriString(app.Account.ShareUri.ToString());

			ShareByEmailCommand = new ActionCommand(() =>{
				VpnAppStub.OpenUri(new Uri("mailto:?to=&subject=" + mailSubject + "&body=" + mailBody));
			});
		}
	}
}
