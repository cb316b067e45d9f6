using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Ralmelix.ViewModels;

namespace Ralmelix.Views.Main
{
	/// <summary>
	/// Interaction logic for ConnectionViewControl.xaml
	/// </summary>
	public partial class ConnectionViewControl : UserControl
	{
		VmConnection? viewModel;

		public ConnectionViewControl()
		{
			InitializeComponent();
			DataContextChanged += ConnectionViewControl_DataContextChanged;
		}

		void ConnectionViewControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (viewModel != null)
				viewModel.ServerListChanged -= ViewModel_ServerListChanged;
			viewModel = e.NewValue as VmConnection;
			if (viewModel != null)
				viewModel.ServerListChanged += ViewModel_ServerListChanged;
		}

		/// <summary>
		/// The view model changes GroupKey on rows already listed (a favorite toggled or moved), so
		/// the groups are computed again here and the selected row is kept in view.
		/// </summary>
		void ViewModel_ServerListChanged(object? sender, EventArgs e)
		{
			((CollectionViewSource)Resources["ServersView"]).View?.Refresh();
			if (ServerList.SelectedItem != null)
				ServerList.ScrollIntoView(ServerList.SelectedItem);
		}
	}
}
