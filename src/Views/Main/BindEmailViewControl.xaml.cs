using System.Windows.Controls;

namespace Ralmelix.Views.Main
{
	/// <summary>
	/// Interaction logic for BindEmailViewControl.xaml
	/// </summary>
	public partial class BindEmailViewControl : UserControl
	{
		public BindEmailViewControl()
		{
			InitializeComponent();
		}
	}
}
