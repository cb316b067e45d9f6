using System.Windows.Controls;

namespace Ralmelix.Views.Main
{
	/// <summary>
	/// Interaction logic for BindReferrerViewControl.xaml
	/// </summary>
	public partial class BindReferrerViewControl : UserControl
	{
		public BindReferrerViewControl()
		{
			InitializeComponent();
		}
	}
}
