namespace Ralmelix.Views.DependencyProperties
{
    using System.Linq;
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
            if (image != null && image.Source is DrawingImage source)
            {
                // A drawing from resources is frozen, so the brush fills the geometry of a copy,
                // which becomes the image's source.
                var drawingImage = source.Clone();
                var drawings = drawingImage.Drawing is DrawingGroup group
                    ? group.Children.OfType<GeometryDrawing>()
                    : new[] { drawingImage.Drawing }.OfType<GeometryDrawing>();
                foreach (var drawing in drawings)
                {
                    drawing.Brush = e.NewValue as Brush;
                }
                image.Source = drawingImage;
            }
        }
    }
}
