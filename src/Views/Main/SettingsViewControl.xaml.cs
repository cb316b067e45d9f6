using System.Windows.Controls;

namespace Ralmelix.Views.Main
{
	/// <summary>
	/// Interaction logic for SettingsViewControl.xaml
	/// </summary>
	public partial class SettingsViewControl : UserControl
	{
		public SettingsViewControl()
		{
			InitializeComponent();
		}
	}
}
