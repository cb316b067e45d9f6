/*
 * View-model items for a server list, a DNS picker dialog and routing-mode choices, plus a
 * comparer that orders grouped server lists. ServerItem raises change notifications through
 * HandlePropertyChanged so bound views refresh. Its IsExpanded setter also writes the state to the
 * settings manager. ServerGroupOrderComparer puts the "favorites" group first, then regions by
 * RegionOrder, then every group it does not recognise. DnsServerSelection preselects the saved DNS
 * server. Its accept command applies the checked item and closes the dialog, and cancel only
 * closes it.
 */
using Ralmelix.Core;
using Ralmelix.AppLogic;
using Ralmelix.ViewModels.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;

namespace Ralmelix.ViewModels
{
    public class ServerItem : PropertyChangedHandler
    {
        public ServerItem()
        {
        }

        internal NodeInfo Node { get; set; }

        public Uri FlagSource { get; internal set; }

        public string Name { get; internal set; }
        public string Region { get; internal set; }

        private string _groupKey;
        public string GroupKey
        {
            get
            {
                return _groupKey;
            }

            internal set
            {
                _groupKey = value;
                HandlePropertyChanged("GroupKey");
            }
        }

        private string _groupHeader;
        public string GroupHeader
        {
            get
            {
                return _groupHeader;
            }

            internal set
            {
                _groupHeader = value;
                HandlePropertyChanged("GroupHeader");
            }
        }

        public ICommand ToggleFavoriteCommand { get; internal set; }

        /// <summary>
        /// Derived from the node's id on every read. When Node is null, null is passed to
        /// IsCustomIDName.
        /// </summary>
        public bool IsCustom => CustomServer.IsCustomIDName(Node?.NodeId);
        public bool ShowGlobe { get; internal set; }
        public string Subtitle { get; internal set; }
        /// <summary>
        /// Subtitle raises no change notification, so this value is read only when a binding first
        /// evaluates.
        /// </summary>
        public bool HasSubtitle => !String.IsNullOrEmpty(Subtitle);
        public ICommand EditCommand { get; internal set; }
        public ICommand CopyLinkCommand { get; internal set; }
        public ICommand ShowQrCommand { get; internal set; }
        public ICommand TestCommand { get; internal set; }

        private string _testText;
        public string TestText
        {
            get
            {
                return _testText;
            }

            internal set
            {
                _testText = value;
                HandlePropertyChanged("TestText");
                // HasTestText is computed from TestText, so it is announced here as well to keep
                // bindings on it in step.
                HandlePropertyChanged("HasTestText");
            }
        }

        public bool HasTestText => !String.IsNullOrEmpty(TestText);

        private CustomServerTestState _testState;
        public CustomServerTestState TestState
        {
            get
            {
                return _testState;
            }

            internal set
            {
                _testState = value;
                HandlePropertyChanged("TestState");
            }
        }

        private bool _isExpanded;
        // Custom servers share a single expand/collapse state that is saved
        // in the settings, like region headers.
        // Custom servers have no Region, so a sentinel group key is used.
        internal const string CollapsedCustomRegionKey = "custom-collapsed";
        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }

