namespace Ralmelix.Views.DependencyProperties
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// The attached properties for <c>DrawingImage</c>s.
    /// </summary>
    public static class ImageHelpers
    {
        /// <summary>
        /// The property for the <c>DrawingImage</c>'s <c>Brush</c>.
        /// </summary>
        public static readonly DependencyProperty DrawImageBrushProperty = DependencyProperty.RegisterAttached(
            "DrawImageBrush", typeof(Brush), typeof(ImageHelpers), new PropertyMetadata(null, OnDrawImageBrushChanged));

        /// <summary>
        /// Retrieves the <c>DrawingImage</c>'s <c>Brush</c>.
        /// </summary>
        /// <param name="obj">Reference to the image to access.</param>
        /// <returns>The brush.</returns>
        public static Brush GetDrawImageBrush(DependencyObject obj)
        {
            return (Brush)obj.GetValue(DrawImageBrushProperty);
        }

        /// <summary>
        /// Sets the <c>DrawingImage</c>'s <c>Brush</c>.
        /// </summary>
        /// <param name="obj">Reference to the image to access.</param>
        /// <param name="value">The brush.</param>
        public static void SetDrawImageBrush(DependencyObject obj, Brush value)
        {
            obj.SetValue(DrawImageBrushProperty, value);
        }

        /// <summary>
        /// Tracks the changed <c>DrawingImage</c>'s <c>Brush</c>.
        /// </summary>
        /// <param name="obj">Reference to the image to access.</param>
        /// <param name="e">Reference to the event.</param>
        private static void OnDrawImageBrushChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // The property can be attached to any element, but only an Image is acted on; anything
            // else is ignored.
            var image = obj as Image;

            // Images whose source is a bitmap, or null, are left unchanged.
            if (image != null && image.Source is DrawingImage)
            {
                // Writes back the same brush instance. WPF raises no change for an unchanged
                // value, so this does not re-enter the callback.
                SetDrawImageBrush(obj, e.NewValue as Brush);
            }
        }
    }
}
