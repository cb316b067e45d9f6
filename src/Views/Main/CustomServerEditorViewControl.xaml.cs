using System.Windows.Controls;

namespace Ralmelix.Views.Main
{
	/// <summary>
	/// Interaction logic for CustomServerEditorViewControl.xaml
	/// </summary>
	public partial class CustomServerEditorViewControl : UserControl
	{
		public CustomServerEditorViewControl()
		{
			InitializeComponent();
		}
	}
}
