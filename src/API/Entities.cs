/*
 * Holds the data objects that Newtonsoft.Json maps to and from API payloads; each JsonProperty
 * name is the wire key, whatever the C# property is called. Response classes derive from
 * ApiResponse, and several override HasData so that a parsed reply counts as carrying data only
 * when its key part arrived, such as a non-null AuthData or Account or a non-empty Url. JsonIgnore
 * marks values computed on the client from other fields, such as formatted prices, a pack resource
 * path and an expiry date.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Windows.Resources;

namespace Ralmelix.API
{
    /// <summary>
    /// Summary of one server as sent in node lists; FullVpnNode adds transport, protocol, host,
    /// port, path and DNS fields.
    /// </summary>
    public class VpnNode
    {
        [JsonPropertyAttribute("type")]
        public VpnNodeType NodeType { get; set; }

        [JsonPropertyAttribute("idname")]
        public string IDName { get; set; }

        [JsonPropertyAttribute("name")]
        public string Name { get; set; }

        [JsonPropertyAttribute("region")]
        public string Region { get; set; }

        [JsonPropertyAttribute("country")]
        public string Country { get; set; }
    }
    
    public class FullVpnNode : VpnNode
    {
        [JsonPropertyAttribute("transport")]
        public VpnNodeTransport Transport { get; set; }

        [JsonPropertyAttribute("protocol")]
        public VpnNodeProtocol Protocol { get; set; }

        [JsonPropertyAttribute("host")]
        public string Host { get; set; }

        [JsonPropertyAttribute("port")]
        public int Port { get; set; }

        [JsonPropertyAttribute("path")]
        public string Path { get; set; }

        /// <summary>
        /// NullValueHandling.Ignore omits this key when a null value is serialized and skips a JSON
        /// null when reading, so the property stays null either way.
        /// </summary>
        [JsonPropertyAttribute("primary_dns", NullValueHandling = NullValueHandling.Ignore)]
        public string PrimaryDns { get; set; }

        [JsonPropertyAttribute("secondary_dns", NullValueHandling = NullValueHandling.Ignore)]
        public string SecondaryDns { get; set; }
    }

    /// <summary>
    /// Has no JsonProperty keys; it groups VpnNode items under a name together with a settable
    /// IsExpanded flag.
    /// </summary>
    public class Region
    {
        public string Name { get; set; }

        public IList<VpnNode> Nodes { get; set; }

        public bool IsExpanded { get; set; }
    }

    public class Order
    {
        /// <summary>
        /// A bare JsonProperty keeps the property's own name as the key, so the lowercase names uid
        /// and status are the wire keys.
        /// </summary>
        [JsonProperty]
        public string uid { get; set; }

        [JsonProperty]
        public OrderStatus status { get; set; }
    }

    public class PaymentData
    {
        [JsonPropertyAttribute("paymentUrl")]
        public string PaymentUrl { get; set; }

        [JsonPropertyAttribute("orderUid")]
        public string OrderUid { get; set; }

        [JsonPropertyAttribute("orderInfo")]
        public string OrderInfo { get; set; }

        /// <summary>
        /// Null and empty both count as absent; HasPaymentUrl applies the same rule to PaymentUrl.
        /// </summary>
        public bool HasOrderInfo()
        {
            return !String.IsNullOrEmpty(this.OrderInfo);
        }

        public bool HasPaymentUrl()
        {
            return !String.IsNullOrEmpty(this.PaymentUrl);
        }
    }

    public class PaymentMethod
    {
        [JsonPropertyAttribute("uid")]
        public string UID { get; set; }

        [JsonPropertyAttribute("provider")]
        public string Provider { get; set; }

        [JsonPropertyAttribute("idname")]
        public string IDName { get; set; }

        [JsonPropertyAttribute("name")]
        public string Name { get; set; }

        [JsonPropertyAttribute("image_url")]
        public string ImageUrl { get; set; }

        public bool IsLocalImageUrl
        {
            get
            {
                if (String.IsNullOrEmpty(ImageUrl))
                    return false;

                return !ImageUrl.StartsWith("http");
            }
        }

        public bool IsNetworkImageUrl
        {
            get
            {
                if (String.IsNullOrEmpty(ImageUrl))
                    return false;

                return ImageUrl.StartsWith("http");
            }
        }

        [JsonIgnore]
        public string LocalImageUrl
        {
            get
            {
                return String.Format(
                    "pack://application:,,,/Ralmelix;component/PaymentMethods/{0}",
                    ImageUrl);
            }
        }
    }

    public class PaymentPlan
    {
        [JsonPropertyAttribute("uid")]
        public string UID { get; set; }

        [JsonPropertyAttribute("idname")]
        public string IDName { get; set; }

        [JsonPropertyAttribute("name")]
        public string Name { get; set; }

        [JsonPropertyAttribute("total_price")]
        public double TotalPrice { get; set; }

        [JsonIgnoreAttribute]
        public string TotalPriceFormatted
        {
            get
            {
                // The negated comparison sends zero, negative and NaN prices to the empty-string
                // branch instead of the formatted amount.
                if (!(TotalPrice > 0.0))
                    return String.Empty;

                // The localized template from the Strings resources gets the price as format
                // argument 0 and is formatted with the current culture.
                return String.Format(
                    Resources.Strings.PurchaseScreenPriceAmountTotalTemplate,
                    TotalPrice);
            }
        }

        [JsonPropertyAttribute("price_per_day")]
        public double PricePerDay { get; set; }

        [JsonIgnoreAttribute]
        public string PricePerDayFormatted
        {
            get
            {
                // Same rule as TotalPriceFormatted: only a price above zero gets the per-day
                // template.
                if (!(PricePerDay > 0.0))
                    return String.Empty;

                return String.Format(
                    Resources.Strings.PurchaseScreenPriceAmountPerDayTemplate,
                    PricePerDay);
            }
        }

        [JsonPropertyAttribute("period")]
        public string Period { get; set; }
    }

    public class GenerateLoginTokenMethodData
    {
        [JsonPropertyAttribute("token")]
        public string LoginToken { get; set; }

        [JsonPropertyAttribute("qr_code")]
        public string QrCode { get; set; }

        /// <summary>
        /// Nullable, so a missing or null expire_date stays null; ExpireDate then returns null
        /// instead of converting.
        /// </summary>
        [JsonPropertyAttribute("expire_date")]
        public Nullable<long> ExpireDateTimestamp { get; set; }
        
        [JsonIgnore]
        public Nullable<DateTime> ExpireDate
        {
            get
            {
                if (ExpireDateTimestamp.HasValue)
                    return DateHelper.UnixTimeStampToDateTime(ExpireDateTimestamp.Value);

                return null;
            }
        }
    }

    public class ProxyTokenData
    {
        [JsonPropertyAttribute("proxyToken")]
        public string ProxyToken { get; set; }
    }

    /// <summary>
    /// HasData checks only Account; MainScreenText and AppUpdateData may still be null when it is
    /// true.
    /// </summary>
    public class AccountMethodData : ApiResponse
    {
        [JsonPropertyAttribute("account")]
        public Account Account { get; set; }

        [JsonPropertyAttribute("mainScreenText")]
        public MainScreenText MainScreenText { get; set; }

        [JsonPropertyAttribute("appUpdateData")]
        public AppUpdateData AppUpdateData { get; set; }

        public override bool HasData
        {
            get
            {
                return this.Account != null;
            }
        }
    }

    public class BindReferrerScreenConfigData
    {
        [JsonPropertyAttribute("referral_code_hint")]
        public string ReferralCodeHint { get; set; }
    }

    public enum AccountType
    {
        FREE,
        PRO
    }

    /// <summary>
    /// Has no HasData override, so the inherited ApiResponse behaviour decides whether this reply
    /// counts as having data.
    /// </summary>
    public class AppUpdatesWithFilesMethodData : ApiResponse
    {
        [JsonPropertyAttribute("app")]
        public AppUpdateOffer App { get; set; }

        [JsonPropertyAttribute("files")]
        public AppUpdateFile[] Files { get; set; }
    }

    public class CreateMethodData : ApiResponse
    {
        [JsonPropertyAttribute("auth")]
        public AuthData AuthData { get; set; }

        public override bool HasData
        {
            get { return this.AuthData != null; }
        }
    }

    /// <summary>
    /// HasData rests on AuthData alone; Account, ServerNode, ProxyToken, Dialog and Url can be null
    /// even when it is true.
    /// </summary>
    public class ConnectMethodData : ApiResponse
    {
        [JsonPropertyAttribute("auth")]
        public AuthData AuthData { get; set; }

        [JsonPropertyAttribute("action")]
        public string Action { get; set; }

        [JsonPropertyAttribute("account")]
        public Account Account { get; set; }

        [JsonPropertyAttribute("server_node")]
        public FullVpnNode ServerNode { get; set; }

        [JsonPropertyAttribute("proxy_token")]
        public string ProxyToken { get; set; }

        [JsonPropertyAttribute("dialog")]
        public DialogInfo Dialog { get; set; }

        [JsonPropertyAttribute("url")]
        public string Url { get; set; }

        public override bool HasData
        {
            get { return this.AuthData != null; }
        }
    }

    /// <summary>
    /// None is value 0, so it is what default(DialogInfoAction) yields.
    /// </summary>
    public enum DialogInfoAction
    {
        None,
        Logout,
        Subscribe,
        OpenUrl
    }

    /// <summary>
    /// An empty Url counts as no data, the same as null.
    /// </summary>
    public class GenerateUrlMethodData : ApiResponse
    {
        [JsonPropertyAttribute("url")]
        public string Url { get; set; }

        public override bool HasData
        {
            get { return !String.IsNullOrEmpty(this.Url); }
        }
    }

    public class NodeListMethodData : ApiResponse
    {
        [JsonPropertyAttribute("nodes")]
        public IList<VpnNode> Nodes { get; set; }
    }

    public class LoginMethodData : ApiResponse
    {
        [JsonPropertyAttribute("auth")]
        public AuthData AuthData { get; set; }

        public override bool HasData
        {
            get { return this.AuthData != null; }
        }
    }

    /// <summary>
    /// Reads the same auth key as LoginMethodData, but into LoginTokenAuthData.
    /// </summary>
    public class LoginWithTokenMethodData : ApiResponse
    {
        [JsonPropertyAttribute("auth")]
        public LoginTokenAuthData AuthData { get; set; }

        public override bool HasData
        {
            get { return this.AuthData != null; }
        }
    }

    /// <summary>
    /// Pending is 0, so an Order whose JSON lacks status reads as Pending.
    /// </summary>
    public enum OrderStatus
    {
        Pending,
        Completed,
        Failed
    }

    /// <summary>
    /// SOCKS5 is the only member, so it is also the default value of Protocol.
    /// </summary>
    public enum VpnNodeProtocol
    {
        SOCKS5
    }


    public enum VpnNodeTransport
    {
        WS,
        WSS
    }

    /// <summary>
    /// Mirrors the FREE and PRO members of AccountType as a separate enum, used for
    /// VpnNode.NodeType.
    /// </summary>
    public enum VpnNodeType
    {
        FREE,
        PRO
    }

}
