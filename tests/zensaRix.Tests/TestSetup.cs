using zensaRix.Services;

// The tests share one settings folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace zensaRix.Tests;

internal static class TestSetup
{
    /// <summary>
    /// Removes both settings files, so the next load starts from the defaults.
    /// </summary>
    public static void ResetSettings()
    {
        Directory.CreateDirectory(SettingsManager.Folder);
        File.Delete(SettingsManager.ConfigPath);
        File.Delete(SettingsManager.LegacySettingsPath);
    }

    public static string NewTempFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "zensaRix-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
