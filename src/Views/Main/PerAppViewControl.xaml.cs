using System.Windows.Controls;

namespace Ralmelix.Views.Main
{
	/// <summary>
	/// Interaction logic for PerAppViewControl.xaml
	/// </summary>
	public partial class PerAppViewControl : UserControl
	{
		public PerAppViewControl()
		{
			InitializeComponent();
		}
	}
}
