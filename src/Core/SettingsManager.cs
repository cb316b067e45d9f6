/*
 * Wraps the generated application settings store behind typed properties, saving each write at
 * once and raising PropertyChanged afterwards. Every read and write of Settings.Default happens
 * under one static lock. Writes pass from Set or SetUnconditional through SaveSettings to
 * SaveSettingsCore, where SuppressPersistence can stop the disk write. Several values are stored
 * in a different form than they are exposed: tokens and server passwords as DPAPI strings, objects
 * as JSON, enums as their names, and numbers and country lists checked or normalized on read.
 * LoadSettings reloads from disk, migrates upgrades and sorts failures into a corrupt file, which
 * ResetSettings deletes, or an unreadable one, which is kept.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Ralmelix.API;
using Ralmelix.Properties;
using Newtonsoft.Json;

namespace Ralmelix.Core
{
    public class SettingsManager : INotifyPropertyChanged
    {
        /// <summary>
        /// Marks an AccessToken/RefreshToken value as DPAPI-protected ciphertext. Old values written before this change
        /// are plaintext and lack the prefix, so they are read back unchanged.
        /// </summary>
        const string ProtectedTokenPrefix = "dpapi:";

        /// <summary>
        /// A full disk is reported only once: every save fails while the disk is full.
        /// </summary>
        static int _diskFullReported = 0;

        /// <summary>
        /// Accepted MTU range for TunnelMtu; a stored value outside it reads back as
        /// DefaultTunnelMtu.
        /// </summary>
        public const int MinTunnelMtu = 1280;
        public const int MaxTunnelMtu = 9000;
        public const int DefaultTunnelMtu = 1500;
        /// <summary>
        /// Accepted SOCKS port range for LocalSOCKS5Port; a stored value outside it reads back as
        /// DefaultSocksPort.
        /// </summary>
        public const int MinSocksPort = 1024;
        public const int MaxSocksPort = 65535;
        public const int DefaultSocksPort = 1080;

        /// <summary>
        /// Raised after a write, outside the lock, with the property name supplied by
        /// CallerMemberName; Set skips it when the value is unchanged.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Casts the stored object straight to T under SettingsSync, so T must match the type the
        /// settings store holds for that key.
        /// </summary>
        static T Get<T>(string key)
        {
            lock (SettingsSync)
                return (T)Settings.Default[key];
        }

        public enum LoadResult
        {
            Loaded,
            Corrupt,
            Unreadable,
        }

        /// <summary>
        /// Only a corrupt settings file is offered a destructive reset; every other failure is
        /// <see cref="LoadResult.Unreadable"/>, which keeps the file on disk for another attempt.
        /// </summary>
        public static LoadResult ClassifyLoadFailure(Exception ex)
        {
            // The same test is used as the exception filter in LoadSettings.
            if (!EnvironmentFaultClassifier.IsCorruptConfigFile(ex))
                return LoadResult.Unreadable;

            return LoadResult.Corrupt;
        }

        /// <summary>
        /// The message of the innermost exception of the last failed load, set by <see cref="LoadSettings"/>.
        /// </summary>
        public string? LastLoadError { get; private set; }

        /// <summary>
        /// <see cref="LoadResult.Corrupt"/> only when the settings file itself is malformed; other load failures are
        /// <see cref="LoadResult.Unreadable"/> and leave the file untouched.
        /// </summary>
        public LoadResult LoadSettings()
        {
            try
            {
                lock (SettingsSync)
                {
                    // Discards any in-memory values and re-reads the file, so a failing file
                    // surfaces here as an exception.
                    Settings.Default.Reload();
                    bool needsSave = false;

                    if (Settings.Default.UpgradeRequired)
                    {
                        // A previous RoutingModeIDName value marks an upgrade from a version that stored it.
                        bool migratedFromRoutingModeCn = Settings.Default.GetPreviousVersion(nameof(Settings.Default.RoutingModeIDName)) != null;

                        // Copies the previous version's user values into the current settings;
                        // clearing UpgradeRequired afterwards stops this from repeating on the
                        // next load.
                        Settings.Default.Upgrade();
                        Settings.Default.UpgradeRequired = false;

                        // Such an install with an empty country list gets the built-in list back.
                        if (migratedFromRoutingModeCn && string.IsNullOrEmpty(Settings.Default.SmartRoutingCountries))
                            Settings.Default.SmartRoutingCountries = "cn";

                        // The upgrade and the DNS remapping below share one flag, so at most one
                        // save happens per load.
                        needsSave = true;
                    }

                    // A stored "unblock" DNS server, compared case-insensitively, is replaced by
                    // the Google server's IDName and saved.
                    if (string.Equals(Settings.Default.DnsServerIDName, "unblock", StringComparison.OrdinalIgnoreCase))
                    {
                        Settings.Default.DnsServerIDName = DnsServer.Google.IDName;
                        needsSave = true;
                    }

                    // SaveSettingsCore is used rather than SaveSettings because SettingsSync is
                    // already held and its exceptions should reach the handlers below.
                    if (needsSave)
                        SaveSettingsCore();

                    return LoadResult.Loaded;
                }
            }
            catch (Exception ex) when (EnvironmentFaultClassifier.IsCorruptConfigFile(ex))
            {
                Logger.Warn($"Settings file is corrupt (malformed XML); offering reset: {ex.GetType().Name}");
                return LoadResult.Corrupt;
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
                // Walks InnerException to the end of the chain; for example a wrapper around a
                // wrapper around an IOException yields the IOException's message.
                Exception innermost = ex;
                while (innermost.InnerException != null)
                    innermost = innermost.InnerException;
                LastLoadError = innermost.Message;

                // Only the innermost exception's type is logged. The file is left untouched.
                Logger.Warn($"Settings file could not be read: {innermost.GetType().Name}");
                return ClassifyLoadFailure(ex);
            }
        }

        /// <summary>
        /// Recover from a corrupt settings file by deleting it. Returns whether the app should restart — <c>false</c>
        /// when the file could not be deleted.
        /// </summary>
        public bool ResetSettings()
        {
            try
            {
                lock (SettingsSync)
                {
                    // If the file is still corrupt this throws ConfigurationErrorsException and
                    // control moves to the delete path below.
                    Settings.Default.Reload();

                    // No .Upgrade() here.
                    Settings.Default.UpgradeRequired = false;
                    // Saving writes UpgradeRequired = false back to disk.
                    SaveSettingsCore();
                }

                // Reached only when reload and save succeed, so no restart is requested.
                return false;
            }
            catch (System.Configuration.ConfigurationErrorsException ex)
            {
                // The filename may instead be carried by a nested ConfigurationErrorsException.
                lock (SettingsSync)
                {
                    // Prefers the outer exception's Filename and falls back to a directly nested
                    // ConfigurationErrorsException.
                    var filename = !string.IsNullOrEmpty(ex.Filename)
                        ? ex.Filename
                        : (ex.InnerException as System.Configuration.ConfigurationErrorsException)?.Filename;

                    try
                    {
                        if (File.Exists(filename))
                            File.Delete(filename);
                    }
                    catch (Exception delEx)
                    {
                        Logger.Warn($"Could not delete the settings file: {delEx.Message}");
                        // A file that cannot be deleted means a restart would hit the same
                        // failure, so false is returned.
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any other failure is reported and the method falls through to false.
                ExceptionManager.CaptureException(ex);
            }

            return false;
        }

        /// <summary>
        /// Configuration section path for the generated Settings class, refreshed by
        /// SaveSettingsCore when a save fails with a bad section group.
        /// </summary>
        static readonly string SettingsSectionName = "userSettings/" + typeof(Settings).FullName;

        /// <summary>
        /// Serialises every access to Settings.Default; SaveSettings is called while it is held,
        /// which nests because Monitor locks are re-entrant.
        /// </summary>
        static readonly object SettingsSync = new();

        /// <summary>
        /// Only properties named here get their new value written to the info log by Set; tokens,
        /// the account, server secrets and identifiers are left out.
        /// </summary>
        static readonly HashSet<string> LoggedSettingNames = new HashSet<string>
        {
            nameof(RoutingMode),
            nameof(AllowIntranet),
            nameof(SystemWideProxy),
            nameof(ResolveBypassLocally),
            nameof(OutboundInterfaceName),
            nameof(SmartRoutingCountries),
            nameof(SmartRoutingUseDomainSuffixRules),
            nameof(SmartRoutingUdpDirect),
            nameof(PerAppIncludeMode),
            nameof(PerAppIncludeLocalDns),
            nameof(VpnMode),
            nameof(LocalSOCKS5Port),
            nameof(TunnelMtu),
            nameof(EnhancedMode),
            nameof(NodeIDName),
            nameof(DnsServerIDName),
            nameof(DebugLoggingEnabled),
            nameof(CheckForUpdates),
        };

        /// <summary>
        /// Guards the read-modify-write of the CustomServerSecrets dictionary in
        /// SetCustomServerPassword.
        /// </summary>
        static readonly object CustomServerSecretsSync = new();

        /// <summary>
        /// When true, <see cref="Settings.Default"/> is never written to disk.
        /// </summary>
        public static bool SuppressPersistence { get; set; } = false;

        static void SaveSettingsCore()
        {
            if (SuppressPersistence)
                return;

            try
            {
                // Throws to the caller on anything other than the sectionGroupName error below.
                Settings.Default.Save();
            }
            catch (ArgumentException ex) when (ex.ParamName == "sectionGroupName")
            {
                // Only user-scoped values are captured, since those are what Save writes and what
                // Reload below would discard.
                var snapshot = new Dictionary<string, object?>();
                foreach (System.Configuration.SettingsProperty prop in Settings.Default.Properties)
                {
                    if (prop.Attributes[typeof(System.Configuration.UserScopedSettingAttribute)] != null)
                        snapshot[prop.Name] = Settings.Default[prop.Name];
                }

                Logger.Warn("Settings section registry invalid; refreshing and retrying save");
                // Forces the configuration system to re-read the section before the retry.
                System.Configuration.ConfigurationManager.RefreshSection(SettingsSectionName);

                // Reload drops unsaved in-memory values, which is why they were captured first and
                // are written back next.
                Settings.Default.Reload();
                foreach (var kvp in snapshot)
                    Settings.Default[kvp.Key] = kvp.Value;

                // A second failure is not caught here and goes to the caller.
                Settings.Default.Save();
            }
        }

        public void SaveSettings()
        {
            try
            {
                lock (SettingsSync)
                    SaveSettingsCore();
            }
            catch (Exception ex) when (EnvironmentFaultClassifier.IsDiskFull(ex))
            {
                Logger.Warn("Settings not saved: the disk is full");
                // Interlocked.Exchange returns the previous flag value, so only the first
                // disk-full failure in the process is sent to ExceptionManager; later ones are
                // only logged.
                if (Interlocked.Exchange(ref _diskFullReported, 1) == 0)
                    ExceptionManager.CaptureException(ex);
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
            }
        }

        public void Clear()
        {
            try
            {
                lock (SettingsSync)
                {
                    // Restores every setting to its declared default and saves; no PropertyChanged
                    // event is raised for the reset values.
                    Settings.Default.Reset();
                    SaveSettingsCore();
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
            }
        }

        /// <summary>
        /// Clears sign-in state and the chosen node; each assignment saves separately and raises
        /// its own event.
        /// </summary>
        public void Reset()
        {
            AccessToken = null;
            RefreshToken = null;
            Account = null;
            NodeIDName = null;
        }

        /// <summary>
        /// Compares with Equals before writing, so an unchanged value causes no save, no event and
        /// no log line.
        /// </summary>
        void Set<T>(string key, T value, [CallerMemberName] string propertyName = "")
        {
            lock (SettingsSync)
            {
                var setting = Settings.Default[key];

                if (Equals(setting, value))
                    return;

                Settings.Default[key] = value;
                // Saves while still holding SettingsSync so another writer cannot slip in between
                // the update and the save.
                SaveSettings();
            }

            // Invoked outside the lock so a handler may re-enter the settings instance.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            // The value is logged as passed in; for RoutingMode that is the enum name, for example
            // Setting changed: RoutingMode=Smart.
            if (LoggedSettingNames.Contains(propertyName))
                Logger.Info($"Setting changed: {propertyName}={value}");
        }

        /// <summary>
        /// Writes and saves without comparing to the stored value, so a collection changed in place
        /// and assigned back is still saved and announced; nothing is logged.
        /// </summary>
        void SetUnconditional(string key, object? value, [CallerMemberName] string propertyName = "")
        {
            lock (SettingsSync)
            {
                Settings.Default[key] = value;
                SaveSettings();
            }

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns null when nothing is stored, when the stored string is empty, or when
        /// deserialisation throws; the error is reported, not rethrown.
        /// </summary>
        static T? GetJson<T>(string key) where T : class
        {
            var value = Get<string>(key);

            if (!string.IsNullOrEmpty(value))
            {
                try
                {
                    // Each call deserialises a new object, so changes to the result are not stored
                    // until it is assigned back.
                    return JsonConvert.DeserializeObject<T>(value);
                }
                catch (Exception ex)
                {
                    ExceptionManager.CaptureException(ex);
                }
            }

            return null;
        }

        void SetJson<T>(string key, T? value, [CallerMemberName] string propertyName = "") where T : class
        {
            // A null object is stored as an empty string, which GetJson reads back as null.
            SetUnconditional(key, value != null ? JsonConvert.SerializeObject(value) : "", propertyName);
        }

        /// <summary>
        /// Turns a plaintext token into a DPAPI-protected setting value bound to the current Windows user.
        /// An empty input stays empty so "signed out" is representable unchanged.
        /// </summary>
        internal static string ProtectToken(string? token)
        {
            if (string.IsNullOrEmpty(token))
                return "";

            // No extra entropy is used; the CurrentUser scope means only the same Windows user can
            // decrypt the value.
            var cipher = System.Security.Cryptography.ProtectedData.Protect(
                Encoding.UTF8.GetBytes(token),
                null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);

            // The stored form is the prefix followed by base64 ciphertext, which UnprotectToken
            // recognises by that prefix.
            return ProtectedTokenPrefix + Convert.ToBase64String(cipher);
        }

        /// <summary>
        /// Restores plaintext from a stored token. Values without the marker are legacy plaintext, returned unchanged.
        /// <c>null</c> means "not stored"; a value that fails to decrypt is treated as absent.
        /// </summary>
        internal static string? UnprotectToken(string? stored)
        {
            if (string.IsNullOrEmpty(stored))
                return null;

            // The comparison is ordinal, so only the exact lowercase prefix marks a protected
            // value.
            if (!stored.StartsWith(ProtectedTokenPrefix, StringComparison.Ordinal))
                return stored; // legacy plaintext

            try
            {
                // Malformed base64 throws FormatException here and ends in the catch below like a
                // failed decryption.
                var cipher = Convert.FromBase64String(stored.Substring(ProtectedTokenPrefix.Length));
                var plain = System.Security.Cryptography.ProtectedData.Unprotect(
                    cipher,
                    null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);

                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception ex)
            {
                // Logged as a warning only; treated as absent = signed out.
                Logger.Warn($"DPAPI decryption failed; treating the stored value as absent: {ex.Message}");
                return null;
            }
        }

        static string? GetProtectedToken(string key)
        {
            return UnprotectToken(Get<string>(key));
        }

        void SetProtectedToken(string key, string? value, [CallerMemberName] string propertyName = "")
        {
            // Both null and an empty string are stored as an empty string, which reads back as
            // null.
            this.Set(key, value != null ? ProtectToken(value) : "", propertyName);
        }

        public string? CultureCode
        {
            get => Get<string?>(nameof(CultureCode));
            set => Set(nameof(CultureCode), value);
        }

        public string? UniqueIdentifier
        {
            get => Get<string?>(nameof(UniqueIdentifier));
            set => Set(nameof(UniqueIdentifier), value);
        }

        public string? AccessToken
        {
            get => GetProtectedToken(nameof(AccessToken));
            // Goes through Set, and AccessToken is not in LoggedSettingNames, so the token is
            // never written to the log.
            set => SetProtectedToken(nameof(AccessToken), value);
        }

        public string? RefreshToken
        {
            get => GetProtectedToken(nameof(RefreshToken));
            set => SetProtectedToken(nameof(RefreshToken), value);
        }

        public Account? Account
        {
            get => GetJson<Account>(nameof(Account));
            // Always saves and raises an event, even when the same account is assigned again.
            set => SetJson(nameof(Account), value);
        }

        public string? NodeIDName
        {
            get => Get<string?>(nameof(NodeIDName));
            set => Set(nameof(NodeIDName), value);
        }

        public int TunnelMtu
        {
            // The stored value is returned only when it lies within range; for example a stored
            // 500 is below 1280 and reads as 1500. The setter stores values without checking.
            get => InRangeOr(Get<int>(nameof(TunnelMtu)), MinTunnelMtu, MaxTunnelMtu, DefaultTunnelMtu);
            set => Set(nameof(TunnelMtu), value);
        }

        public static int InRangeOr(int value, int min, int max, int fallback)
        {
            if (value < min || value > max)
                return fallback;

            return value;
        }

        /// <summary>
        /// Enum.TryParse also accepts numeric strings, so "42" may parse to an undefined value;
        /// IsDefined rejects it and fallback is returned, as it is for null or unknown names.
        /// </summary>
        public static T ParseDefinedEnum<T>(string? value, T fallback) where T : struct
        {
            if (!Enum.TryParse(value, out T parsed) || !Enum.IsDefined(typeof(T), parsed))
                return fallback;

            return parsed;
        }

        public RoutingMode RoutingMode
        {
            // Stored under the key RoutingModeIDName as the enum's name; an unreadable value reads
            // back as Smart.
            get => ParseDefinedEnum(Get<string?>("RoutingModeIDName"), RoutingMode.Smart);
            set => Set("RoutingModeIDName", value.ToString());
        }

        public bool AllowIntranet
        {
            get => Get<bool>(nameof(AllowIntranet));
            set => Set(nameof(AllowIntranet), value);
        }

        public bool SystemWideProxy
        {
            get => Get<bool>(nameof(SystemWideProxy));
            set => Set(nameof(SystemWideProxy), value);
        }

        public bool ResolveBypassLocally
        {
            get => Get<bool>(nameof(ResolveBypassLocally));
            set => Set(nameof(ResolveBypassLocally), value);
        }

        public bool DebugLoggingEnabled
        {
            get => Get<bool>(nameof(DebugLoggingEnabled));
            set => Set(nameof(DebugLoggingEnabled), value);
        }

        public bool CheckForUpdates
        {
            get => Get<bool>(nameof(CheckForUpdates));
            set => Set(nameof(CheckForUpdates), value);
        }

        public string? OutboundInterfaceGuid
        {
            get => Get<string?>(nameof(OutboundInterfaceGuid));
            set => Set(nameof(OutboundInterfaceGuid), value);
        }

        public string? OutboundInterfaceName
        {
            get => Get<string?>(nameof(OutboundInterfaceName));
            set => Set(nameof(OutboundInterfaceName), value);
        }

        public string SmartRoutingCountries
        {
            get
            {
                var stored = Get<string?>(nameof(SmartRoutingCountries));
                // Reading normalises too, so a value stored before normalisation is cleaned on
                // every read without being rewritten.
                return string.Join(",", NormalizeCountryCodes(stored));
            }
            // The list is normalised before Set compares it, so assigning an equivalent list
            // triggers no save.
            set => Set(nameof(SmartRoutingCountries), string.Join(",", NormalizeCountryCodes(value)));
        }

        /// <summary>
        /// Splits on commas, passes each part through CountryCatalog.NormalizeAlpha2 and keeps only
        /// non-null codes the catalog contains, in first-seen order; when two parts normalise to
        /// the same code only the first is kept. Null or empty input gives an empty list.
        /// </summary>
        public static List<string> NormalizeCountryCodes(string? csv)
        {
            var codes = new List<string>();
            if (string.IsNullOrEmpty(csv))
                return codes;

            foreach (var part in csv.Split(','))
            {
                var code = CountryCatalog.NormalizeAlpha2(part);
                if (code != null && CountryCatalog.Contains(code) && !codes.Contains(code))
                    codes.Add(code);
            }

            return codes;
        }

        public string? LastDetectedCountryIsoCode
        {
            get => Get<string?>(nameof(LastDetectedCountryIsoCode));
            // Null is stored as an empty string; other values are trimmed and lower-cased, so " CN
            // " is stored as "cn".
            set => Set(nameof(LastDetectedCountryIsoCode), value?.Trim().ToLowerInvariant() ?? "");
        }

        public bool SmartRoutingUseDomainSuffixRules
        {
            get => Get<bool>(nameof(SmartRoutingUseDomainSuffixRules));
            set => Set(nameof(SmartRoutingUseDomainSuffixRules), value);
        }

        public bool SmartRoutingUdpDirect
        {
            get => Get<bool>(nameof(SmartRoutingUdpDirect));
            set => Set(nameof(SmartRoutingUdpDirect), value);
        }

        public string? DnsServerIDName
        {
            get => Get<string?>(nameof(DnsServerIDName));
            set => Set(nameof(DnsServerIDName), value);
        }

        public VpnMode VpnMode
        {
            get
            {
                // On a 32-bit operating system the stored mode is ignored and Socks is always
                // returned, although the setter still stores what it is given.
                if (Environment.Is64BitOperatingSystem)
                    return ParseDefinedEnum(Get<string?>("VpnModeIDName"), VpnMode.Socks);

                return VpnMode.Socks;
            }
            set => Set("VpnModeIDName", value.ToString());
        }

        public int LocalSOCKS5Port
        {
            get => InRangeOr(Get<int>(nameof(LocalSOCKS5Port)), MinSocksPort, MaxSocksPort, DefaultSocksPort);
            set => Set(nameof(LocalSOCKS5Port), value);
        }

        public StringCollection ExpandedRegions
        {
            // When nothing is stored, a new empty collection is returned without being stored; it
            // is saved only once a toggle assigns it back.
            get => Get<StringCollection?>(nameof(ExpandedRegions)) ?? new StringCollection();
            set => SetUnconditional(nameof(ExpandedRegions), value);
        }

        public void ToggleExpandedRegion(string region, bool isExpanded)
        {
            var regions = ExpandedRegions;

            // Writes only when membership actually changes, so expanding an already expanded
            // region causes no save or event.
            if (isExpanded)
            {
                if (!regions.Contains(region))
                {
                    regions.Add(region);
                    ExpandedRegions = regions;
                }
            }
            else if (regions.Contains(region))
            {
                regions.Remove(region);
                ExpandedRegions = regions;
            }
        }

        public List<CustomServer> CustomServers
        {
            get => GetJson<List<CustomServer>>(nameof(CustomServers)) ?? new List<CustomServer>();
            set => SetJson(nameof(CustomServers), value);
        }

        /// <summary>
        /// Maps a custom server id to its DPAPI-protected password; kept separate from
        /// CustomServers and private to this class.
        /// </summary>
        Dictionary<string, string> CustomServerSecrets
        {
            get => GetJson<Dictionary<string, string>>(nameof(CustomServerSecrets)) ?? new Dictionary<string, string>();
            set => SetJson(nameof(CustomServerSecrets), value);
        }

        public string GetCustomServerPassword(string id)
        {
            // Each read deserialises the whole dictionary from JSON.
            if (!CustomServerSecrets.TryGetValue(id, out var stored))
                return "";

            // A missing entry and a value that cannot be decrypted both come back as an empty
            // string.
            return UnprotectToken(stored) ?? "";
        }

        public void SetCustomServerPassword(string id, string? password)
        {
            lock (CustomServerSecretsSync)
            {
                // Reads, changes and writes back a freshly deserialised dictionary; the lock keeps
                // two concurrent calls from each writing back a copy without the other's change.
                var secrets = CustomServerSecrets;

                // An empty or null password removes the entry instead of storing an empty secret.
                if (string.IsNullOrEmpty(password))
                    secrets.Remove(id);
                else
                    secrets[id] = ProtectToken(password);

                CustomServerSecrets = secrets;
            }
        }

        public StringCollection FavoriteNodeIDNames
        {
            get => Get<StringCollection?>(nameof(FavoriteNodeIDNames)) ?? new StringCollection();
            set => SetUnconditional(nameof(FavoriteNodeIDNames), value);
        }

        public void ToggleFavoriteNode(string nodeIDName)
        {
            // Flips membership: a present id is removed, an absent one added, and the collection
            // is always written back.
            var favorites = FavoriteNodeIDNames;

            if (favorites.Contains(nodeIDName))
                favorites.Remove(nodeIDName);
            else
                favorites.Add(nodeIDName);

            FavoriteNodeIDNames = favorites;
        }

        public int GeoDatabaseFileVersion
        {
            get => Get<int>(nameof(GeoDatabaseFileVersion));
            set => Set(nameof(GeoDatabaseFileVersion), value);
        }

        public static int GetBundledDatabaseFileVersion()
        {
            // Reads the default declared for the setting, not the current value, so it reports the
            // version shipped with the app.
            var setting = Settings.Default.Properties[nameof(GeoDatabaseFileVersion)];

            if (setting != null)
            {
                try
                {
                    // Returns 0 if the declared default cannot be converted to an int.
                    return Convert.ToInt32(setting.DefaultValue);
                }
                catch { /* fall through */ }
            }

            return 0;
        }

        /// <summary>
        /// True only when an update is staged and its version is strictly greater than the recorded
        /// one; for example staged 5 against recorded 5 is false.
        /// </summary>
        public bool IsGeoDatabaseUpdateAvailable => GeoDatabaseUpdate != null && GeoDatabaseUpdate.Version > GeoDatabaseFileVersion;

        public AppUpdateFile? GeoDatabaseUpdate
        {
            get => GetJson<AppUpdateFile>(nameof(GeoDatabaseUpdate));
            set => SetJson(nameof(GeoDatabaseUpdate), value);
        }

        public int GeoAllDatabaseFileVersion
        {
            get => Get<int>(nameof(GeoAllDatabaseFileVersion));
            set => Set(nameof(GeoAllDatabaseFileVersion), value);
        }

        public bool IsGeoAllDatabaseUpdateAvailable => GeoAllDatabaseUpdate != null && GeoAllDatabaseUpdate.Version > GeoAllDatabaseFileVersion;

        public AppUpdateFile? GeoAllDatabaseUpdate
        {
            get => GetJson<AppUpdateFile>(nameof(GeoAllDatabaseUpdate));
            set => SetJson(nameof(GeoAllDatabaseUpdate), value);
        }

        /// <summary>
        /// Records the version of a database file that is already on disk, optionally clearing the staged update offer.
        /// </summary>
        public void CommitGeoAllDatabaseVersion(int version, bool clearStagedUpdate)
        {
            // The version is stored before the staged offer is cleared, so
            // IsGeoAllDatabaseUpdateAvailable already compares against the new version.
            GeoAllDatabaseFileVersion = version;

            if (clearStagedUpdate)
                GeoAllDatabaseUpdate = null;
        }

        // Settings called EnhancedMode
        public bool EnhancedMode
        {
            get => Get<bool>(nameof(EnhancedMode));
            set => Set(nameof(EnhancedMode), value);
        }

        // Stored as a StringCollection; an empty array is returned when nothing is stored, and null is stored as null.
        public string[] BypassDomains
        {
            get
            {
                var stored = Get<StringCollection?>(nameof(BypassDomains));
                if (stored != null)
                {
                    var result = new string[stored.Count];
                    // The array is a fresh copy, so changing it does not change the setting;
                    // assign it back to persist.
                    stored.CopyTo(result, 0);
                    return result;
                }

                return Array.Empty<string>();
            }
            set
            {
                StringCollection? collection = null;
                if (value != null)
                {
                    collection = new StringCollection();
                    collection.AddRange(value);
                }

                SetUnconditional(nameof(BypassDomains), collection);
            }
        }

        // Settings called PerAppIncludeMode
        public bool PerAppIncludeMode
        {
            get => Get<bool>(nameof(PerAppIncludeMode));
            set => Set(nameof(PerAppIncludeMode), value);
        }
        // Settings called PerAppIncludeLocalDns
        public bool PerAppIncludeLocalDns
        {
            get => Get<bool>(nameof(PerAppIncludeLocalDns));
            set => Set(nameof(PerAppIncludeLocalDns), value);
        }

        // Settings called PerAppExclude — same StringCollection pattern as BypassDomains
        public string[] PerAppExclude
        {
            get
            {
                var stored = Get<StringCollection?>(nameof(PerAppExclude));
                if (stored != null)
                {
                    var result = new string[stored.Count];
                    // The array is a fresh copy; changes take effect only when assigned back
                    // through the setter.
                    stored.CopyTo(result, 0);
                    return result;
                }

                return Array.Empty<string>();
            }
            set
            {
                StringCollection? collection = null;
                if (value != null)
                {
                    collection = new StringCollection();
                    collection.AddRange(value);
                }

                SetUnconditional(nameof(PerAppExclude), collection);
            }
        }
    }
}
