/*
 * Checks small rules: the repeat cycle, the theme choice, the busy state of async commands, the
 * log rotation size, the version text and time formatting.
 */
using Windows.Media;
using zensaRix.Models;
using zensaRix.Services;
using zensaRix.ViewModels;

namespace zensaRix.Tests;

public sealed class SmallRulesTests
{
    [Fact]
    public void Repeat_cycles_off_list_track_off()
    {
        Assert.Equal(MediaPlaybackAutoRepeatMode.List, RepeatModeHelper.Next(MediaPlaybackAutoRepeatMode.None));
        Assert.Equal(MediaPlaybackAutoRepeatMode.Track, RepeatModeHelper.Next(MediaPlaybackAutoRepeatMode.List));
        Assert.Equal(MediaPlaybackAutoRepeatMode.None, RepeatModeHelper.Next(MediaPlaybackAutoRepeatMode.Track));
    }

    [Fact]
    public void Auto_theme_follows_windows_and_explicit_choices_do_not()
    {
        Assert.Equal(EffectiveTheme.Light, ThemeService.ResolveEffectiveTheme(AppTheme.Auto, systemAppLightTheme: true));
        Assert.Equal(EffectiveTheme.Dark, ThemeService.ResolveEffectiveTheme(AppTheme.Auto, systemAppLightTheme: false));
        Assert.Equal(EffectiveTheme.Light, ThemeService.ResolveEffectiveTheme(AppTheme.Light, systemAppLightTheme: false));
        Assert.Equal(EffectiveTheme.Dark, ThemeService.ResolveEffectiveTheme(AppTheme.Dark, systemAppLightTheme: true));
    }

    [Fact]
    public async Task Command_is_disabled_while_running_and_enabled_again_after_a_failure()
    {
        // The command's task stays pending until it is completed below, so the command is still
        // running when CanExecute is asked.
        var running = new TaskCompletionSource();
        var command = new AsyncRelayCommand(() => running.Task);
        var concurrent = new AsyncRelayCommand(() => running.Task, allowConcurrent: true);

        command.Execute(null);
        concurrent.Execute(null);
        Assert.False(command.CanExecute(null));
        Assert.True(concurrent.CanExecute(null));

        var enabledAgain = new TaskCompletionSource();
        // The handler is attached before the failure so the re-enable is seen, and the wait below
        // fails after five seconds instead of hanging.
        command.CanExecuteChanged += (_, _) =>
        {
            if (command.CanExecute(null))
            {
                enabledAgain.TrySetResult();
            }
        };
        running.SetException(new InvalidOperationException("player gone"));

        await enabledAgain.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void Log_rotates_only_a_non_empty_file_that_would_pass_one_mebibyte()
    {
        // The arguments are the current size and the size to add: an empty file never rotates,
        // 1_048_000 + 576 is exactly 1_048_576 bytes and stays, and one more byte passes the
        // limit.
        Assert.False(AppLog.ShouldRotateForTesting(0, 2_000_000));
        Assert.False(AppLog.ShouldRotateForTesting(1_048_000, 576));
        Assert.True(AppLog.ShouldRotateForTesting(1_048_000, 577));
    }

    [Fact]
    public void Version_drops_build_metadata_and_pads_to_four_parts()
    {
        Assert.Equal("1.2.3.0", AppVersion.FormatForTesting("1.2.3+abc123", null));
        Assert.Equal("4.5.6.7", AppVersion.FormatForTesting(null, new Version(4, 5, 6, 7)));
        Assert.Equal("1.2-beta", AppVersion.FormatForTesting("1.2-beta", null));
        Assert.Equal("unknown", AppVersion.FormatForTesting(" ", null));
    }

    [Fact]
    public void Duration_text_shows_hours_only_when_needed_and_remaining_time_with_a_minus()
    {
        // 3725 s is 1:02:05; 3 min less 45 s leaves 135 s, shown as -02:15, and a position past
        // the end shows -00:00.
        Assert.Equal("1:02:05", PlayerViewModel.FormatDurationTextForTesting(TimeSpan.FromSeconds(3725), 0, false));
        Assert.Equal("-02:15", PlayerViewModel.FormatDurationTextForTesting(TimeSpan.FromMinutes(3), 45, true));
        Assert.Equal("-00:00", PlayerViewModel.FormatDurationTextForTesting(TimeSpan.FromMinutes(3), 200, true));
    }
}
