/*
 * Wraps API payment plans and payment methods as bindable items. Name and Price read straight
 * through to the wrapped PaymentPlan, and a plan's Description holds accent runs built by
 * DescriptionTextPart. VmPaymentMethod maps its method's image URL to an icon from the application
 * resources.
 */
using Ralmelix.API;
using Ralmelix.Controls;
using Ralmelix.Core;
using Ralmelix.ViewModels.Utils;
using Ralmelix.Views.Main;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Ralmelix.Resources;

namespace Ralmelix.ViewModels
{
    public class VmPaymentPlan
    {
        internal PaymentPlan Plan { get; }
        public string Name => Plan.Name;
        public string Price => Plan.TotalPriceFormatted;
        public DescriptionTextPart[] Description { get; }

        public VmPaymentPlan(PaymentPlan plan)
        {
            this.Plan = plan;
            this.Description = DescriptionTextPart.ParseTextDescription("");
        }
    }

    public class VmPaymentMethod
    {
        internal PaymentMethod Method { get; }
        public string Name => Method.Name;
        /// <summary>
        /// Resolved on each read. Substring checks run first, so any URL containing usdt.png,
        /// applepay.png, googlepay.png, wechat.png or card.png matches wherever that name sits in
        /// the path. Only if none of these matches are exact file names tried, then exact bare
        /// keys; anything else gives null.
        /// </summary>
        public ImageSource Icon
        {
            get
            {
                string imageUrlStr = Method.ImageUrl;

                // FindResource throws if the key is missing, and the as cast gives null for a
                // resource that is not an ImageSource.
                if (imageUrlStr.Contains("usdt.png"))
                    return Application.Current.FindResource("Image_USDT") as ImageSource;
                else if (imageUrlStr.Contains("applepay.png"))
                    return Application.Current.FindResource("Image_ApplePay") as ImageSource;
                else if (imageUrlStr.Contains("googlepay.png"))
                    return Application.Current.FindResource("Image_GooglePay") as ImageSource;
                else if (imageUrlStr.Contains("wechat.png"))
                    return Application.Current.FindResource("Image_WechatPay") as ImageSource;
                else if (imageUrlStr.Contains("card.png"))
                    return Application.Current.FindResource("Image_Creditcard") as ImageSource;
                else
                {
                    switch (imageUrlStr)
                    {
                        case "wechatpay.png":
                            return Application.Current.FindResource("Image_WechatPayLogo") as ImageSource;
                        case "unionpay.png":
                            return Application.Current.FindResource("Image_UnionpayLogo") as ImageSource;
                        case "alipay.png":
                            return Application.Current.FindResource("Image_AlipayLogo") as ImageSource;
                        case "paypal.png":
                            return Application.Current.FindResource("Image_PaypalLogo") as ImageSource;
                        case "visamc.png":
                            return Application.Current.FindResource("Image_Creditcard") as ImageSource;
                        default:
                            // For example, a bare "card" maps to the UnionPay logo, while a URL
                            // containing card.png maps to the credit card image.
                            switch (imageUrlStr)
                            {
                                case "alipay":
                                    return Application.Current.FindResource("Image_AlipayLogo") as ImageSource;
                                case "unionpay":
                                case "unionpay_cn":
                                case "card":
                                    return Application.Current.FindResource("Image_UnionpayLogo") as ImageSource;
                                case "wechat":
                                case "wechatpay":
                                case "wechat_pay":
                                    return Application.Current.FindResource("Image_WechatPayLogo") as ImageSource;
                                case "paypal":
                                    return Application.Current.FindResource("Image_PaypalLogo") as ImageSource;
                                default:
                                    return null;
                            }
                    }
                }
            }
        }

        public VmPaymentMethod(PaymentMethod method)
        {
            this.Method = method;
        }
    }
}
