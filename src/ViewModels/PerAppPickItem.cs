/*
 * Immutable pick-list row holding a name and whether it is already added; CanAdd is simply the
 * negation, and ToString returns the name.
 */
using Ralmelix.ViewModels.Utils;
using Ralmelix.AppLogic;

namespace Ralmelix.ViewModels
{
    public class PerAppPickItem
    {
        public string Name { get; }
        public bool IsAdded { get; }
        public bool CanAdd => !IsAdded;

        public PerAppPickItem(string name, bool isAdded)
        {
            Name = name;
            IsAdded = isAdded;

        }

        public override string ToString()
        {
            return Name;
        }
    }
}
