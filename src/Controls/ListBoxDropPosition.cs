/*
 * Drop position relative to a list item; None is the default.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ralmelix.Controls
{
    public enum ListBoxDropPosition
    {
        None, Before, After
    }
}
