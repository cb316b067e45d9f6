using System.Windows.Controls;

namespace Ralmelix.Views.Main
{
	/// <summary>
	/// Interaction logic for PurchaseViewControl.xaml
	/// </summary>
	public partial class PurchaseViewControl : UserControl
	{
		public PurchaseViewControl()
		{
			InitializeComponent();
		}
	}
}
