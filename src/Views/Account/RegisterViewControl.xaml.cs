/*
 * Gives keyboard focus to the username box once the registration view is loaded, because focus
 * cannot be set before the control is shown.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ralmelix.Views.Account
{
	/// <summary>
	/// Interaction logic for RegisterViewControl.xaml
	/// </summary>
	public partial class RegisterViewControl : UserControl
	{
		public RegisterViewControl()
		{
			InitializeComponent();
			Loaded += RegisterViewControl_Loaded;
		}

		void RegisterViewControl_Loaded(object sender, RoutedEventArgs e)
		{
			this.username.Focus();
		}
	}
}
