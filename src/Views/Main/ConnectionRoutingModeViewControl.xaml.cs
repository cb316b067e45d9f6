using System.Windows.Controls;

namespace Ralmelix.Views.Main
{
	/// <summary>
	/// Interaction logic for ConnectionRoutingModeViewControl.xaml
	/// </summary>
	public partial class ConnectionRoutingModeViewControl : UserControl
	{
		public ConnectionRoutingModeViewControl()
		{
			InitializeComponent();
		}
	}
}
