using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Ralmelix.Core
{
    /// <summary>
    /// Renders a view off screen at a fixed size and writes it as a PNG (the /screenshot run).
    /// </summary>
    public static class ScreenshotExporter
    {
        public static void Capture(UserControl control, string path, int width, int height)
        {
            Layout(control, width, height);
            Save(control, path, width, height);
        }

        /// <summary>
        /// Scrolls the first vertically scrollable ScrollViewer of the view to the offset, clamped
        /// to its extent, before the capture.
        /// </summary>
        public static void CaptureScrolledTo(UserControl control, string path, double offset, int width, int height)
        {
            Layout(control, width, height);
            var scroller = FindScrollViewer(control);
            if (scroller != null)
            {
                scroller.ScrollToVerticalOffset(Math.Max(0, Math.Min(offset, scroller.ScrollableHeight)));
                Layout(control, width, height);
            }
            Save(control, path, width, height);
        }

        private static void Layout(UserControl control, int width, int height)
        {
            var size = new Size(width, height);
            control.Measure(size);
            control.Arrange(new Rect(size));
            control.UpdateLayout();
            // Lets pending bindings and loaded handlers run, then lays out what they changed.
            control.Dispatcher.Invoke(() => { }, DispatcherPriority.ContextIdle);
            control.Measure(size);
            control.Arrange(new Rect(size));
            control.UpdateLayout();
        }

        private static void Save(UserControl control, string path, int width, int height)
        {
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(control);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(path))
            {
                encoder.Save(stream);
            }
        }

        private static ScrollViewer? FindScrollViewer(DependencyObject parent)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is ScrollViewer viewer && viewer.ScrollableHeight > 0)
                    return viewer;
                var found = FindScrollViewer(child);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
