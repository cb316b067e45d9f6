using System.Windows.Controls;

namespace Ralmelix.Views.Main
{
	/// <summary>
	/// Interaction logic for OutboundAdapterViewControl.xaml
	/// </summary>
	public partial class OutboundAdapterViewControl : UserControl
	{
		public OutboundAdapterViewControl()
		{
			InitializeComponent();
		}
	}
}
