using System;

namespace Ralmelix.Core
{
    /// <summary>
    /// Current status of VPN connection
    /// </summary>
    public enum ConnectionState
    {
        /// <summary>
        /// Disconnected is the default value, so an unset state reads as disconnected.
        /// </summary>
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        Error
    }

    /// <summary>
    /// Delegate for events related to connection status update
    /// </summary>
    public delegate void ConnectionStatusChanged(
        ConnectionState state, DateTime? startDate, string nodeIDName);

    public delegate void AccountChanged(API.Account account);

    public enum CountryTier
    {
        Popular,
        Other
    }
    
    public enum DnsAnswerKind { Resolved, NoRecord, Unavailable }
    /// <summary>
    /// If these values are stored as numbers, reordering the members changes what saved values
    /// mean.
    /// </summary>
    public enum DnsServerType { Google, DNS114, OpenDNS, AdGuard, Cloudflare }
    public delegate void NewVersionAvailable(API.AppUpdateData data);

    /// <summary>
    /// Routing mode (smart or global) for VPN connection
    /// </summary>
    public enum RoutingMode
    {
        Smart,
        Global
    }

    public enum VpnMode
    {
        Socks, Wintun
    }
}
