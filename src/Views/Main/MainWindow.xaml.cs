using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using Ralmelix.ViewModels;

namespace Ralmelix.Views.Main
{
	/// <summary>
	/// The one window of the app: it shows the root view model's current view, its message overlay
	/// and the tray icon. The app shuts down only explicitly, so closing the window hides it.
	/// </summary>
	public partial class MainWindow : Window
	{
		public MainWindow()
		{
			InitializeComponent();

			var root = new VmRoot();
			DataContext = root;
			root.TaskbarIconVisible = true;

			// The handle exists even when the app starts minimized, so message boxes can take this
			// window as their owner before it has been shown.
			new WindowInteropHelper(this).EnsureHandle();
			TrayIcon.ForceCreate();

			ContentRendered += (s, e) => (Application.Current as App)?.CloseStartupSplash();
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			e.Cancel = true;
			Hide();
		}
	}
}
