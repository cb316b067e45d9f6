using System.Windows.Controls;

namespace Ralmelix.Views.Main
{
	/// <summary>
	/// Interaction logic for SmartRoutingViewControl.xaml
	/// </summary>
	public partial class SmartRoutingViewControl : UserControl
	{
		public SmartRoutingViewControl()
		{
			InitializeComponent();
		}
	}
}
