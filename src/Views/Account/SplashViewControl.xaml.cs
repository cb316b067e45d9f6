using System.Windows;
using System.Windows.Controls;
using Ralmelix.ViewModels;

namespace Ralmelix.Views.Account
{
	/// <summary>
	/// Interaction logic for SplashViewControl.xaml
	/// </summary>
	public partial class SplashViewControl : UserControl
	{
		public SplashViewControl()
		{
			InitializeComponent();
			// Nothing else starts the splash work, so it begins once the screen is shown.
			Loaded += SplashViewControl_Loaded;
		}

		/// <summary>
		/// Runs once: a later Loaded (the control re-entering the tree) does not start the work again.
		/// </summary>
		void SplashViewControl_Loaded(object sender, RoutedEventArgs e)
		{
			Loaded -= SplashViewControl_Loaded;
			(DataContext as VmSplash)?.ProceedCommand.Execute(null);
		}
	}
}
