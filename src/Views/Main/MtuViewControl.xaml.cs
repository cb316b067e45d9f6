using System.Windows.Controls;

namespace Ralmelix.Views.Main
{
	/// <summary>
	/// Interaction logic for MtuViewControl.xaml
	/// </summary>
	public partial class MtuViewControl : UserControl
	{
		public MtuViewControl()
		{
			InitializeComponent();
		}
	}
}
