using System.Windows.Controls;

namespace Ralmelix.Views.Main
{
	/// <summary>
	/// Interaction logic for CustomServerPasswordViewControl.xaml
	/// </summary>
	public partial class CustomServerPasswordViewControl : UserControl
	{
		public CustomServerPasswordViewControl()
		{
			InitializeComponent();
		}
	}
}
