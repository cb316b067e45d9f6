/*
 * Carries every setting for one tunnel start, from node and account to DNS, routing, per-app
 * lists, proxy port, MTU, outbound interface and smart routing; ConnectionManager.StartConnection
 * hands it unchanged to LocalServiceManager.StartConnection.
 */
namespace Ralmelix.Core
{
    public class TunnelStartRequest
    {
        public Ralmelix.API.FullVpnNode Node { get; set; }

        public Ralmelix.API.Account Account { get; set; }

        public string ProxyToken { get; set; }

        public string NodeUsername { get; set; }

        public string NodeServerName { get; set; }

        public DnsServer DnsServer { get; set; }

        public RoutingMode RoutingMode { get; set; }

        public bool AllowIntranet { get; set; }

        public string BypassDomains { get; set; }

        public string[] PerAppExclude { get; set; }

        public bool PerAppIncludeMode { get; set; }

        public bool PerAppIncludeLocalDns { get; set; }

        public VpnMode VpnMode { get; set; }

        public int Socks5Port { get; set; }

        public int TunnelMtu { get; set; }

        public bool SystemWideProxy { get; set; }

        public bool ResolveBypassLocally { get; set; }

        public bool UseDownloadedGeoDatabase { get; set; }

        /// <summary>
        /// The requested interface. If the service falls back to the default outbound interface,
        /// ConnectionManager.OutboundAdapterFallback reports it.
        /// </summary>
        public string OutboundInterfaceGuid { get; set; }

        public string OutboundInterfaceName { get; set; }

        /// <summary>
        /// The requested countries. ConnectionManager keeps what the service reports as applied in
        /// SmartCountriesApplied, which can differ from this list.
        /// </summary>
        public string[] SmartCountries { get; set; }

        /// <summary>
        /// The requested flag, mirrored after start by
        /// ConnectionManager.SmartDomainSuffixEnabledApplied with what the service applied.
        /// </summary>
        public bool SmartDomainSuffixEnabled { get; set; }

        public bool SmartUdpDirect { get; set; }

        public string UserCountryIsoCode { get; set; }

        public string NodeCountryIsoCode { get; set; }

        public bool DebugLogging { get; set; }
    }
}
