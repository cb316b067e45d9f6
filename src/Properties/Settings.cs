using System.Collections.Specialized;
using System.Configuration;

namespace Ralmelix.Properties
{
    /// <summary>
    /// The user settings that SettingsManager reads and writes by key, saved in the user.config file.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool UpgradeRequired { get => (bool)this[nameof(UpgradeRequired)]; set => this[nameof(UpgradeRequired)] = value; }
        [UserScopedSetting, DefaultSettingValue("")]
        public string? CultureCode { get => (string?)this[nameof(CultureCode)]; set => this[nameof(CultureCode)] = value; }
        [UserScopedSetting, DefaultSettingValue("")]
        public string? UniqueIdentifier { get => (string?)this[nameof(UniqueIdentifier)]; set => this[nameof(UniqueIdentifier)] = value; }
        [UserScopedSetting, DefaultSettingValue("")]
        public string? AccessToken { get => (string?)this[nameof(AccessToken)]; set => this[nameof(AccessToken)] = value; }
        [UserScopedSetting, DefaultSettingValue("")]
        public string? RefreshToken { get => (string?)this[nameof(RefreshToken)]; set => this[nameof(RefreshToken)] = value; }
        [UserScopedSetting, DefaultSettingValue("")]
        public string? Account { get => (string?)this[nameof(Account)]; set => this[nameof(Account)] = value; }
        [UserScopedSetting, DefaultSettingValue("")]
        public string? NodeIDName { get => (string?)this[nameof(NodeIDName)]; set => this[nameof(NodeIDName)] = value; }
        [UserScopedSetting, DefaultSettingValue("Smart")]
        public string? RoutingModeIDName { get => (string?)this[nameof(RoutingModeIDName)]; set => this[nameof(RoutingModeIDName)] = value; }
        [UserScopedSetting, DefaultSettingValue("Socks")]
        public string? VpnModeIDName { get => (string?)this[nameof(VpnModeIDName)]; set => this[nameof(VpnModeIDName)] = value; }
        [UserScopedSetting, DefaultSettingValue("")]
        public string? OutboundInterfaceGuid { get => (string?)this[nameof(OutboundInterfaceGuid)]; set => this[nameof(OutboundInterfaceGuid)] = value; }
        [UserScopedSetting, DefaultSettingValue("")]
        public string? OutboundInterfaceName { get => (string?)this[nameof(OutboundInterfaceName)]; set => this[nameof(OutboundInterfaceName)] = value; }
        [UserScopedSetting, DefaultSettingValue("")]
        public string? SmartRoutingCountries { get => (string?)this[nameof(SmartRoutingCountries)]; set => this[nameof(SmartRoutingCountries)] = value; }
        [UserScopedSetting, DefaultSettingValue("")]
        public string? LastDetectedCountryIsoCode { get => (string?)this[nameof(LastDetectedCountryIsoCode)]; set => this[nameof(LastDetectedCountryIsoCode)] = value; }
        [UserScopedSetting, DefaultSettingValue("google")]
        public string? DnsServerIDName { get => (string?)this[nameof(DnsServerIDName)]; set => this[nameof(DnsServerIDName)] = value; }
        [UserScopedSetting, DefaultSettingValue("")]
        public string? CustomServers { get => (string?)this[nameof(CustomServers)]; set => this[nameof(CustomServers)] = value; }
        [UserScopedSetting, DefaultSettingValue("")]
        public string? CustomServerSecrets { get => (string?)this[nameof(CustomServerSecrets)]; set => this[nameof(CustomServerSecrets)] = value; }
        [UserScopedSetting, DefaultSettingValue("")]
        public string? GeoDatabaseUpdate { get => (string?)this[nameof(GeoDatabaseUpdate)]; set => this[nameof(GeoDatabaseUpdate)] = value; }
        [UserScopedSetting, DefaultSettingValue("")]
        public string? GeoAllDatabaseUpdate { get => (string?)this[nameof(GeoAllDatabaseUpdate)]; set => this[nameof(GeoAllDatabaseUpdate)] = value; }
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool AllowIntranet { get => (bool)this[nameof(AllowIntranet)]; set => this[nameof(AllowIntranet)] = value; }
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool SystemWideProxy { get => (bool)this[nameof(SystemWideProxy)]; set => this[nameof(SystemWideProxy)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ResolveBypassLocally { get => (bool)this[nameof(ResolveBypassLocally)]; set => this[nameof(ResolveBypassLocally)] = value; }
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool DebugLoggingEnabled { get => (bool)this[nameof(DebugLoggingEnabled)]; set => this[nameof(DebugLoggingEnabled)] = value; }
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool CheckForUpdates { get => (bool)this[nameof(CheckForUpdates)]; set => this[nameof(CheckForUpdates)] = value; }
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool SmartRoutingUseDomainSuffixRules { get => (bool)this[nameof(SmartRoutingUseDomainSuffixRules)]; set => this[nameof(SmartRoutingUseDomainSuffixRules)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool SmartRoutingUdpDirect { get => (bool)this[nameof(SmartRoutingUdpDirect)]; set => this[nameof(SmartRoutingUdpDirect)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool EnhancedMode { get => (bool)this[nameof(EnhancedMode)]; set => this[nameof(EnhancedMode)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool PerAppIncludeMode { get => (bool)this[nameof(PerAppIncludeMode)]; set => this[nameof(PerAppIncludeMode)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool PerAppIncludeLocalDns { get => (bool)this[nameof(PerAppIncludeLocalDns)]; set => this[nameof(PerAppIncludeLocalDns)] = value; }
        [UserScopedSetting, DefaultSettingValue("1500")]
        public int TunnelMtu { get => (int)this[nameof(TunnelMtu)]; set => this[nameof(TunnelMtu)] = value; }
        [UserScopedSetting, DefaultSettingValue("1080")]
        public int LocalSOCKS5Port { get => (int)this[nameof(LocalSOCKS5Port)]; set => this[nameof(LocalSOCKS5Port)] = value; }
        [UserScopedSetting, DefaultSettingValue("0")]
        public int GeoDatabaseFileVersion { get => (int)this[nameof(GeoDatabaseFileVersion)]; set => this[nameof(GeoDatabaseFileVersion)] = value; }
        [UserScopedSetting, DefaultSettingValue("0")]
        public int GeoAllDatabaseFileVersion { get => (int)this[nameof(GeoAllDatabaseFileVersion)]; set => this[nameof(GeoAllDatabaseFileVersion)] = value; }
        [UserScopedSetting]
        public StringCollection? ExpandedRegions { get => (StringCollection?)this[nameof(ExpandedRegions)]; set => this[nameof(ExpandedRegions)] = value; }
        [UserScopedSetting]
        public StringCollection? FavoriteNodeIDNames { get => (StringCollection?)this[nameof(FavoriteNodeIDNames)]; set => this[nameof(FavoriteNodeIDNames)] = value; }
        [UserScopedSetting]
        public StringCollection? BypassDomains { get => (StringCollection?)this[nameof(BypassDomains)]; set => this[nameof(BypassDomains)] = value; }
        [UserScopedSetting]
        public StringCollection? PerAppExclude { get => (StringCollection?)this[nameof(PerAppExclude)]; set => this[nameof(PerAppExclude)] = value; }
    }
}
