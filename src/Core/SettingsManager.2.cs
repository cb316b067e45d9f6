using Ralmelix.API;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Ralmelix.Core
{

    public class SettingsManager : INotifyPropertyChanged
    {
        /// <summary>
        /// With this type the value is "userSettings/Ralmelix.Properties.Settings", the section
        /// refreshed when Save fails.
        /// </summary>
        static readonly string SettingsSectionName = $"userSettings/{typeof(Ralmelix.Properties.Settings).FullName}";

        /// <summary>
        /// Guards all access to Properties.Settings.Default. Monitor locks are reentrant, so Set
        /// can call SaveSettings while already holding it.
        /// </summary>
        static readonly object SettingsSync = new object();

        // Tests set this so the save calls inside Set<T> short-circuit and the
        // user's settings file stays untouched. Production code should leave this
        // false. In-memory mutations still happen.
        public static bool SuppressPersistence { get; set; } = false;

        /// <summary>
        /// These are property names supplied by CallerMemberName, not storage keys: RoutingMode is
        /// logged, but the key it is saved under is "RoutingModeIDName".
        /// </summary>
        static readonly HashSet<string> LoggedSettingNames = new HashSet<string>
        {
            nameof(RoutingMode), nameof(AllowIntranet), nameof(SystemWideProxy), nameof(ResolveBypassLocally),
            nameof(OutboundInterfaceName), nameof(SmartRoutingCountries), nameof(SmartRoutingUseDomainSuffixRules),
            nameof(VpnMode), nameof(LocalSOCKS5Port), nameof(TunnelMtu),
            nameof(EnhancedMode),
            nameof(NodeIDName), nameof(DnsServerIDName),
            nameof(DebugLoggingEnabled), nameof(CheckForUpdates),
        };

        public event PropertyChangedEventHandler PropertyChanged;

        static T Get<T>(string key)
        {
            lock (SettingsSync)
            {
                return (T)Properties.Settings.Default[key];
            }
        }

        // ApplicationSettingsBase.Save() throws ArgumentException ("sectionGroupName")
        // when the user-settings section registry is invalid. Recover by snapshotting the
        // user-scoped values, refreshing the section, reloading and saving once more.
        static void SaveSettingsCore()
        {
            // Every save path checks this flag, including LoadSettings migrations, ResetSettings
            // and Clear.
            if (SuppressPersistence) return;

            try
            {
                Properties.Settings.Default.Save();
            }
            catch (ArgumentException e) when (e.ParamName == "sectionGroupName")
            {
                // Reload() discards unsaved in-memory values, so the user-scoped ones are copied
                // out first and written back after the section refresh.
                var preservedValues = new Dictionary<string, object>();
                foreach (System.Configuration.SettingsProperty prop in Properties.Settings.Default.Properties)
                {
                    // Only user-scoped properties are copied, because assigning an
                    // application-scoped setting at runtime throws.
                    if (prop.Attributes[typeof(UserScopedSettingAttribute)] != null)
                    {
                        preservedValues[prop.Name] = Properties.Settings.Default[prop.Name];
                    }
                }

                Logger.Warn("Settings section registry invalid; refreshing and retrying save");
                ConfigurationManager.RefreshSection(SettingsSectionName);
                Properties.Settings.Default.Reload();
                foreach (var kvp in preservedValues)
                {
                    Properties.Settings.Default[kvp.Key] = kvp.Value;
                }
                // This second Save is not guarded; if it throws, the exception goes to the caller.
                Properties.Settings.Default.Save();
            }
        }

        void Set<T>(string key, T value, [CallerMemberName] string propertyName = "")
        {
            lock (SettingsSync)
            {
                // Boxed values compare with Equals, so assigning an unchanged bool, int or string
                // neither saves, raises PropertyChanged nor logs.
                if (object.Equals(Properties.Settings.Default[key], value))
                {
                    return;
                }

                Properties.Settings.Default[key] = value;
                SaveSettings();
            }

            // Raised after the lock is released, so handlers run without holding SettingsSync.
            // SaveSettings swallows save errors, so this fires even when the write to disk failed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            // Log only user-intended setting changes - never tokens, the nested Account JSON blob, or
            // high-frequency set-always writes like ExpandedRegions/FavoriteNodeIDNames.
            if (LoggedSettingNames.Contains(propertyName))
            {
                Logger.Info($"Setting changed: {propertyName}={value}");
            }
        }

        // For collection properties (ExpandedRegions, FavoriteNodeIDNames): object.Equals on
        // a StringCollection compares by reference, not by contents, so Set<T>'s equality guard
        // is not useful here. These collections are read-modify-write by design, so bypass the
        // guard and always persist.
        void SetUnconditional(string key, object value, [CallerMemberName] string propertyName = "")
        {
            lock (SettingsSync)
            {
                Properties.Settings.Default[key] = value;
                SaveSettings();
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        static T GetJson<T>(string key) where T : class
        {
            string json = Get<string>(key);
            if (!string.IsNullOrEmpty(json))
            {
                try
                {
                    return JsonConvert.DeserializeObject<T>(json);
                }
                catch (Exception e)
                {
                    // Malformed JSON is reported and then treated as absent, so callers get null
                    // just as they do for an empty value.
                    ExceptionManager.CaptureException(e);
                }
            }

            return default(T);
        }

        void SetJson<T>(string key, T value, [CallerMemberName] string propertyName = "") where T : class
        {
            // A null value is stored as "", which GetJson reads back as null. SetUnconditional
            // means every assignment saves and raises PropertyChanged, even with identical JSON.
            SetUnconditional(key, value != null ? JsonConvert.SerializeObject(value) : "", propertyName);
        }

        // Session tokens are secrets: never keep them in plain text in the settings file.
        // We wrap them with DPAPI (CurrentUser scope) so only the current Windows user can
        // recover them. Stored values carry a "dpapi:" prefix; anything without it is treated
        // as a legacy plain-text token and loaded as-is (then re-wrapped on the next write).
        const string ProtectedTokenPrefix = "dpapi:";

        static string ProtectToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return "";
            var bytes = Encoding.UTF8.GetBytes(token);
            byte[] protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            return ProtectedTokenPrefix + Convert.ToBase64String(protectedBytes);
        }

        static string UnprotectToken(string stored)
        {
            // An empty stored value reads as null, so a token set to "" comes back as null.
            if (string.IsNullOrEmpty(stored)) return null;
            if (!stored.StartsWith(ProtectedTokenPrefix, StringComparison.Ordinal))
            {
                return stored; // legacy plain-text token: load as-is (the next Set will re-wrap it).
            }

            try
            {
                byte[] protectedBytes = Convert.FromBase64String(stored.Substring(ProtectedTokenPrefix.Length));
                byte[] bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch (Exception e)
            {
                // Fail closed: a token that cannot be decrypted for this account is treated
                // as "no session", so the app still launches and the user can sign in again.
                Logger.Warn($"Token decryption failed; treating session as signed out: {e.Message}");
                // A bad Base64 payload also lands here and reads as signed out rather than
                // throwing.
                return null;
            }
        }

        static string GetProtectedToken(string key)
        {
            return UnprotectToken(Get<string>(key));
        }

        void SetProtectedToken(string key, string value, [CallerMemberName] string propertyName = "")
        {
            // Both null and "" are stored as "" without the prefix, and both read back as null.
            Set(key, value != null ? ProtectToken(value) : "", propertyName);
        }

        // The innermost message of the last LoadSettings() failure that was not a corrupt
        // file; set just before the failure result is returned, so read it right after.
        public string LastLoadError { get; private set; }

        // Only a genuinely malformed file is reset-able; anything else is reported as unreadable.
        public static LoadResult ClassifyLoadFailure(Exception ex)
        {
            return EnvironmentFaultClassifier.IsCorruptConfigFile(ex) ? LoadResult.Corrupt : LoadResult.Unreadable;
        }

        public LoadResult LoadSettings()
        {
            try
            {
                lock (SettingsSync)
                {
                    // Reloading first discards in-memory state, so a broken file shows up here and
                    // is classified by the catches below.
                    Properties.Settings.Default.Reload();

                    bool needsSave = false;

                    if (Properties.Settings.Default.UpgradeRequired)
                    {
                        // This checks whether an earlier version's file held RoutingModeIDName. It
                        // is null on a fresh install, which decides whether the "cn" default below
                        // applies.
                        bool hadPriorVersion = Properties.Settings.Default.GetPreviousVersion("RoutingModeIDName") != null;
                        Properties.Settings.Default.Upgrade();
                        // Cleared after Upgrade so the migration does not repeat on the next
                        // launch. This only holds once the save below succeeds.
                        Properties.Settings.Default.UpgradeRequired = false;

                        // Users upgrading from a prior version without a country list get "cn";
                        // fresh installs keep the default.
                        if (hadPriorVersion &&
                            string.IsNullOrEmpty(Properties.Settings.Default.SmartRoutingCountries))
                        {
                            Properties.Settings.Default.SmartRoutingCountries = "cn";
                        }

                        needsSave = true;
                    }

                    // The "unblock" DNS server doesn't exist here; re-home it (case-insensitively)
                    // to the Google default so DNS routing works.
                    if (string.Equals(Properties.Settings.Default.DnsServerIDName, "unblock", StringComparison.OrdinalIgnoreCase))
                    {
                        Properties.Settings.Default.DnsServerIDName = DnsServer.Google.IDName;
                        needsSave = true;
                    }

                    if (needsSave)
                    {
                        // SaveSettingsCore is called directly rather than SaveSettings, so a
                        // failing save reaches the catch blocks below and is classified instead of
                        // being swallowed.
                        SaveSettingsCore();
                    }

                    return LoadResult.Loaded;
                }
            }
            catch (Exception agg) when (EnvironmentFaultClassifier.IsCorruptConfigFile(agg))
            {
                // Malformed config file: offer the user a reset rather than every subsequent
                // operation failing against a broken file.
                Logger.Warn($"Settings file is corrupt (malformed XML); offering reset: {agg.GetType().Name}");
                // LastLoadError is not set on this path.
                return LoadResult.Corrupt;
            }
            catch (Exception agg)
            {
                ExceptionManager.CaptureException(agg);

                // The innermost message is kept. For example, a ConfigurationErrorsException
                // wrapping an XmlException stores the XmlException's text.
                var top = agg;
                while (top.InnerException != null) top = top.InnerException;
                LastLoadError = top.Message;

                Logger.Warn($"Settings file could not be read: {top.GetType().Name}");
                return ClassifyLoadFailure(agg);
            }
        }

        public enum LoadResult
        {
            Loaded,
            Corrupt,
            Unreadable,
        }

        /// <summary>
        /// Returns false when the file reloads and saves normally, when deletion fails, and on any
        /// other error. Returns true only after a ConfigurationErrorsException with no failed
        /// delete.
        /// </summary>
        public bool ResetSettings()
        {
            try
            {
                lock (SettingsSync)
                {
                    // Clear the UpgradeRequired flag before anything else, so a file that fails
                    // during upgrade doesn't keep failing on every launch.
                    Properties.Settings.Default.Reload();
                    Properties.Settings.Default.UpgradeRequired = false;

                    SaveSettingsCore();
                    return false;
                }
            }
            catch (ConfigurationErrorsException cc31)
            {
                // This lock is taken again because the first one was released when the exception
                // left the try block.
                lock (SettingsSync)
                {
                    // The outer exception may not carry the file name; the inner
                    // ConfigurationErrorsException is tried next.
                    var filename = !string.IsNullOrEmpty(cc31.Filename)
                        ? cc31.Filename
                        : (cc31.InnerException as ConfigurationErrorsException)?.Filename;

                    try
                    {
                        if (File.Exists(filename))
                        {
                            File.Delete(filename);
                        }
                    }
                    catch (Exception del)
                    {
                        Logger.Warn($"Could not delete the settings file: {del.Message}");
                        return false;
                    }
                }

                return true;
            }
            catch (Exception agg)
            {
                ExceptionManager.CaptureException(agg);
            }

            return false;
        }

        static int _diskFullReported;

        public void SaveSettings()
        {
            try
            {
                lock (SettingsSync)
                {
                    SaveSettingsCore();
                }
            }
            catch (Exception agg) when (EnvironmentFaultClassifier.IsDiskFull(agg))
            {
                // A full disk is the user's problem: log it, and report it only once per session
                // rather than on every subsequent save.
                Logger.Warn("Settings not saved: the disk is full");
                // Exchange returns the previous value, so only the first disk-full error in the
                // process is captured. The flag is static and is never reset.
                if (Interlocked.Exchange(ref _diskFullReported, 1) == 0)
                {
                    ExceptionManager.CaptureException(agg);
                }
            }
            catch (Exception agg)
            {
                ExceptionManager.CaptureException(agg);
            }
        }

        public void Clear()
        {
            // Saving can fail here; capture it and carry on.
            try
            {
                lock (SettingsSync)
                {
                    // Reset() restores every setting to its default, tokens and preferences alike.
                    // This differs from the instance Reset() below, which clears only the session.
                    Properties.Settings.Default.Reset();
                    SaveSettingsCore();
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
            }
        }

        // Clear the current session without clobbering user preferences
        // (VpnMode, RoutingMode, EnhancedMode, proxy/bypass settings, etc).
        public void Reset()
        {
            // Each assignment saves and raises its own PropertyChanged, so this makes four
            // separate writes. Both tokens are stored as "".
            AccessToken = null;
            RefreshToken = null;
            Account = null;
            NodeIDName = null;
        }

        public string CultureCode
        {
            get => Get<string>("CultureCode");
            set => Set("CultureCode", value);
        }

        public string UniqueIdentifier
        {
            get => Get<string>("UniqueIdentifier");
            set => Set("UniqueIdentifier", value);
        }

        public String AccessToken
        {
            get => GetProtectedToken("AccessToken");
            set => SetProtectedToken("AccessToken", value);
        }

        public String RefreshToken
        {
            get => GetProtectedToken("RefreshToken");
            set => SetProtectedToken("RefreshToken", value);
        }

        public Ralmelix.API.Account Account
        {
            get => GetJson<Ralmelix.API.Account>("Account");
            set => SetJson("Account", value);
        }

        public String NodeIDName
        {
            get => Get<string>("NodeIDName");
            set => Set("NodeIDName", value);
        }

        public const int MinTunnelMtu = 1280;    // IPv6's minimum; below it the tunnel can't carry normal traffic
        public const int MaxTunnelMtu = 9000;
        public const int DefaultTunnelMtu = 1500; // standard Ethernet MTU

        public int TunnelMtu
        {
            // A value outside the supported range falls back to the default.
            get => InRangeOr(Get<int>("TunnelMtu"), MinTunnelMtu, MaxTunnelMtu, DefaultTunnelMtu);
            // The setter does not clamp. Storing 576 keeps 576 in the file, but the getter returns
            // 1500.
            set => Set("TunnelMtu", value);
        }

        public static int InRangeOr(int value, int min, int max, int fallback)
        {
            // Both bounds are inclusive: 1280 and 9000 are returned as-is, while 1279 returns the
            // fallback.
            return value < min || value > max ? fallback : value;
        }

        // Enum.TryParse still accepts numeric strings that map to an undefined member
        // (e.g. "42"). Treat that case as not-parsed so the caller's fallback applies.
        public static T ParseDefinedEnum<T>(string value, T fallback) where T : struct
        {
            // This TryParse overload is case-sensitive, so "smart" falls back just like null,
            // empty or "42" do.
            return Enum.TryParse(value, out T parsed) && Enum.IsDefined(typeof(T), parsed)
                ? parsed : fallback;
        }

        public RoutingMode RoutingMode
        {
            get => ParseDefinedEnum(Get<string>("RoutingModeIDName"), RoutingMode.Smart);
            set => Set("RoutingModeIDName", value.ToString());
        }

        public bool AllowIntranet
        {
            get => Get<bool>("AllowIntranet");
            set => Set("AllowIntranet", value);
        }

        public bool SystemWideProxy
        {
            get => Get<bool>("SystemWideProxy");
            set => Set("SystemWideProxy", value);
        }

        public bool ResolveBypassLocally
        {
            get => Get<bool>("ResolveBypassLocally");
            set => Set("ResolveBypassLocally", value);
        }

        /// <summary>
        /// Opt-in for verbose diagnostic logging.
        /// </summary>
        public bool DebugLoggingEnabled
        {
            get => Get<bool>("DebugLoggingEnabled");
            set => Set("DebugLoggingEnabled", value);
        }

        /// <summary>
        /// Whether Ralmelix checks for app updates in the background.
        /// </summary>
        public bool CheckForUpdates
        {
            get => Get<bool>("CheckForUpdates");
            set => Set("CheckForUpdates", value);
        }

        public string OutboundInterfaceGuid
        {
            get => Get<string>("OutboundInterfaceGuid");
            set => Set("OutboundInterfaceGuid", value);
        }

        public string OutboundInterfaceName
        {
            get => Get<string>("OutboundInterfaceName");
            set => Set("OutboundInterfaceName", value);
        }

        // Stored as a comma-separated ISO-3166 alpha-2 list. Normalized on write and on read
        // so a hand-edited config still produces a stable list.
        public string SmartRoutingCountries
        {
            get => string.Join(",", NormalizeCountryCodes(Get<string>("SmartRoutingCountries")));
            // Writing the normalized list means an input that normalizes to the stored value does
            // not save. Unknown codes are dropped, and duplicates keep their first position.
            set => Set("SmartRoutingCountries", string.Join(",", NormalizeCountryCodes(value)));
        }

        public static List<string> NormalizeCountryCodes(string csv)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(csv))
            {
                return result;
            }

            // The split is on commas only; whitespace and case are left to NormalizeAlpha2.
            foreach (var raw in csv.Split(new[] { ',' }))
            {
                var code = CountryCatalog.NormalizeAlpha2(raw);
                if (code != null && CountryCatalog.Contains(code) && !result.Contains(code))
                {
                    result.Add(code);
                }
            }
            return result;
        }

        /// <summary>
        /// The last detected country code, stored trimmed and lower-case.
        /// </summary>
        public string LastDetectedCountryIsoCode
        {
            get => Get<string>("LastDetectedCountryIsoCode");
            // A null value is stored as "", so the getter then returns "" rather than null.
            set => Set("LastDetectedCountryIsoCode", value?.Trim().ToLowerInvariant() ?? "");
        }

        public bool SmartRoutingUseDomainSuffixRules
        {
            get => Get<bool>("SmartRoutingUseDomainSuffixRules");
            set => Set("SmartRoutingUseDomainSuffixRules", value);
        }

        public string DnsServerIDName
        {
            get => Get<string>("DnsServerIDName");
            set => Set("DnsServerIDName", value);
        }

        public VpnMode VpnMode
        {
            // On a 32-bit OS the stored value is kept but ignored, and Socks is always returned.
            get => Environment.Is64BitOperatingSystem
                ? ParseDefinedEnum(Get<string>("VpnModeIDName"), VpnMode.Socks)
                : VpnMode.Socks;
            set => Set("VpnModeIDName", value.ToString());
        }

        public const int MinSocksPort = 1024;
        public const int MaxSocksPort = 65535;
        public const int DefaultSocksPort = 1080;

        public int LocalSOCKS5Port
        {
            // A hand-edited or out-of-range value falls back to the default.
            get => InRangeOr(Get<int>("LocalSOCKS5Port"), MinSocksPort, MaxSocksPort, DefaultSocksPort);
            set => Set("LocalSOCKS5Port", value);
        }

        public StringCollection ExpandedRegions
        {
            // The fallback collection is not stored; changes to it persist only when it is
            // assigned back.
            get => Get<StringCollection>("ExpandedRegions") ?? new StringCollection();
            set => SetUnconditional("ExpandedRegions", value);
        }

        public void ToggleExpandedRegion(string region, bool isExpanded)
        {
            var expandedRegions = ExpandedRegions;
            if (isExpanded)
            {
                // A write happens only when membership actually changes.
                if (!expandedRegions.Contains(region))
                {
                    expandedRegions.Add(region);
                    ExpandedRegions = expandedRegions;
                }
            }
            else
            {
                if (expandedRegions.Contains(region))
                {
                    expandedRegions.Remove(region);
                    ExpandedRegions = expandedRegions;
                }
            }
        }

        public StringCollection FavoriteNodeIDNames
        {
            get => Get<StringCollection>("FavoriteNodeIDNames") ?? new StringCollection();
            set => SetUnconditional("FavoriteNodeIDNames", value);
        }

        public void ToggleFavoriteNode(string nodeIDName)
        {
            var favorites = FavoriteNodeIDNames;
            if (favorites.Contains(nodeIDName))
            {
                favorites.Remove(nodeIDName);
            }
            else
            {
                favorites.Add(nodeIDName);
            }

            // Always writes back, even though the same collection instance was modified.
            FavoriteNodeIDNames = favorites;
        }

        public int GeoDatabaseFileVersion
        {
            get => Get<int>("GeoDatabaseFileVersion");
            set => Set("GeoDatabaseFileVersion", value);
        }

        // The GeoDatabaseFileVersion default baked into the build.
        public static int GetBundledDatabaseFileVersion()
        {
            var property = Properties.Settings.Default.Properties["GeoDatabaseFileVersion"];
            try
            {
                if (property != null)
                {
                    // DefaultValue is the build's default text; a missing property or text that
                    // fails to convert yields 0.
                    return Convert.ToInt32(property.DefaultValue);
                }
            }
            catch
            {
            }

            return 0;
        }

        public bool IsGeoDatabaseUpdateAvailable
        {
            // Each read deserializes the stored JSON twice. Malformed JSON reads as null, giving
            // false, and an equal version counts as no update.
            get => GeoDatabaseUpdate != null && GeoDatabaseUpdate.Version > GeoDatabaseFileVersion;
        }

        public AppUpdateFile GeoDatabaseUpdate
        {
            get => GetJson<AppUpdateFile>("GeoDatabaseUpdate");
            set => SetJson("GeoDatabaseUpdate", value);
        }

        public int GeoAllDatabaseFileVersion
        {
            get => Get<int>("GeoAllDatabaseFileVersion");
            set => Set("GeoAllDatabaseFileVersion", value);
        }

        public bool IsGeoAllDatabaseUpdateAvailable
        {
            get => GeoAllDatabaseUpdate != null && GeoAllDatabaseUpdate.Version > GeoAllDatabaseFileVersion;
        }

        public AppUpdateFile GeoAllDatabaseUpdate
        {
            get => GetJson<AppUpdateFile>("GeoAllDatabaseUpdate");
            set => SetJson("GeoAllDatabaseUpdate", value);
        }

        /// <summary>
        /// Stores the new All-countries database version and, optionally, clears the staged
        /// GeoAllDatabaseUpdate.
        /// </summary>
        public void CommitGeoAllDatabaseVersion(int version, bool clearStagedUpdate)
        {
            // The version is saved before the staged update is cleared; each assignment is a
            // separate save.
            GeoAllDatabaseFileVersion = version;
            if (clearStagedUpdate)
            {
                GeoAllDatabaseUpdate = null;
            }
        }

        public bool EnhancedMode
        {
            get => Get<bool>("EnhancedMode");
            set => Set("EnhancedMode", value);
        }

        public string[] BypassDomains
        {
            get
            {
                var collection = Get<StringCollection>("BypassDomains");
                if (collection != null)
                {
                    // A new array is returned, so changing it does not change the stored settings.
                    var result = new string[collection.Count];
                    collection.CopyTo(result, 0);
                    return result;
                }

                return Array.Empty<string>();
            }
            set
            {
                // Stored as a StringCollection, not the string[] it is exposed as.
                StringCollection collection = null;
                if (value != null)
                {
                    collection = new StringCollection();
                    collection.AddRange(value);
                }
                // A null value stores null, which the getter then reports as an empty array.
                SetUnconditional("BypassDomains", collection);
            }
        }
    }
}
