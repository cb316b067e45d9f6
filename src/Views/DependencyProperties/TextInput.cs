namespace Ralmelix.Views.DependencyProperties
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;

    /// <summary>
    /// The attached properties for input controls.
    /// </summary>
    public static class TextInput
    {
        /// <summary>
        /// The hint text.
        /// </summary>
        public static readonly DependencyProperty HintTextProperty = DependencyProperty.RegisterAttached(
            "HintText", typeof(string), typeof(TextInput), new PropertyMetadata(null));

        /// <summary>
        /// The manually bound password length.
        /// </summary>
        public static readonly DependencyProperty PasswordLengthProperty = DependencyProperty.RegisterAttached(
            "PasswordLength", typeof(int), typeof(TextInput), new PropertyMetadata(0));

        /// <summary>
        /// The manually bound password.
        /// </summary>
        public static readonly DependencyProperty PasswordTextProperty = DependencyProperty.RegisterAttached(
            "PasswordText", typeof(string), typeof(TextInput), new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnPasswordTextChange,
                null,
                true,
                UpdateSourceTrigger.Explicit));

        /// <summary>
        /// Whether a password box should monitor password changes or not.
        /// </summary>
        public static readonly DependencyProperty MonitorPasswordChangeProperty = DependencyProperty.RegisterAttached(
            "MonitorPasswordChange", typeof(bool), typeof(TextInput), new PropertyMetadata(false, OnSetMonitorPasswordChanges));

        /// <summary>
        /// Retrieves the hint text.
        /// </summary>
        /// <param name="obj">Reference to the control with the hint text.</param>
        /// <returns>The hint.</returns>
        public static string GetHintText(DependencyObject obj)
        {
            // Returns null when no hint has been set.
            return (string)obj.GetValue(HintTextProperty);
        }

        /// <summary>
        /// Sets the hint text.
        /// </summary>
        /// <param name="obj">Reference to the control to set the hint text on.</param>
        /// <param name="value">The hint text.</param>
        public static void SetHintText(DependencyObject obj, string value)
        {
            obj.SetValue(HintTextProperty, value);
        }

        /// <summary>
        /// Retrieves the length of a password.
        /// </summary>
        /// <param name="obj">Reference to the control with the password.</param>
        /// <returns>The length.</returns>
        public static int GetPasswordLength(DependencyObject obj)
        {
            // Stays 0 until a monitored box reports a change.
            return (int)obj.GetValue(PasswordLengthProperty);
        }

        /// <summary>
        /// Sets the length of a password.
        /// </summary>
        /// <param name="obj">Reference to the control with the password.</param>
        /// <param name="value">The new length.</param>
        public static void SetPasswordLength(DependencyObject obj, int value)
        {
            obj.SetValue(PasswordLengthProperty, value);
        }

        /// <summary>
        /// Retrieves the actual password.
        /// </summary>
        /// <param name="obj">Reference to the control with the password.</param>
        /// <returns>The password.</returns>
        public static string GetPasswordText(DependencyObject obj)
        {
            return (string)obj.GetValue(PasswordTextProperty);
        }

        /// <summary>
        /// Sets the text value of the password.
        /// </summary>
        /// <param name="obj">Reference to the control with the password.</param>
        /// <param name="value">The new password.</param>
        public static void SetPasswordText(DependencyObject obj, string value)
        {
            obj.SetValue(PasswordTextProperty, value);
        }

        /// <summary>
        /// Retrieves whether a control is monitoring for password changes.
        /// </summary>
        /// <param name="obj">Reference to the control to check.</param>
        /// <returns>Whether the control is monitoring or not.</returns>
        public static bool GetMonitorPasswordChange(DependencyObject obj)
        {
            return (bool)obj.GetValue(MonitorPasswordChangeProperty);
        }

        /// <summary>
        /// Sets whether a control monitors password changes.
        /// </summary>
        /// <param name="obj">Reference to the control to monitor.</param>
        /// <param name="value">If the control should monitor or not.</param>
        public static void SetMonitorPasswordChange(DependencyObject obj, bool value)
        {
            obj.SetValue(MonitorPasswordChangeProperty, value);
        }

        /// <summary>
        /// Watches for changes to the value of a password control.
        /// </summary>
        /// <param name="obj">Reference to the control with the password.</param>
        /// <param name="e">Reference to the event.</param>
        private static void OnPasswordTextChange(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // The metadata sets UpdateSourceTrigger.Explicit, so the bound source only receives a
            // new password when this call pushes it. It runs for each change relayed by
            // HandlePasswordChanged. A box whose PasswordText is not bound has nothing to push.
            BindingOperations.GetBindingExpression(obj, PasswordTextProperty)?.UpdateSource();
        }

        /// <summary>
        /// Sets events to monitor password controls for changes to them.
        /// </summary>
        /// <param name="obj">Reference to the control with the password.</param>
        /// <param name="e">Reference to the event.</param>
        private static void OnSetMonitorPasswordChanges(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // PasswordChanged is only raised by a PasswordBox, so this property is only meaningful
            // on one.
            var pwdBox = obj as PasswordBox;
            // The callback only fires when the value actually changes, so setting true twice never
            // subscribes the handler twice.
            if ((bool)e.NewValue)
            {
                pwdBox.PasswordChanged += HandlePasswordChanged;
            }
            else
            {
                // After unsubscribing, PasswordText and PasswordLength stop following the box and
                // keep their last values.
                pwdBox.PasswordChanged -= HandlePasswordChanged;
            }
        }

        /// <summary>
        /// Handles a password changing.
        /// </summary>
        /// <param name="sender">Reference to the control with the changed password.</param>
        /// <param name="e">Reference to the event.</param>
        private static void HandlePasswordChanged(object sender, RoutedEventArgs e)
        {
            // The box that raised the event is the sender, so this single static handler serves
            // every monitored box.
            var pwdBox = sender as PasswordBox;
            // Text is set first: its change callback pushes the password to the binding source
            // before the length changes.
            SetPasswordText(pwdBox, pwdBox.Password);
            // For example, typing a fifth character sets the length to 5, and clearing the box
            // sets it to 0.
            SetPasswordLength(pwdBox, pwdBox.Password.Length);
        }
    }
}
