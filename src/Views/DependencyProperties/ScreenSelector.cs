namespace Ralmelix.Views.DependencyProperties
{
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// The attached properties for a <c>ScreenSelector</c>.
    /// </summary>
    public static class ScreenSelector
    {
        /// <summary>
        /// The property for the index icon.
        /// </summary>
        public static readonly DependencyProperty SelectorImageProperty = DependencyProperty.RegisterAttached(
            "SelectorImage", typeof(DrawingImage), typeof(ScreenSelector), new
            FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// The property for the index title.
        /// </summary>
        public static readonly DependencyProperty ScreenHeaderProperty = DependencyProperty.RegisterAttached(
            "ScreenHeader", typeof(string), typeof(ScreenSelector), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Retrieves the index icon.
        /// </summary>
        /// <param name="o">Reference to control to access.</param>
        /// <returns>The icon.</returns>
        public static DrawingImage GetSelectorImage(DependencyObject o)
        {
            // The property inherits, so this returns the nearest ancestor's icon when none is set
            // on this element, or null when no ancestor sets one.
            return (DrawingImage)o.GetValue(SelectorImageProperty);
        }

        /// <summary>
        /// Sets the index icon.
        /// </summary>
        /// <param name="o">Reference to control to access.</param>
        /// <param name="value">The icon.</param>
        public static void SetSelectorImage(DependencyObject o, DrawingImage value)
        {
            // Setting the icon on a container passes it down to every descendant without its own
            // value, and marks them for re-render.
            o.SetValue(SelectorImageProperty, value);
        }

        /// <summary>
        /// Retrieves the index title.
        /// </summary>
        /// <param name="o">Reference to control to access.</param>
        /// <returns>The title.</returns>
        public static string GetScreenHeader(DependencyObject o)
        {
            // Not inherited: returns null unless the header was set on this exact element.
            return (string)o.GetValue(ScreenHeaderProperty);
        }

        /// <summary>
        /// Sets the index title.
        /// </summary>
        /// <param name="o">Reference to control to access.</param>
        /// <param name="value">The title.</param>
        public static void SetScreenHeader(DependencyObject o, string value)
        {
            o.SetValue(ScreenHeaderProperty, value);
        }
    }
}
