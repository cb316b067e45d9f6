using System.Windows.Controls;

namespace Ralmelix.Views.Main
{
	/// <summary>
	/// Interaction logic for CustomizeCodeViewControl.xaml
	/// </summary>
	public partial class CustomizeCodeViewControl : UserControl
	{
		public CustomizeCodeViewControl()
		{
			InitializeComponent();
		}
	}
}
