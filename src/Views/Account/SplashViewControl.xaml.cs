using System.Windows.Controls;

namespace Ralmelix.Views.Account
{
	/// <summary>
	/// Interaction logic for SplashViewControl.xaml
	/// </summary>
	public partial class SplashViewControl : UserControl
	{
		public SplashViewControl()
		{
			InitializeComponent();
		}
	}
}
