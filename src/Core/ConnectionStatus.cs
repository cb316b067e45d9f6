using System;
using Newtonsoft.Json;

namespace Ralmelix.Core
{
    // IPC connection-state payload. Diagnostic fields (OutboundAdapterFallback,
    // SmartCountriesApplied, SmartDomainSuffixEnabledApplied) are optional with no
    // default initializers so older shims that omit them still deserialize.
    public class ConnectionStatus
    {
        [JsonProperty("state")]
        public ConnectionState State { get; set; }

        /// <summary>
        /// Null when the payload omits start_date or sends null.
        /// </summary>
        [JsonProperty("start_date")]
        public DateTime? StartDate { get; set; }

        [JsonProperty("node_idname")]
        public string NodeIDName { get; set; }

        /// <summary>
        /// OutboundAdapterFallback below is a plain bool, so an omitted field reads as false.
        /// Unlike the nullable SmartDomainSuffixEnabledApplied, it cannot tell "not reported" from
        /// false.
        /// </summary>
        [JsonProperty("error")]
        public string Error { get; set; }

        // True when the connection fell back to a different outbound network adapter.
        [JsonProperty("outbound_adapter_fallback")]
        public bool OutboundAdapterFallback { get; set; }

        // Which Smart-VPN countries the server applied this session, e.g. ["KE"].
        [JsonProperty("smart_countries_applied")]
        public string[] SmartCountriesApplied { get; set; }

        // Whether the server also applied the per-country unblock domains.
        // Nullable = "not reported" (pre-field shim).
        [JsonProperty("smart_domain_suffix_enabled_applied")]
        public bool? SmartDomainSuffixEnabledApplied { get; set; }

        // ISO 3166-1 alpha-2 code of the user's country. Null on old shims.
        [JsonProperty("user_country_iso_code")]
        public string UserCountryIsoCode { get; set; }

        // 2-letter country code of the connected node.
        [JsonProperty("node_country_iso_code")]
        public string NodeCountryIsoCode { get; set; }
    }
}
