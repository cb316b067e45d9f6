/*
 * Moves keyboard focus to the email box when the sign-in view finishes loading, so the user can
 * type at once.
 */
using System.Windows.Controls;
using System.Windows;

namespace Ralmelix.Views.Account
{
	/// <summary>
	/// Interaction logic for SigninViewControl.xaml
	/// </summary>
	public partial class SigninViewControl : UserControl
	{
		public SigninViewControl()
		{
			InitializeComponent();


			Loaded += SigninViewControl_Loaded;
		}

		void SigninViewControl_Loaded(object sender, RoutedEventArgs e)
		{
			this.EmailBox.Focus();
		}
	}
}
