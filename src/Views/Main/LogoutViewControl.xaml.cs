using System.Windows.Controls;

namespace Ralmelix.Views.Main
{
	/// <summary>
	/// Interaction logic for LogoutViewControl.xaml
	/// </summary>
	public partial class LogoutViewControl : UserControl
	{
		public LogoutViewControl()
		{
			InitializeComponent();
		}
	}
}
