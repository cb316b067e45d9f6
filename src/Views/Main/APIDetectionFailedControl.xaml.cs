using System.Windows.Controls;

namespace Ralmelix.Views.Main
{
	/// <summary>
	/// Interaction logic for APIDetectionFailedControl.xaml
	/// </summary>
	public partial class APIDetectionFailedControl : UserControl
	{
		public APIDetectionFailedControl()
		{
			InitializeComponent();
		}
	}
}
