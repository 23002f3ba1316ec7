/*
 * Snapshot of a media session's playback state and track details, with flags derived from it for
 * which controls apply.
 */
using System;
using Windows.Media;
using Windows.Media.Control;

namespace zensaRix.Services;

public sealed record PlayerRemoteStatus(
    TimeSpan Position,
    TimeSpan Duration,
    GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus,
    string? Title,
    string? Artist,
    string? Album,
    byte[]? ThumbnailBytes,
    MediaPlaybackAutoRepeatMode? RepeatMode,
    bool? IsShuffleActive,
    double? PlaybackSpeed
)
{
    /// <summary>
    /// Any one nonempty field counts, so a nonzero position alone, with no title or duration, still
    /// reports media.
    /// </summary>
    public bool HasMedia =>
        Duration > TimeSpan.Zero
        || Position > TimeSpan.Zero
        || !string.IsNullOrWhiteSpace(Title)
        || !string.IsNullOrWhiteSpace(Artist)
        || !string.IsNullOrWhiteSpace(Album)
        || ThumbnailBytes is { Length: > 0 };

    /// <summary>
    /// Seeking needs a known length, so a zero duration disables it.
    /// </summary>
    public bool CanSeek => Duration > TimeSpan.Zero;
    /// <summary>
    /// These three flags are fixed and ignore the snapshot's values.
    /// </summary>
    public bool CanRepeat => true;
    public bool CanShuffle => true;
    public bool CanChangePlaybackSpeed => false;
}
