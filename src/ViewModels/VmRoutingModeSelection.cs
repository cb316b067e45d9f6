/*
 * Backs a routing-mode dialog offering Smart and Global modes, plus country items listed for smart
 * routing. Each mode item receives a callback that records its mode as SelectedMode and raises
 * change events, so IsSmartModeSelected follows the user's choice. Accept reads whichever item
 * reports IsSelected, passes that mode and AllowIntranet to the caller, then hides the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Ralmelix.Core;
using Ralmelix.ViewModels.Utils;
using Ralmelix.Views.Main;

namespace Ralmelix.ViewModels
{
    public class SmartCountryItem
    {
        public string Code { get; }
        public string DisplayName {
            get {
                return LocalizationHelper.GetCountryDisplayName(Code);
            }
        }

        public string FlagUri {
            get {
                // The path is built from the code as given, with no case change; for example, "de"
                // gives /Resources/CountryFlags/de.png.
                return "/Resources/CountryFlags/" + Code + ".png";
            }
        }

        public SmartCountryItem(string code)
        {
            Code = code;
        }
    }

    public class VmRoutingModeSelection : PropertyChangedHandler
    {
        public RoutingModeItem[] Modes { get; private set; }
        public RoutingMode SelectedMode { get; private set; }
        /// <summary>
        /// Plain auto-property with no change notification; it is only read when Accept runs.
        /// </summary>
        public bool AllowIntranet { get; set; }

        public SmartCountryItem[] Countries { get; }

        public bool IsSmartModeSelected {
            get {
                return SelectedMode == RoutingMode.Smart;
            }
        }

        public ICommand AcceptCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand ManageCountriesCommand { get; }

        public VmRoutingModeSelection(IEnumerable<string> effectiveCountries,
            Action<RoutingMode, bool> applyChanges,
            Action hideDialog,
            Action goToSmartRoutingSettings)
        {
            Modes = new[] { new RoutingModeItem(RoutingMode.Smart, x => { SelectedMode = x; HandlePropertyChanged(nameof(SelectedMode)); HandlePropertyChanged(nameof(IsSmartModeSelected)); }),
                            new RoutingModeItem(RoutingMode.Global, x => { SelectedMode = x; HandlePropertyChanged(nameof(SelectedMode)); HandlePropertyChanged(nameof(IsSmartModeSelected)); }) };
            // A null country list becomes an empty array.
            Countries = (effectiveCountries ?? Enumerable.Empty<string>()).Select((c) => new SmartCountryItem(c)).ToArray();

            AcceptCommand = new ActionCommand(() => {
                // First throws InvalidOperationException when no mode item reports IsSelected.
                var result = Modes.First((x) => x.IsSelected).Mode;
                RoutingMode mode;

                switch (result)
                {
                    case RoutingMode.Smart:
                        mode = RoutingMode.Smart;
                        break;
                    case RoutingMode.Global:
                        mode = RoutingMode.Global;
                        break;
                    // Any other enum value throws ArgumentException, so applyChanges only ever
                    // receives Smart or Global.
                    default:
                        throw new ArgumentException("bad mode enum", nameof(mode));
                }

                applyChanges(mode, AllowIntranet);
                hideDialog();
            });
            CancelCommand = new ActionCommand(hideDialog);
            ManageCountriesCommand = new ActionCommand(goToSmartRoutingSettings);
        }
    }
}
