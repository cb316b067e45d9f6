using System.Windows.Controls;

namespace Ralmelix.Views.Account
{
	/// <summary>
	/// Interaction logic for QRCodeViewControl.xaml
	/// </summary>
	public partial class QRCodeViewControl : UserControl
	{
		public QRCodeViewControl()
		{
			InitializeComponent();
		}
	}
}
