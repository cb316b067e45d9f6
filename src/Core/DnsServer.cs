using System;
using System.Linq;

namespace Ralmelix.Core
{
    /// <summary>
    /// A public DNS resolver the tunnel can use, one for each DnsServerType.
    /// </summary>
    public class DnsServer
    {
        public static readonly DnsServer Google = new DnsServer("google", "Google", DnsServerType.Google, "8.8.8.8", "8.8.4.4");

        public static readonly DnsServer[] DefaultServers =
        {
            Google,
            new DnsServer("114dns", "114DNS", DnsServerType.DNS114, "114.114.114.114", "114.114.115.115"),
            new DnsServer("opendns", "OpenDNS", DnsServerType.OpenDNS, "208.67.222.222", "208.67.220.220"),
            new DnsServer("adguard", "AdGuard", DnsServerType.AdGuard, "94.140.14.14", "94.140.15.15"),
            new DnsServer("cloudflare", "Cloudflare", DnsServerType.Cloudflare, "1.1.1.1", "1.0.0.1"),
        };

        public string IDName { get; }

        public string Name { get; }

        public DnsServerType ServerType { get; }

        public string PrimaryAddress { get; }

        public string SecondaryAddress { get; }

        public DnsServer(string idName, string name, DnsServerType serverType, string primaryAddress, string secondaryAddress)
        {
            IDName = idName;
            Name = name;
            ServerType = serverType;
            PrimaryAddress = primaryAddress;
            SecondaryAddress = secondaryAddress;
        }

        /// <summary>
        /// The match ignores case; an unknown id gives the first default server, as the server list does.
        /// </summary>
        public static DnsServer GetServerByIDName(string? idName)
        {
            return DefaultServers.FirstOrDefault(x => string.Equals(x.IDName, idName, StringComparison.OrdinalIgnoreCase)) ?? DefaultServers[0];
        }
    }
}
