/*
 * Puts keyboard focus in the code box once the verification view has loaded, so the code can be
 * typed without clicking the field first.
 */
using System.Windows.Controls;
using System.Windows;

namespace Ralmelix.Views.Account
{
	/// <summary>
	/// Interaction logic for VerificationCodeViewControl.xaml
	/// </summary>
	public partial class VerificationCodeViewControl : UserControl
	{

		public VerificationCodeViewControl()
		{
			InitializeComponent();
			Loaded += VerificationCodeViewControl_Loaded;
		}

		void VerificationCodeViewControl_Loaded(object sender, RoutedEventArgs e)
		{
			this.code.Focus();
		}
	}
}
