using System.Configuration;
using System.Xml;
using Ralmelix.Core;
using Xunit;

namespace Ralmelix.Tests;

// Settings.Default is process-wide: every test that touches it belongs to this collection.
[Collection("Settings")]
public class SettingsManagerTests
{
    readonly SettingsManager settings = new();

    public SettingsManagerTests() => SettingsManager.SuppressPersistence = true;

    // The stored values, to write what an older version or a hand edit could.
    static ApplicationSettingsBase Store => (ApplicationSettingsBase)typeof(SettingsManager).Assembly
        .GetType("Ralmelix.Properties.Settings")!.GetProperty("Default")!.GetValue(null)!;

    [Theory]
    [InlineData(nameof(SettingsManager.TunnelMtu), 1280, 1280)]
    [InlineData(nameof(SettingsManager.TunnelMtu), 9001, 1500)]
    [InlineData(nameof(SettingsManager.LocalSOCKS5Port), 80, 1080)]
    [InlineData(nameof(SettingsManager.LocalSOCKS5Port), 65535, 65535)]
    public void RangedInts_ReadDefaultWhenStoredOutOfRange(string name, int stored, int expected)
    {
        var property = typeof(SettingsManager).GetProperty(name)!;
        property.SetValue(settings, stored);
        Assert.Equal(expected, property.GetValue(settings));
    }

    [Theory]
    [InlineData("RoutingModeIDName", "Global", "Global")]
    [InlineData("RoutingModeIDName", "global", "Smart")]
    [InlineData("RoutingModeIDName", "42", "Smart")]
    [InlineData("VpnModeIDName", "Wintun", "Wintun")]
    [InlineData("VpnModeIDName", "Tun", "Socks")]
    public void EnumSettings_UnknownTextReadsDefault(string key, string? stored, string expected)
    {
        Store[key] = stored;
        Assert.Equal(expected, key == "VpnModeIDName" ? settings.VpnMode.ToString() : settings.RoutingMode.ToString());
    }

    [Theory]
    [InlineData("CN,us,cn,x1,zz,,FR", "cn,us,fr")]
    [InlineData(null, "")]
    public void SmartRoutingCountries_NormalisedOnWriteAndRead(string? value, string expected)
    {
        settings.SmartRoutingCountries = value!;
        Assert.Equal(expected, Store["SmartRoutingCountries"]);
        Store["SmartRoutingCountries"] = value;
        Assert.Equal(expected, settings.SmartRoutingCountries);
    }

    [Theory]
    [InlineData(" DE ", "de")]
    [InlineData(null, "")]
    public void LastDetectedCountry_StoredTrimmedAndLowerCased(string? value, string expected)
    {
        settings.LastDetectedCountryIsoCode = value;
        Assert.Equal(expected, settings.LastDetectedCountryIsoCode);
    }

    [Fact]
    public void StringLists_RoundTripInOrder_AndNullReadsEmpty()
    {
        settings.BypassDomains = new[] { "b.example", "a.example" };
        settings.PerAppExclude = new[] { @"C:\app.exe" };
        Assert.Equal(new[] { "b.example", "a.example" }, settings.BypassDomains);
        Assert.Equal(new[] { @"C:\app.exe" }, settings.PerAppExclude);

        settings.BypassDomains = null!;
        settings.PerAppExclude = null!;
        Assert.Empty(settings.BypassDomains);
        Assert.Empty(settings.PerAppExclude);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{not json")]
    public void JsonSettings_MissingOrMalformedReadAsEmpty(string? stored)
    {
        Store["CustomServers"] = stored;
        Store["Account"] = stored;
        Assert.Empty(settings.CustomServers);
        Assert.Null(settings.Account);
    }

    [Fact]
    public void LoadSettings_RereadsTheFile_WhereSuppressedWritesNeverWent()
    {
        settings.TunnelMtu = 1437;
        Assert.Equal(SettingsManager.LoadResult.Loaded, settings.LoadSettings());
        Assert.NotEqual(1437, settings.TunnelMtu);
    }

    [Fact]
    public void ClassifyLoadFailure_OnlyMalformedXmlIsCorrupt()
    {
        Assert.Equal(SettingsManager.LoadResult.Corrupt,
            SettingsManager.ClassifyLoadFailure(new ConfigurationErrorsException("bad", new XmlException("root"))));
        Assert.Equal(SettingsManager.LoadResult.Unreadable, SettingsManager.ClassifyLoadFailure(new IOException("in use")));
    }
}
