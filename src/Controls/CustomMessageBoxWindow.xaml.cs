/*
 * A WPF dialog driven by the MessageBox enums. Constructors fill the message, caption and button
 * labels, then DisplayButtons shows the button set for a MessageBoxButton value and DisplayImage
 * shows a matching system icon. Each button click stores a MessageBoxResult in Result and closes
 * the window, so callers read Result after the window has closed. When RequiresAdminRights is set
 * before DisplayButtons runs, the OK button's content is swapped for a shield icon beside a copy
 * of the OK label. Button label setters ignore empty text and add an underscore access key where
 * none exists.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ralmelix.Controls
{
    /// <summary>
    /// Custom message box window
    /// </summary>
    internal partial class CustomMessageBoxWindow : Window
    {
        /// <summary>
        /// Caption of the message box
        /// </summary>
        internal string Caption
        {
            // Caption maps straight onto the window Title, so it shows in the title bar.
            get { return Title; }
            set { Title = value; }
        }

        /// <summary>
        /// Message box message
        /// </summary>
        internal string Message
        {
            get { return TextBlock_Message.Text; }
            set { TextBlock_Message.Text = value; }
        }

        /// <summary>
        /// The Text of the OK button
        /// </summary>
        internal string OkButtonText
        {
            get { return Label_Ok.Content.ToString(); }
            // Null or empty text leaves the label's current content in place; other text gets an
            // underscore access key unless it already has one, e.g. "Retry" becomes "_Retry".
            set { if (!string.IsNullOrEmpty(value)) Label_Ok.Content = TryAddKeyboardAccelerator(value);  }
        }
        /// <summary>
        /// The Text of the Cancel button
        /// </summary>
        internal string CancelButtonText
        {
            get { return Label_Cancel.Content.ToString(); }
            set { if (!string.IsNullOrEmpty(value)) Label_Cancel.Content = TryAddKeyboardAccelerator(value); }
        }
        internal string YesButtonText
        {
            get { return Label_Yes.Content.ToString(); }
            set { if (!string.IsNullOrEmpty(value)) Label_Yes.Content = TryAddKeyboardAccelerator(value);  }
        }
        internal string NoButtonText
        {
            get { return Label_No.Content.ToString(); }
            set { if (!string.IsNullOrEmpty(value)) Label_No.Content = TryAddKeyboardAccelerator(value); }
        }
        /// <summary>
        /// Read only inside DisplayButtons, so it has no effect unless it is set before
        /// DisplayButtons runs, as the fullest constructor does.
        /// </summary>
        public bool RequiresAdminRights { get; set; }

        /// <summary>
        /// Message box result
        /// </summary>
        public MessageBoxResult Result { get; set; }

        /// <summary>
        /// Constructors without an image collapse Image_MessageBox, and those without a button set
        /// show OK alone.
        /// </summary>
        internal CustomMessageBoxWindow(string message)
        {
            InitializeComponent();
            this.Message = message;
            this.Image_MessageBox.Visibility = Visibility.Collapsed;
            DisplayButtons(MessageBoxButton.OK);
        }
        internal CustomMessageBoxWindow(string message, string caption)
        {
            InitializeComponent();
            this.Message = message;
            this.Caption = caption;
            this.Image_MessageBox.Visibility = Visibility.Collapsed;
            DisplayButtons(MessageBoxButton.OK);
        }
        internal CustomMessageBoxWindow(string message, string caption, MessageBoxButton button)
        {
            InitializeComponent();
            this.Message = message;
            this.Caption = caption;
            this.Image_MessageBox.Visibility = Visibility.Collapsed;
            DisplayButtons(button);
        }
        internal CustomMessageBoxWindow(string message, string caption, MessageBoxImage image)
        {
            InitializeComponent();
            this.Message = message;
            this.Caption = caption;
            // DisplayImage makes the image visible itself, so this constructor doesn't collapse it
            // first.
            DisplayImage(image);
            DisplayButtons(MessageBoxButton.OK);
        }
        internal CustomMessageBoxWindow(string message, string caption, MessageBoxButton button, MessageBoxImage image, string okButtonText = null, bool requiresAdminRights = false)
        {
            InitializeComponent();

            this.Message = message;
            this.Caption = caption;
            // DisplayImage below always makes the image visible again, since it has no case that
            // hides it; MessageBoxImage.None still shows the Information icon.
            this.Image_MessageBox.Visibility = Visibility.Collapsed;
            // A null okButtonText is ignored by the setter, so the OK label keeps its current
            // content.
            this.OkButtonText = okButtonText;
            this.RequiresAdminRights = requiresAdminRights;

            // The order matters: RequiresAdminRights and OkButtonText are set first, so the shield
            // button built inside DisplayButtons picks up both.
            DisplayButtons(button);
            DisplayImage(image);
        }

        /// <summary>
        /// Shows appropriate buttons depends of <see cref="MessageBoxButton"/>
        /// </summary>
        /// <param name="button">enum value of MessageBoxButton</param>
        private void DisplayButtons(MessageBoxButton button)
        {
            // Focus goes to OK or Yes, so keyboard input reaches that button first.
            switch (button)
            {
                case MessageBoxButton.OKCancel:
                    Button_OK.Visibility = Visibility.Visible;
                    Button_OK.Focus();
                    Button_Cancel.Visibility = Visibility.Visible;
                    Button_Yes.Visibility = Visibility.Collapsed;
                    Button_No.Visibility = Visibility.Collapsed;
                    break;
                case MessageBoxButton.YesNo:
                    Button_Yes.Visibility = Visibility.Visible;
                    Button_Yes.Focus();
                    Button_No.Visibility = Visibility.Visible;
                    Button_OK.Visibility = Visibility.Collapsed;
                    Button_Cancel.Visibility = Visibility.Collapsed;
                    break;
                case MessageBoxButton.YesNoCancel:
                    Button_Yes.Visibility = Visibility.Visible;
                    Button_Yes.Focus();
                    Button_No.Visibility = Visibility.Visible;
                    Button_Cancel.Visibility = Visibility.Visible;
                    Button_OK.Visibility = Visibility.Collapsed;
                    break;
                // MessageBoxButton.OK and any value not listed above land here and show OK alone.
                default:
                    Button_OK.Visibility = Visibility.Visible;
                    Button_OK.Focus();
                    Button_Yes.Visibility = Visibility.Collapsed;
                    Button_No.Visibility = Visibility.Collapsed;
                    Button_Cancel.Visibility = Visibility.Collapsed;
                    break;
            }



            // The shield is added to Button_OK even when the chosen set hides that button, e.g.
            // for YesNo.
            if (RequiresAdminRights)
            {
                SetupAdministrativeButton();
            }
        }
        private void SetupAdministrativeButton()
        {
            // Asks for a 32-pixel icon, which the Image below draws at 16 by 16 pixels.
            var adminImage = GetAdministrativeShieldImageSource(32);
            var shieldPanel = new StackPanel()
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0)
            };
            shieldPanel.Children.Add(new Image()
            {
                Source = adminImage,
                Stretch = System.Windows.Media.Stretch.UniformToFill,
                Width = 16,
                Height = 16
            });
            // The new label copies Label_Ok's current text, including any custom OkButtonText with
            // its underscore; "_Ok" is used only if ToString returns null.
            var text = this.Label_Ok.Content.ToString();
            shieldPanel.Children.Add(new Label()
            {
                Content = (text ?? "_Ok"),
                Margin = new Thickness(5, 0, 0, 0),
                Padding = new Thickness(0, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            // The panel holds its own Label with copied text, so later OkButtonText changes update
            // Label_Ok but not this panel.
            this.Button_OK.Content = shieldPanel;
        }
        /// <summary>
        /// Loads the shield icon through the native LoadImage call and converts it to a WPF bitmap
        /// at the requested size.
        /// </summary>
        internal static ImageSource GetAdministrativeShieldImageSource(int size)
        {
            var hicon = LoadImage(IntPtr.Zero, "#106", 0x00000001, size, size, 0x00008000);
            // A zero handle means the load failed; null is returned and SetupAdministrativeButton
            // passes it on as the Image's Source.
            if (hicon == IntPtr.Zero)
            {
                return null;
            }
            BitmapSource ret = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    hicon,
                    System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromWidthAndHeight(size, size));
            // Freezing makes the bitmap read-only, so it can be shared across threads.
            ret.Freeze();
            return ret;
        }

        /// <summary>
        /// Native declaration used only by GetAdministrativeShieldImageSource.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr LoadImage(IntPtr hinst, string lpszName, uint uType,
        int cxDesired, int cyDesired, uint fuLoad);

        /// <summary>
        /// Displays propper image depends of <see cref="MessageBoxImage"/>
        /// </summary>
        /// <param name="image">enum value of MessageBoxImage</param>
        private void DisplayImage(MessageBoxImage image)
        {

            // Warning maps to the Exclamation icon and Error to Hand; None and any other value get
            // Information.
            System.Drawing.Icon icon;
            switch (image)
            {
                case MessageBoxImage.Warning:
                    icon = System.Drawing.SystemIcons.Exclamation;
                    break;
                case MessageBoxImage.Error:
                    icon = System.Drawing.SystemIcons.Hand;
                    break;
                case MessageBoxImage.Information:
                    icon = System.Drawing.SystemIcons.Information;
                    break;
                case MessageBoxImage.Question:
                    icon = System.Drawing.SystemIcons.Question;
                    break;
                default:
                    icon = System.Drawing.SystemIcons.Information;
                    break;
            }

            // ToImageSource turns the GDI icon handle into a WPF bitmap at the icon's own size.
            this.Image_MessageBox.Source = ToImageSource(icon);
            this.Image_MessageBox.Visibility = Visibility.Visible;
        }

        // ** Private events ** //

        /// <summary>
        /// OK button click event
        /// </summary>
        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            // Each click handler sets Result before Close, so the value is in place once the
            // window has closed.
            Result = MessageBoxResult.OK;

            this.Close();
        }
        /// <summary>
        /// Cancel button click event
        /// </summary>
        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Cancel;

            this.Close();
        }
        /// <summary>
        /// Yes button click event
        /// </summary>
        private void Button_Yes_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Yes;

            this.Close();
        }
        /// <summary>
        /// No button click event
        /// </summary>
        private void Button_No_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.No;

            this.Close();
        }

        // ** Helpers ** //

        /// <summary>
        /// Converts Icon to ImageSource
        /// </summary>
        /// <param name="icon">Icon to convert</param>
        /// <returns>Converted image source</returns>
        internal static ImageSource ToImageSource(System.Drawing.Icon icon)
        {
            // Uses the icon's handle at its natural size; unlike the shield bitmap, this result
            // isn't frozen.
            return System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                            icon.Handle,
                            System.Windows.Int32Rect.Empty,
                            System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
        }

        /// <summary>
        /// Tries to add an underscore to the keyboard accelerator letter so if it's used (no matter where) it doesn't get overriden by the numbering system
        /// </summary>
        /// <param name="input">Keyboard accelerator text to process</param>
        /// <returns>Processed keyboard accelerator text</returns>
        internal static string TryAddKeyboardAccelerator(string input)
        {
            // Null or empty input comes back unchanged.
            if (string.IsNullOrEmpty(input))
                return input;
            
            // Text that already has an underscore keeps its own access key marker.
            if (input.Contains('_'))
                return input;

            // Otherwise the first letter becomes the access key: "Retry" becomes "_Retry", so
            // Alt+R activates it.
            return "_" + input;
        }
    }
}
