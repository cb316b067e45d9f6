/*
 * Wraps CustomMessageBoxWindow in MessageBox-style static calls. Every overload creates a new
 * window from the text, caption and, where given, the button set and icon. It may then set the
 * owner and custom button labels before opening the window with ShowDialog, and it returns the
 * window's Result once the dialog closes. No window is reused between calls. All setup must happen
 * before ShowDialog, because that call blocks until the user dismisses the dialog.
 */
using System.Windows;

namespace Ralmelix.Controls
{
    /// <summary>
    /// Static entry points that show a <see cref="CustomMessageBoxWindow"/> as a modal dialog.
    /// </summary>
    public static class CustomMessageBox
    {
        /// <summary>
        /// Without an owner the dialog is tied to no window. The button set and icon are whatever
        /// the window's short constructors choose.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText)
        {
            CustomMessageBoxWindow msgBox = new CustomMessageBoxWindow(messageBoxText);
            // ShowDialog returns only after the window closes, so the Result read next is the
            // user's final choice.
            msgBox.ShowDialog();
            return msgBox.Result;
        }

        public static MessageBoxResult Show(string messageBoxText, string caption)
        {
            CustomMessageBoxWindow msgBox = new CustomMessageBoxWindow(messageBoxText, caption);
            msgBox.ShowDialog();
            return msgBox.Result;
        }

        public static MessageBoxResult Show(Window owner, string messageBoxText)
        {
            CustomMessageBoxWindow msgBox = new CustomMessageBoxWindow(messageBoxText);
            // Owner ties the dialog to the given window, so it stays above that window while it is
            // open.
            msgBox.Owner = owner;
            msgBox.ShowDialog();
            return msgBox.Result;
        }

        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption)
        {
            CustomMessageBoxWindow msgBox = new CustomMessageBoxWindow(messageBoxText, caption);
            msgBox.Owner = owner;
            msgBox.ShowDialog();
            return msgBox.Result;
        }

        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button)
        {
            var msgBox = new CustomMessageBoxWindow(messageBoxText, caption, button);
            msgBox.Owner = owner;
            msgBox.ShowDialog();
            return msgBox.Result;
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            CustomMessageBoxWindow msgBox = new CustomMessageBoxWindow(messageBoxText, caption, button, icon);
            msgBox.ShowDialog();
            return msgBox.Result;
        }

        /// <summary>
        /// okButtonText defaults to null and is assigned as is. How a null label is shown is up to
        /// CustomMessageBoxWindow.
        /// </summary>
        public static MessageBoxResult ShowOK(Window owner, string messageBoxText, string caption, string okButtonText = null)
        {
            CustomMessageBoxWindow msgBox = new CustomMessageBoxWindow(messageBoxText, caption, MessageBoxButton.OK);
            msgBox.Owner = owner;
            msgBox.OkButtonText = okButtonText;
            msgBox.ShowDialog();
            return msgBox.Result;
        }

        public static MessageBoxResult ShowOK(Window owner, string messageBoxText, string caption, string okButtonText, MessageBoxImage icon)
        {
            CustomMessageBoxWindow msgBox = new CustomMessageBoxWindow(messageBoxText, caption, MessageBoxButton.OK, icon);
            msgBox.Owner = owner;
            msgBox.OkButtonText = okButtonText;
            msgBox.ShowDialog();
            return msgBox.Result;
        }

        /// <summary>
        /// The labels are assigned before ShowDialog. Because that call blocks until the window
        /// closes, anything set afterwards would never be seen.
        /// </summary>
        public static MessageBoxResult ShowOKCancel(string messageBoxText, string caption, string okButtonText, string cancelButtonText)
        {
            CustomMessageBoxWindow msgBox = new CustomMessageBoxWindow(messageBoxText, caption, MessageBoxButton.OKCancel);
            msgBox.OkButtonText = okButtonText;
            msgBox.CancelButtonText = cancelButtonText;
            msgBox.ShowDialog();
            return msgBox.Result;
        }

        /// <summary>
        /// requiresAdminRights is handed only to the window constructor, together with
        /// okButtonText. This method does nothing else with it.
        /// </summary>
        public static MessageBoxResult ShowOKCancel(Window owner, string messageBoxText, string caption, string okButtonText, string cancelButtonText, MessageBoxImage icon, bool requiresAdminRights = false)
        {
            CustomMessageBoxWindow msgBox = new CustomMessageBoxWindow(messageBoxText, caption, MessageBoxButton.OKCancel, icon, okButtonText, requiresAdminRights);
            msgBox.Owner = owner;
            // okButtonText reaches the window twice, first through the constructor and then
            // through this property assignment, which comes after it.
            msgBox.OkButtonText = okButtonText;
            msgBox.CancelButtonText = cancelButtonText;
            msgBox.ShowDialog();
            return msgBox.Result;
        }

        /// <summary>
        /// The returned value is the window's Result after it closes, the same as for every other
        /// overload.
        /// </summary>
        public static MessageBoxResult ShowYesNo(string messageBoxText, string caption, string yesButtonText, string noButtonText)
        {
            CustomMessageBoxWindow msgBox = new CustomMessageBoxWindow(messageBoxText, caption, MessageBoxButton.YesNo);
            msgBox.YesButtonText = yesButtonText;
            msgBox.NoButtonText = noButtonText;
            msgBox.ShowDialog();
            return msgBox.Result;
        }

        public static MessageBoxResult ShowYesNo(string messageBoxText, string caption, string yesButtonText, string noButtonText, MessageBoxImage icon)
        {
            CustomMessageBoxWindow msgBox = new CustomMessageBoxWindow(messageBoxText, caption, MessageBoxButton.YesNo, icon);
            msgBox.YesButtonText = yesButtonText;
            msgBox.NoButtonText = noButtonText;
            msgBox.ShowDialog();
            return msgBox.Result;
        }

        /// <summary>
        /// Three-button variant, in which Yes, No and Cancel each get their own label before the
        /// dialog opens.
        /// </summary>
        public static MessageBoxResult ShowYesNoCancel(string messageBoxText, string caption, string yesButtonText, string noButtonText, string cancelButtonText)
        {
            CustomMessageBoxWindow msgBox = new CustomMessageBoxWindow(messageBoxText, caption, MessageBoxButton.YesNoCancel);
            msgBox.YesButtonText = yesButtonText;
            msgBox.NoButtonText = noButtonText;
            msgBox.CancelButtonText = cancelButtonText;
            msgBox.ShowDialog();
            return msgBox.Result;
        }

        /// <summary>
        /// Same as the overload above, except that the icon is also passed to the constructor.
        /// </summary>
        public static MessageBoxResult ShowYesNoCancel(string messageBoxText, string caption, string yesButtonText, string noButtonText, string cancelButtonText, MessageBoxImage icon)
        {
            CustomMessageBoxWindow msgBox = new CustomMessageBoxWindow(messageBoxText, caption, MessageBoxButton.YesNoCancel, icon);
            msgBox.YesButtonText = yesButtonText;
            msgBox.NoButtonText = noButtonText;
            msgBox.CancelButtonText = cancelButtonText;
            msgBox.ShowDialog();
            return msgBox.Result;
        }
    }
}
