using System.Windows.Controls;

namespace Ralmelix.Views.Main
{
	/// <summary>
	/// Interaction logic for CustomServerPickerViewControl.xaml
	/// </summary>
	public partial class CustomServerPickerViewControl : UserControl
	{
		public CustomServerPickerViewControl()
		{
			InitializeComponent();
		}
	}
}
