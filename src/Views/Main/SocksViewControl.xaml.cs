using System.Windows.Controls;

namespace Ralmelix.Views.Main
{
	/// <summary>
	/// Interaction logic for SocksViewControl.xaml
	/// </summary>
	public partial class SocksViewControl : UserControl
	{
		public SocksViewControl()
		{
			InitializeComponent();
		}
	}
}
