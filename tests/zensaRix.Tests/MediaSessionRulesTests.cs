/*
 * Checks the rules that pick the active media session and smooth what sessions report: which
 * session wins automatically, when the external player remote counts, how backward jumps, frozen
 * positions and lost durations are handled, and whether reported repeat and shuffle beat local
 * overrides.
 */
using Windows.Media;
using zensaRix.Audio;
using zensaRix.Models;
using zensaRix.Services;
using Status = Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackStatus;

namespace zensaRix.Tests;

public sealed class MediaSessionRulesTests
{
    /// <summary>
    /// The session id of the external player remote, which is the only one given the frozen-report
    /// rule below.
    /// </summary>
    private const string PlayerRemoteId = "external:player-remote";

    /// <summary>
    /// Starts from the empty snapshot and sets only the fields the rules read, with Position and
    /// EndTime given in seconds.
    /// </summary>
    private static MediaSessionSnapshot Snapshot(
        Status status,
        double positionSeconds,
        double durationSeconds,
        DateTimeOffset updated,
        string sessionId = "Music.Player!App") =>
        MediaSessionSnapshot.Empty with
        {
            SessionId = sessionId,
            Title = "Song",
            PlaybackStatus = status,
            Position = TimeSpan.FromSeconds(positionSeconds),
            EndTime = TimeSpan.FromSeconds(durationSeconds),
            TimelineLastUpdated = updated
        };

    [Fact]
    public void Automatic_choice_prefers_a_playing_current_then_the_first_playing_then_the_current()
    {
        (string, Status)[] states = [("a", Status.Paused), ("b", Status.Playing), ("c", Status.Playing)];

        // c is playing and current, so it stays; with a paused current, the first playing one, b,
        // wins; with none playing, the current b is kept.
        Assert.Equal("c", MediaSessionService.ResolveAutoSessionIdForTesting(states, "c"));
        Assert.Equal("b", MediaSessionService.ResolveAutoSessionIdForTesting(states, "a"));
        Assert.Equal("b", MediaSessionService.ResolveAutoSessionIdForTesting([("a", Status.Paused), ("b", Status.Stopped)], "b"));
    }

    [Fact]
    public void Player_remote_target_counts_with_media_a_window_or_playback()
    {
        var hidden = new MediaKeyTarget(PlayerRemoteId, "player", "External player", string.Empty, false, false);
        var idle = new PlayerRemoteStatus(TimeSpan.Zero, TimeSpan.Zero, Status.Stopped, null, null, null, null, null, null, null);

        // Hidden with no status, or idle with nothing loaded, the remote does not count; playback,
        // a title or a window each make it count.
        Assert.False(MediaSessionService.IsAvailablePlayerRemoteTargetForTesting(hidden, null));
        Assert.False(MediaSessionService.IsAvailablePlayerRemoteTargetForTesting(hidden, idle));
        Assert.True(MediaSessionService.IsAvailablePlayerRemoteTargetForTesting(hidden, idle with { PlaybackStatus = Status.Playing }));
        Assert.True(MediaSessionService.IsAvailablePlayerRemoteTargetForTesting(hidden, idle with { Title = "Song" }));
        Assert.True(MediaSessionService.IsAvailablePlayerRemoteTargetForTesting(hidden with { HasWindow = true }, null));
    }

    [Fact]
    public void Small_backward_jump_while_playing_is_held()
    {
        var now = DateTimeOffset.Now;
        var previous = Snapshot(Status.Playing, 65, 180, now);

        // From 65 s, a report of 63.8 s while playing is a 1.2 s step back and is held near 65 s,
        // while 40 s is a real seek and is taken as reported.
        var held = MediaSessionService.StabilizeSnapshotForAssignmentForTesting(previous, Snapshot(Status.Playing, 63.8, 180, now));
        var seek = MediaSessionService.StabilizeSnapshotForAssignmentForTesting(previous, Snapshot(Status.Playing, 40, 180, now));

        Assert.InRange(held.Position.TotalSeconds, 65, 65.5);
        Assert.Equal(40, seek.Position.TotalSeconds);
    }

    [Fact]
    public void Frozen_playing_player_remote_report_shows_as_paused()
    {
        var previous = Snapshot(Status.Playing, 30, 180, DateTimeOffset.Now.AddSeconds(-2), PlayerRemoteId);

        // The last report came two seconds ago at 30 s; a new one still at 30 s is shown as
        // paused, while 32 s means playback is moving.
        var frozen = MediaSessionService.StabilizeSnapshotForAssignmentForTesting(previous, Snapshot(Status.Playing, 30, 180, DateTimeOffset.Now, PlayerRemoteId));
        var moving = MediaSessionService.StabilizeSnapshotForAssignmentForTesting(previous, Snapshot(Status.Playing, 32, 180, DateTimeOffset.Now, PlayerRemoteId));

        Assert.Equal(Status.Paused, frozen.PlaybackStatus);
        Assert.Equal(Status.Playing, moving.PlaybackStatus);
    }

    [Fact]
    public void Lost_duration_is_kept_while_not_playing()
    {
        var previous = Snapshot(Status.Paused, 30, 180, DateTimeOffset.Now);

        // A zero duration for the same paused song keeps 180 s and caps the 200 s position at 180
        // s; another title means another song, so its zero duration stands.
        var kept = MediaSessionService.StabilizeNonPlayingTimelineForTesting(previous, Snapshot(Status.Paused, 200, 0, DateTimeOffset.Now));
        var otherSong = MediaSessionService.StabilizeNonPlayingTimelineForTesting(previous, Snapshot(Status.Paused, 20, 0, DateTimeOffset.Now) with { Title = "Other" });

        Assert.Equal(TimeSpan.FromSeconds(180), kept.Duration);
        Assert.Equal(TimeSpan.FromSeconds(180), kept.Position);
        Assert.Equal(TimeSpan.Zero, otherSong.Duration);
    }

    [Fact]
    public void Reported_options_beat_local_overrides_unless_the_override_is_preferred()
    {
        const MediaPlaybackAutoRepeatMode none = MediaPlaybackAutoRepeatMode.None;
        const MediaPlaybackAutoRepeatMode list = MediaPlaybackAutoRepeatMode.List;
        const MediaPlaybackAutoRepeatMode track = MediaPlaybackAutoRepeatMode.Track;

        // The arguments are the reported value, the default, the local override and the
        // preference: a report wins unless the override is preferred, the override is used when
        // nothing is reported, and with neither the default comes back.
        Assert.Equal(track, MediaSessionService.ResolveRepeatModeForTesting(track, none, list, preferLocalOverride: false));
        Assert.Equal(list, MediaSessionService.ResolveRepeatModeForTesting(track, none, list, preferLocalOverride: true));
        Assert.Equal(list, MediaSessionService.ResolveRepeatModeForTesting(null, none, list, preferLocalOverride: false));
        Assert.Equal(none, MediaSessionService.ResolveRepeatModeForTesting(null, none, null, preferLocalOverride: true));
        Assert.False(MediaSessionService.ResolveShuffleStateForTesting(false, null, true, preferLocalOverride: false));
        Assert.True(MediaSessionService.ResolveShuffleStateForTesting(false, null, true, preferLocalOverride: true));
        Assert.Null(MediaSessionService.ResolveShuffleStateForTesting(null, null, null, preferLocalOverride: false));
    }
}
