using System.Windows.Controls;

namespace Ralmelix.Views.Main
{
	/// <summary>
	/// Interaction logic for ShareViewControl.xaml
	/// </summary>
	public partial class ShareViewControl : UserControl
	{
		public ShareViewControl()
		{
			InitializeComponent();
		}
	}
}
