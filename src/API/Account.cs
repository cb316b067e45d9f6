using Newtonsoft.Json;
using System;

namespace Ralmelix.API
{
    /// <summary>
    /// The signed-in user's account as the backend returns it; also kept as JSON in the settings.
    /// </summary>
    public class Account
    {
        [JsonPropertyAttribute("uid")]
        public string UID { get; set; }

        [JsonPropertyAttribute("email")]
        public string Email { get; set; }

        [JsonPropertyAttribute("username")]
        public string Username { get; set; }

        [JsonPropertyAttribute("type")]
        public AccountType Type { get; set; }

        [JsonPropertyAttribute("expiration_date")]
        public DateTime? ExpirationDate { get; set; }

        [JsonPropertyAttribute("referral_code")]
        public string ReferralCode { get; set; }

        [JsonPropertyAttribute("canBindReferrer")]
        public bool canBindReferrer { get; set; }

        [JsonPropertyAttribute("shareAppUrl")]
        public string shareAppUrl { get; set; }

        [JsonPropertyAttribute("shareAppText")]
        public string shareAppText { get; set; }

        /// <summary>
        /// An account without an expiration date never expires.
        /// </summary>
        public bool IsExpired()
        {
            return ExpirationDate.HasValue && ExpirationDate.Value < DateTime.Now;
        }
    }
}
