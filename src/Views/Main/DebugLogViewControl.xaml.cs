using System.Windows.Controls;

namespace Ralmelix.Views.Main
{
	/// <summary>
	/// Interaction logic for DebugLogViewControl.xaml
	/// </summary>
	public partial class DebugLogViewControl : UserControl
	{
		public DebugLogViewControl()
		{
			InitializeComponent();
		}
	}
}
