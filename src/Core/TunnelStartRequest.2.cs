using Ralmelix.API;

namespace Ralmelix.Core
{
    /// <summary>
    /// Settings bundle handed to the background service when a tunnel starts. It only carries
    /// values; nothing here checks ranges or combinations.
    /// </summary>
    public class TunnelStartRequest
    {
        /// <summary>
        /// Node and Account identify which server to connect to and whose session is connecting.
        /// </summary>
        public FullVpnNode Node { get; set; }
        public Account Account { get; set; }

        /// <summary>
        /// The values below shape routing and DNS inside the tunnel. BypassDomains is one string,
        /// not a list.
        /// </summary>
        public string ProxyToken { get; set; }
        public DnsServer DnsServer { get; set; }
        public RoutingMode RoutingMode { get; set; }
        public bool AllowIntranet { get; set; }
        public string BypassDomains { get; set; }

        public VpnMode VpnMode { get; set; }

        /// <summary>
        /// Local listener and interface tuning. A zero port or MTU is passed on unchanged, since
        /// nothing here validates them.
        /// </summary>
        public int Socks5Port { get; set; }
        public int TunnelMtu { get; set; }
        public bool SystemWideProxy { get; set; }

        /// <summary>
        /// When true, the service resolves the user-entered bypass hostnames on its local DNS
        /// (pre-tunnel) in addition to deriving TLD-/registrable-level rules. Defaults to false.
        /// </summary>
        public bool ResolveBypassLocally { get; set; }

        /// <summary>
        /// When true, the service reads its geo + bypass database files from the configured
        /// app directory. When false, the service relies on the databases embedded in the engine.
        /// Defaults to false.
        /// </summary>
        public bool UseDownloadedGeoDatabase { get; set; }

        /// <summary>System.Net.NetworkInformation Interface GUID (no braces) chosen in Settings, or null for auto/default.</summary>
        public string OutboundInterfaceGuid { get; set; }
        /// <summary>Human-readable interface name, passed to the service as a secondary hint.</summary>
        public string OutboundInterfaceName { get; set; }

        /// <summary>Lowercase ISO codes of countries that should be Smart-routed (e.g. ["ru","kz"]).</summary>
        public string[] SmartCountries { get; set; }
        /// <summary>When true, append the bypass-domains HostSuffix rule list to the Smart set.</summary>
        public bool SmartDomainSuffixEnabled { get; set; }
        /// <summary>Lowercase ISO2 of the user's real exit country (for RULE routing mode). Null if unknown.</summary>
        public string UserCountryIsoCode { get; set; }
        /// <summary>Lowercase ISO2 of the selected node's country (for GLOBAL routing mode). Null if unknown.</summary>
        public string NodeCountryIsoCode { get; set; }

        /// <summary>Diagnostic verbosity: when true the service writes TRACE-level logs. Defaults to false.</summary>
        public bool DebugLogging { get; set; }
    }
}
