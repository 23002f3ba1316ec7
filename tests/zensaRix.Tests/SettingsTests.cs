/*
 * Checks that player remote settings are validated, saved and reloaded, that an older settings
 * file is read when there is no config, and that broken JSON gives the defaults.
 */
using zensaRix.Services;

namespace zensaRix.Tests;

public sealed class SettingsTests
{
    public SettingsTests() => TestSetup.ResetSettings();

    [Fact]
    public void Endpoint_and_process_name_are_checked_saved_and_read_back()
    {
        var service = new PlayerRemoteService();

        // No port, then a port above 65535; both are refused and the default 4212 stays.
        Assert.False(service.TrySetEndpoint("localhost"));
        Assert.False(service.TrySetEndpoint("127.0.0.1:70000"));
        Assert.Equal(4212, service.Port);
        Assert.False(service.TrySetProcessName("ab.exe"));
        Assert.True(service.TrySetEndpoint("127.0.0.1:4300"));
        // A full path ending in .exe is reduced to the bare name player, while ab is refused.
        Assert.True(service.TrySetProcessName("/opt/players/player.exe"));

        var reloaded = new PlayerRemoteService();
        Assert.Equal("127.0.0.1:4300", reloaded.EndpointText);
        Assert.Equal("player", reloaded.ProcessName);
        Assert.True(File.Exists(SettingsManager.ConfigPath));
    }

    [Fact]
    public void Legacy_settings_are_read_when_config_is_missing()
    {
        // Only the legacy file is written here, so its values are what Load returns.
        File.WriteAllText(SettingsManager.LegacySettingsPath, """{ "PlayerRemotePort": 4999, "Language": "de" }""");

        var settings = SettingsManager.Load();

        Assert.Equal(4999, settings.PlayerRemotePort);
        Assert.Equal("de", settings.Language);
    }

    [Fact]
    public void Malformed_json_gives_the_defaults()
    {
        File.WriteAllText(SettingsManager.ConfigPath, "{ not json");

        var settings = SettingsManager.Load();

        Assert.Equal(4212, settings.PlayerRemotePort);
        Assert.Equal("en", settings.Language);
    }
}
