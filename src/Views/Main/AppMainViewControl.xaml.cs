using System.Windows.Controls;

namespace Ralmelix.Views.Main
{
	/// <summary>
	/// Interaction logic for AppMainViewControl.xaml
	/// </summary>
	public partial class AppMainViewControl : UserControl
	{
		public AppMainViewControl()
		{
			InitializeComponent();
		}
	}
}
