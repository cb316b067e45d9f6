/*
 * Imports and exports custom server lists. Text from the clipboard or a file is first tried as an
 * encrypted server list and is otherwise parsed into server links. Images from the clipboard or a
 * file are scanned for QR codes, and their text is parsed the same way. Each parsed list goes
 * through Found, which keeps the entries whose server is valid and turns a null or empty list into
 * a localized failure message. A read therefore ends with Encrypted, Entries or Failure set, or
 * with null from ReadFile when its dialog is cancelled. For export there are SaveFile, CopyText
 * and QrCode, and every file dialog goes through Show so that it is owned by the main window when
 * one exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ralmelix.Core;
using Microsoft.Win32;
using QRCoder;
using QRCoder.Xaml;
using ZXing;
using ZXing.Common;
using ZXing.Presentation;

namespace Ralmelix.ViewModels
{
    public static class CustomServerTransfer
    {
        /// <summary>
        /// Compared against the lowercased extension of the chosen file; a match sends the file
        /// down the image path instead of being read as text.
        /// </summary>
        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" };

        public static CustomServerReadResult ReadText(string text)
        {
            // A non-null decode wins, so text that decodes as an encrypted list is never also
            // parsed as links.
            var encrypted = EncryptedServerList.Decode(text ?? string.Empty);
            if (encrypted != null)
            {
                return new CustomServerReadResult { Encrypted = encrypted };
            }

            return Found(CustomServerLink.ParseAll(text));
        }

        public static CustomServerReadResult ReadClipboard()
        {
            try
            {
                if (Clipboard.ContainsText())
                {
                    var result = ReadText(Clipboard.GetText());
                    // Text that yields neither an encrypted list nor entries does not return the
                    // nothing-found failure; it falls through so that a clipboard holding both
                    // text and an image still has its image scanned.
                    if (result.Encrypted != null || result.Entries != null)
                    {
                        return result;
                    }
                }

                if (Clipboard.ContainsImage())
                {
                    return Found(DecodeQrCodes(Clipboard.GetImage()));
                }
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException || ex is InvalidOperationException)
            {
                // Clipboard access errors are logged by type name and end in the same
                // nothing-found result as an empty clipboard.
                Logger.Warn("Clipboard read failed: " + ex.GetType().Name);
            }

            return Found(null);
        }

        public static CustomServerReadResult ReadFile()
        {
            var dialog = new OpenFileDialog
            {
                Filter = LocalizationHelper.GetString("loc_CustomServers_OpenFilter"),
                CheckFileExists = true
            };

            if (!Show(dialog))
            {
                // Null, not a Failure result, tells the caller that the dialog was cancelled.
                return null;
            }

            try
            {
                // Only the extension decides the path, so an image saved under a text extension is
                // read as text.
                if (ImageExtensions.Contains(Path.GetExtension(dialog.FileName).ToLowerInvariant()))
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the whole file during EndInit, so read errors, and the format error
                    // of a corrupt or truncated image, are raised inside this try and the file is not
                    // held open afterwards.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.UriSource = new Uri(dialog.FileName);
                    image.EndInit();
                    return Found(DecodeQrCodes(image));
                }

                // Any other extension is read as text and handled exactly like pasted text.
                return ReadText(File.ReadAllText(dialog.FileName));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException || ex is System.FormatException)
            {
                Logger.Warn("Custom server file read failed: " + ex.GetType().Name);
                // Read errors and image format errors become a localized Failure instead of
                // propagating.
                return new CustomServerReadResult { Failure = LocalizationHelper.GetString("loc_CustomServers_ReadFailed") };
            }
        }

        public static bool SaveFile(string contents)
        {
            var dialog = new SaveFileDialog
            {
                Filter = LocalizationHelper.GetString("loc_CustomServers_SaveFilter"),
                FileName = "ralmelix-servers.json",
                AddExtension = true,
                DefaultExt = ".json"
            };

            // Cancelling returns false silently, and a write error also returns false but after
            // showing an error dialog, so the result alone does not tell the two apart.
            if (!Show(dialog))
            {
                return false;
            }

            try
            {
                File.WriteAllText(dialog.FileName, contents);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Logger.Warn("Custom server export write failed: " + ex.GetType().Name);
                VPNApp.ShowErrorDialog(LocalizationHelper.GetString("loc_CustomServers_WriteFailed"));
                return false;
            }
        }

        public static void CopyText(string text)
        {
            try
            {
                // A failed clipboard write is only logged; the caller gets no signal.
                Clipboard.SetText(text);
            }
            catch (System.Runtime.InteropServices.ExternalException ex)
            {
                Logger.Warn("Clipboard write failed: " + ex.GetType().Name);
            }
        }

        public static ImageSource QrCode(string payload)
        {
            // Uses medium error correction, and the true flag forces UTF-8 encoding of the
            // payload; GetGraphic(10) draws each module 10 units wide, and the generator data and
            // renderer are disposed once the drawing is returned.
            using (var data = QRCodeGenerator.GenerateQrCode(payload, QRCodeGenerator.ECCLevel.M, true))
            using (var code = new XamlQRCode(data))
            {
                return code.GetGraphic(10);
            }
        }

        public static List<CustomServerEntry> DecodeQrCodes(BitmapSource image)
        {
            // A null image gives an empty list, which Found reports as nothing found.
            if (image == null)
            {
                return new List<CustomServerEntry>();
            }

            // AutoRotate and TryHarder trade speed for finding rotated or hard-to-read codes, and
            // only the QR format is searched for.
            var reader = new BarcodeReader
            {
                AutoRotate = true,
                Options = new DecodingOptions { TryHarder = true, PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE } }
            };

            // Images not already in Bgra32 are converted first, so the reader always gets one
            // pixel layout.
            var bitmap = image.Format == PixelFormats.Bgra32
                ? image
                : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);

            // A null result from DecodeMultiple becomes an empty array. One code's text may hold
            // several links, and all of them are kept in the order of the codes.
            var results = reader.DecodeMultiple(bitmap) ?? new Result[0];
            return results.SelectMany(r => CustomServerLink.ParseAll(r.Text)).ToList();
        }

        private static bool Show(Microsoft.Win32.CommonDialog dialog)
        {
            var owner = Application.Current?.MainWindow;
            // ShowDialog returns a nullable bool, and only an explicit true counts as confirmed.
            return (owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog()) == true;
        }

        private static CustomServerReadResult Found(List<CustomServerEntry> entries)
        {
            // For example, three entries with one invalid server give Entries with two items,
            // while null or all-invalid input gives the NothingFound failure.
            var valid = entries?.Where(e => e.Server.IsValid).ToList();
            if (valid == null || valid.Count == 0)
            {
                return new CustomServerReadResult { Failure = LocalizationHelper.GetString("loc_CustomServers_NothingFound") };
            }

            return new CustomServerReadResult { Entries = valid };
        }
    }
}
