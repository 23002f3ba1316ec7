using zensaRix.Models;

namespace zensaRix.Services;

/// <summary>
/// Defaults here apply to any setting missing from stored data; an empty process name is the
/// default value.
/// </summary>
public sealed class AppSettings
{
    public AppTheme Theme { get; set; }
    public bool ShowRemainingTime { get; set; }
    public string Language { get; set; } = "en";
    public string PlayerRemoteHost { get; set; } = "127.0.0.1";
    public int PlayerRemotePort { get; set; } = 4212;
    public string PlayerRemoteProcessName { get; set; } = string.Empty;
    public bool ShowPreviousTrayButton { get; set; } = true;
    public bool ShowPlayPauseTrayButton { get; set; } = true;
    public bool ShowNextTrayButton { get; set; } = true;
    public bool ShowRepeatTrayButton { get; set; } = true;
}
