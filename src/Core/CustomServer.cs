using System;
using Newtonsoft.Json;
using Ralmelix.API;

namespace Ralmelix.Core
{
    /// <summary>
    /// A proxy server the user added by hand. Stored in settings as JSON (the password is kept
    /// apart, keyed by ID) and listed among the nodes under IDName.
    /// </summary>
    public class CustomServer
    {
        // Marks a node id as a custom server: "custom:" followed by ID.
        private const string IDNamePrefix = "custom:";

        /// <summary>
        /// Every new server gets a fresh id; a stored or imported one overwrites it.
        /// </summary>
        [JsonProperty("id")] public string ID { get; set; } = NewID();
        [JsonProperty("name")] public string Name { get; set; } = string.Empty;
        [JsonProperty("country")] public string Country { get; set; } = string.Empty;
        [JsonProperty("transport")] public string Transport { get; set; } = "wss";
        [JsonProperty("host")] public string Host { get; set; } = string.Empty;
        [JsonProperty("port")] public int Port { get; set; } = 443;
        [JsonProperty("path")] public string Path { get; set; } = "/";
        [JsonProperty("sni")] public string ServerName { get; set; } = string.Empty;
        [JsonProperty("username")] public string Username { get; set; } = string.Empty;

        [JsonIgnore] public string IDName => IDNamePrefix + ID;

        /// <summary>
        /// Needs a name, ws or wss, a host name or IP address, a port of 1 to 65535 and a path
        /// starting with '/'. Country, ServerName and Username are optional.
        /// </summary>
        [JsonIgnore]
        public bool IsValid =>
            !string.IsNullOrEmpty(ID) && !string.IsNullOrWhiteSpace(Name)
            && (Transport == "ws" || Transport == "wss")
            && Uri.CheckHostName(Host) != UriHostNameType.Unknown
            && Port > 0 && Port <= 65535
            && Path != null && Path.StartsWith("/", StringComparison.Ordinal);

        /// <summary>
        /// One line for lists: "wss://example.com:443/ws", "ws://[::1]:80/".
        /// </summary>
        [JsonIgnore] public string Summary => $"{Transport}://{FormatHost(Host)}:{Port}{Path}";

        /// <summary>
        /// The TLS server name the tunnel sends: ServerName, else Host, for wss; empty for ws.
        /// </summary>
        [JsonIgnore]
        public string EffectiveServerName =>
            Transport != "wss" ? string.Empty : string.IsNullOrEmpty(ServerName) ? Host : ServerName;

        /// <summary>
        /// Same transport, host (any case), port and path, whatever the name or id.
        /// </summary>
        public bool SameEndpoint(CustomServer other) =>
            other != null && Transport == other.Transport && Port == other.Port && Path == other.Path
            && string.Equals(Host, other.Host, StringComparison.OrdinalIgnoreCase);

        public CustomServer Clone() => (CustomServer)MemberwiseClone();

        /// <summary>
        /// The node the connect flow hands to the service in place of a backend reply.
        /// </summary>
        public FullVpnNode ToFullVpnNode() => new FullVpnNode
        {
            IDName = IDName,
            Name = Name,
            Region = "custom",
            Country = Country,
            Transport = Transport == "wss" ? VpnNodeTransport.WSS : VpnNodeTransport.WS,
            Protocol = VpnNodeProtocol.SOCKS5,
            Host = Host,
            Port = Port,
            Path = Path,
        };

        public static string NewID() => Guid.NewGuid().ToString("N");

        /// <summary>
        /// "custom:abc" gives "abc"; null for any other name, and for the bare prefix.
        /// </summary>
        public static string? IDFromIDName(string? idName) =>
            idName != null && idName.Length > IDNamePrefix.Length && idName.StartsWith(IDNamePrefix, StringComparison.Ordinal)
                ? idName.Substring(IDNamePrefix.Length)
                : null;

        public static bool IsCustomIDName(string? idName) => IDFromIDName(idName) != null;

        /// <summary>
        /// Puts an IPv6 address in brackets for "host:port" text: "::1" gives "[::1]".
        /// </summary>
        public static string FormatHost(string host) =>
            host.Contains(':') && !host.StartsWith("[", StringComparison.Ordinal) ? "[" + host + "]" : host;
    }
}
