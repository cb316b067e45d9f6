using System.Windows.Controls;

namespace Ralmelix.Views.Main
{
	/// <summary>
	/// Interaction logic for SelectLanguageViewControl.xaml
	/// </summary>
	public partial class SelectLanguageViewControl : UserControl
	{
		public SelectLanguageViewControl()
		{
			InitializeComponent();
		}
	}
}
