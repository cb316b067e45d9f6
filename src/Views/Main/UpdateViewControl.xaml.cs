using System.Windows.Controls;

namespace Ralmelix.Views.Main
{
	/// <summary>
	/// Interaction logic for UpdateViewControl.xaml
	/// </summary>
	public partial class UpdateViewControl : UserControl
	{
		public UpdateViewControl()
		{
			InitializeComponent();
		}
	}
}
