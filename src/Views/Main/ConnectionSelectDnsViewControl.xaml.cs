using System.Windows.Controls;

namespace Ralmelix.Views.Main
{
	/// <summary>
	/// Interaction logic for ConnectionSelectDnsViewControl.xaml
	/// </summary>
	public partial class ConnectionSelectDnsViewControl : UserControl
	{
		public ConnectionSelectDnsViewControl()
		{
			InitializeComponent();
		}
	}
}
