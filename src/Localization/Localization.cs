/*
 * Delegate that computes a localized value from the culture, the UI culture and a caller-supplied
 * parameter.
 */
using System.Xml.Serialization;
using System.Globalization;
using System.Windows;

namespace Ralmelix.Localization
{
    public delegate object LocalizationCallback(
        CultureInfo culture, CultureInfo uiCulture, object parameter);
}
