using System.Windows.Controls;

namespace Ralmelix.Views.Main
{
	/// <summary>
	/// Interaction logic for CustomServerQrViewControl.xaml
	/// </summary>
	public partial class CustomServerQrViewControl : UserControl
	{
		public CustomServerQrViewControl()
		{
			InitializeComponent();
		}
	}
}
