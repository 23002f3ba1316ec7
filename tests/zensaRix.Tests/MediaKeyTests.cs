/*
 * Checks the Input layout passed to SendInput, and how a configured player name is matched against
 * a session's app id or display name.
 */
using System.Runtime.InteropServices;
using zensaRix.Audio;

namespace zensaRix.Tests;

public sealed class MediaKeyTests
{
    [Fact]
    public void Input_has_the_native_size_that_SendInput_accepts()
    {
        // Eight-byte pointers mean the 64-bit layout of 40 bytes; otherwise the size is 28, the
        // 32-bit layout.
        Assert.Equal(IntPtr.Size == 8 ? 40 : 28, Marshal.SizeOf<Input>());
    }

    [Fact]
    public void Configured_player_matches_app_ids_and_display_names_by_their_parts()
    {
        Assert.True(MediaKeyService.SupportsTargetedAppCommandsForTesting("Player.exe", "Music.Player!App"));
        Assert.True(MediaKeyService.SupportsTargetedAppCommandsForTesting("player", null, "Music Player"));
        Assert.False(MediaKeyService.SupportsTargetedAppCommandsForTesting("other", "Music.Player!App"));
        Assert.False(MediaKeyService.SupportsTargetedAppCommandsForTesting("ab", "ab.x!y"));
        Assert.False(MediaKeyService.SupportsTargetedAppCommandsForTesting(" ", "Music.Player!App"));
    }
}
