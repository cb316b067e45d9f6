using System.Windows.Controls;

namespace Ralmelix.Views.Main
{
	/// <summary>
	/// Interaction logic for AccountSettingsViewControl.xaml
	/// </summary>
	public partial class AccountSettingsViewControl : UserControl
	{
		public AccountSettingsViewControl()
		{
			InitializeComponent();
		}
	}
}
