using System.Windows.Controls;

namespace Ralmelix.Views.Account
{
	/// <summary>
	/// Interaction logic for CongratulationViewControl.xaml
	/// </summary>
	public partial class CongratulationViewControl : UserControl
	{
		/// <summary>
		/// Unlike the sign-in, registration and code screens, this one sets no initial focus.
		/// </summary>
		public CongratulationViewControl()
		{
			InitializeComponent();
		}
	}
}
