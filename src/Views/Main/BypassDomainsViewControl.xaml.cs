using System.Windows.Controls;

namespace Ralmelix.Views.Main
{
	/// <summary>
	/// Interaction logic for BypassDomainsViewControl.xaml
	/// </summary>
	public partial class BypassDomainsViewControl : UserControl
	{
		public BypassDomainsViewControl()
		{
			InitializeComponent();
		}
	}
}
