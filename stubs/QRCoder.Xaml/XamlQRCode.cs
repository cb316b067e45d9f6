// Stand-in replacement for QRCoder.Xaml.XamlQRCode. No QRCoder package served for net-windows
// contains it, so this small class, compiled into the program, draws the module matrix of a
// QRCoder QRCodeData as a WPF image: black squares on a white square.
using System;
using System.Windows;
using System.Windows.Media;

namespace QRCoder.Xaml
{
    public class XamlQRCode : IDisposable
    {
        private QRCodeData? data;

        public XamlQRCode(QRCodeData data)
        {
            this.data = data;
        }

        /// <summary>
        /// Returns a frozen DrawingImage, pixelsPerModule units per module, so it can be handed to
        /// another thread. The caller keeps ownership of the QRCodeData.
        /// </summary>
        public ImageSource GetGraphic(int pixelsPerModule)
        {
            if (data == null)
                throw new ObjectDisposedException(nameof(XamlQRCode));

            var matrix = data.ModuleMatrix;
            double unit = pixelsPerModule;
            var dark = new GeometryGroup();
            for (int y = 0; y < matrix.Count; y++)
            {
                var row = matrix[y];
                int x = 0;
                while (x < row.Length)
                {
                    if (!row[x])
                    {
                        x++;
                        continue;
                    }

                    // One rectangle per run of dark modules in a row.
                    int start = x;
                    while (x < row.Length && row[x])
                        x++;
                    dark.Children.Add(new RectangleGeometry(new Rect(start * unit, y * unit, (x - start) * unit, unit)));
                }
            }

            double size = matrix.Count * unit;
            var drawing = new DrawingGroup();
            RenderOptions.SetEdgeMode(drawing, EdgeMode.Aliased);
            drawing.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, size, size))));
            drawing.Children.Add(new GeometryDrawing(Brushes.Black, null, dark));

            var image = new DrawingImage(drawing);
            image.Freeze();
            return image;
        }

        public void Dispose()
        {
            data = null;
        }
    }
}
