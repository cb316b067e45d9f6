using System.Windows.Controls;

namespace Ralmelix.Views.Account
{
	/// <summary>
	/// Interaction logic for CredentialsMainViewControl.xaml
	/// </summary>
	public partial class CredentialsMainViewControl : UserControl
	{
		/// <summary>
		/// No field is focused on load here, unlike the sign-in and code-entry screens.
		/// </summary>
		public CredentialsMainViewControl()
		{
			InitializeComponent();
		}
	}
}
