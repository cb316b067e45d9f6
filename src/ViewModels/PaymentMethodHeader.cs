/*
 * Holds a payment method's display name and icon for a header, with the name stored as a WPF
 * dependency property so bindings and styles can set it.
 */
using System.Windows;
using System.Windows.Media;

namespace Ralmelix.ViewModels
{
    public class PaymentMethodHeader : DependencyObject
    {
        public static readonly DependencyProperty MethodNameProperty = 
            DependencyProperty.Register(nameof(MethodName), typeof(string), typeof(PaymentMethodHeader), new PropertyMetadata("Payment method name"));

        public string MethodName
        {
            get => (string)GetValue(MethodNameProperty);
            set => SetValue(MethodNameProperty, value);
        }

        /// <summary>
        /// Icon is a plain auto-property, so changing it does not notify bindings, unlike
        /// MethodName.
        /// </summary>
        public ImageSource Icon { get; set; }
    }
}