            // Favorites save nothing. The custom group saves the inverse under the sentinel key:
            // collapsing it calls ToggleExpandedRegion("custom-collapsed", true). Any other group
            // saves the value under its Region. No change notification is raised.
            set
            {
                _isExpanded = value;

                if (GroupKey == "custom" && VPNApp.SettingsManager != null)
                {
                    VPNApp.SettingsManager.ToggleExpandedRegion(CollapsedCustomRegionKey, !value);
                }
                else if (GroupKey != "favorites" && VPNApp.SettingsManager != null)
                {
                    VPNApp.SettingsManager.ToggleExpandedRegion(this.Region, value);
                }
            }
        }

        /// <summary>
        /// Writes only the backing field, with no settings write and no notification, so restoring
        /// a saved state does not write it straight back.
        /// </summary>
        internal void SetExpandedWithoutSaving(bool value)
        {
            _isExpanded = value;
        }

        bool _connectedTo;
        public bool ConnectedTo
        {
            get
            {
                return _connectedTo;
            }
            set
            {
                _connectedTo = value;
                HandlePropertyChanged("ConnectedTo");
            }
        }

        bool _isFavorite;
        public bool IsFavorite
        {
            get
            {
                return _isFavorite;
            }
            set
            {
                _isFavorite = value;
                HandlePropertyChanged("IsFavorite");
                // IsStarFilled depends on this value, so it is announced with it.
                HandlePropertyChanged("IsStarFilled");
            }
        }

        bool _isFavoriteToggling;
        public bool IsFavoriteToggling
        {
            get
            {
                return _isFavoriteToggling;
            }
            set
            {
                _isFavoriteToggling = value;
                HandlePropertyChanged("IsFavoriteToggling");
                // Announced for the same reason as in IsFavorite, because the star reads both
                // flags.
                HandlePropertyChanged("IsStarFilled");
            }
        }

        public bool IsStarFilled
        {
            get
            {
                // True when exactly one flag is set, so the star shows the pending state during a
                // toggle. For example, IsFavorite true with IsFavoriteToggling true gives an empty
                // star.
                return IsFavorite != IsFavoriteToggling;
            }
        }

        private bool _isLeaving;
        public bool IsLeaving
        {
            get
            {
                return _isLeaving;
            }
            set
            {
                _isLeaving = value;
                HandlePropertyChanged("IsLeaving");
            }
        }

        private bool _isArriving;
        public bool IsArriving
        {
            get
            {
                return _isArriving;
            }
            set
            {
                _isArriving = value;
                HandlePropertyChanged("IsArriving");
            }
        }
    }

    public class ServerGroupOrderComparer : IComparer
    {
        /// <summary>
        /// Static, so every comparer instance shares one map. It maps a group name to its sort
        /// position.
        /// </summary>
        internal static Dictionary<string, int> RegionOrder { get; set; } = new Dictionary<string, int>();

        public int Compare(object x, object y)
        {
            // Plain CompareTo is used instead of subtraction, so comparing -1 with int.MaxValue
            // cannot overflow.
            return Order(x).CompareTo(Order(y));
        }

        private static int Order(object group)
        {
            // A non-group object, or a group whose Name is not a string, yields null and falls
            // through to int.MaxValue.
            var name = (group as CollectionViewGroup)?.Name as string;

            // -1 sorts before any non-negative RegionOrder value, so favorites lead.
            if (name == "favorites")
                return -1;
            if (name != null && RegionOrder.TryGetValue(name, out int order))
                return order;
            else
                return int.MaxValue;
        }
    }

    public class DnsServerItem
	{
		internal DnsServer ServerInfo { get; private set; }

		public DnsServerType ServerType
		{
			get
			{
				return ServerInfo.ServerType;
			}
		}

		public string Name
		{
			get
			{
				return ServerInfo.Name;
			}
		}

		public string Primary
		{
			get
			{
				return ServerInfo.PrimaryAddress;
			}
		}

		public string Secondary
		{
			get
			{
				return ServerInfo.SecondaryAddress;
			}
		}

		public string Addresses
		{
			get
			{
				return $"{Primary} / {Secondary}";
			}
		}

        public bool IsSelected { get; set; }

		public DnsServerItem(DnsServer serverInfo)
		{
			ServerInfo = serverInfo;
		}
	}

	public class DnsServerSelection
    {
		public DnsServerItem[] DnsServers { get; }

		public ICommand AcceptCommand { get; }
		public ICommand CancelCommand { get; }

		public DnsServerSelection(IAppConnection appConnection, Action hideDialog)
		{		
			// Materialised once into an array, so the IsSelected flags set here and by the dialog
			// stay on the same items. The saved IDName picks the initial selection, and the first
			// entry is used when nothing matches, so at least one server is expected.
			DnsServers = appConnection.DnsServers.Select(x => new DnsServerItem(x)).ToArray();

			(DnsServers.FirstOrDefault(x => x.ServerInfo.IDName == VPNApp.SettingsManager?.DnsServerIDName) 
			  ?? DnsServers[0]).IsSelected = true;

			AcceptCommand = new ActionCommand(() =>
			{
				// Takes the first item flagged as selected.
				var selected = DnsServers.FirstOrDefault(x => x.IsSelected);

				appConnection.SelectDnsServer(selected.ServerInfo);
				// The dialog is hidden only after the choice is passed to the connection.
				hideDialog.Invoke();
			});

			// Cancel applies nothing and only hides the dialog.
			CancelCommand = new ActionCommand(hideDialog);
		}
	}

	public class RoutingModeItem
	{
		/// <summary>
		/// Optional callback, run each time this item becomes selected.
		/// </summary>
		private Action<RoutingMode> onModeSelected;

		public RoutingMode Mode { get; }
		
		private bool _IsSelected;
		public bool IsSelected
		{
			get
			{
				return _IsSelected;
			}
			set
			{
				_IsSelected = value;
				// Only selection reports the mode; deselecting just stores false. Setting true
				// again reports the mode again.
				if (value)
				{
					onModeSelected?.Invoke(Mode);
				}
			}
		}

		public RoutingModeItem(RoutingMode mode, Action<RoutingMode> onModeSelected = null)
		{
			Mode = mode;
			this.onModeSelected = onModeSelected;
		}
	}
}
