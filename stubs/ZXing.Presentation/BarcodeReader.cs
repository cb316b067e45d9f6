// Stand-in for ZXing.Presentation.BarcodeReader. ZXing.Net 0.16.11 ships its WPF reader only in
// the .NET Framework builds, so none is served for net10.0-windows. This small replacement, compiled
// into the program, copies a WPF BitmapSource's pixels as Bgra32 and hands them to ZXing.Net's
// generic decoder.
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZXing.Presentation
{
    public class BarcodeReader : BarcodeReaderGeneric
    {
        /// <summary>
        /// Every code found in the image, or null when there is none.
        /// </summary>
        public Result[] DecodeMultiple(BitmapSource image)
        {
            var bitmap = image.Format == PixelFormats.Bgra32
                ? image
                : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
            int stride = bitmap.PixelWidth * 4;
            var pixels = new byte[stride * bitmap.PixelHeight];
            bitmap.CopyPixels(pixels, stride, 0);
            return DecodeMultiple(pixels, bitmap.PixelWidth, bitmap.PixelHeight, RGBLuminanceSource.BitmapFormat.BGRA32);
        }
    }
}
