/*
 * Records which media commands are usable, as nine boolean flags in an immutable record with value
 * equality and a shared instance where none is allowed.
 */
namespace zensaRix.Models
{
    public sealed record MediaCommandAvailability(
        bool CanPlay,
        bool CanPause,
        bool CanTogglePlayPause,
        bool CanPrevious,
        bool CanNext,
        bool CanSeek,
        bool CanRepeat,
        bool CanShuffle,
        bool CanChangePlaybackSpeed)
    {
        /// <summary>
        /// Every flag is false; since records are immutable, callers can share this instance and
        /// compare against it by value.
        /// </summary>
        public static MediaCommandAvailability None { get; } = new MediaCommandAvailability(
            CanPlay: false,
            CanPause: false,
            CanTogglePlayPause: false,
            CanPrevious: false,
            CanNext: false,
            CanSeek: false,
            CanRepeat: false,
            CanShuffle: false,
            CanChangePlaybackSpeed: false);
    }
}
