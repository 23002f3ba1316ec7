/*
 * Cycles the media auto-repeat mode and names it for display: Next steps None to List to Track and
 * back to None, and ToDisplayText shows any other value as Off.
 */
using Windows.Media;

namespace zensaRix.Services;

public static class RepeatModeHelper
{
	/// <summary>
	/// Track and any unlisted value both wrap back to None.
	/// </summary>
	public static MediaPlaybackAutoRepeatMode Next(MediaPlaybackAutoRepeatMode current) => current switch
	{
		MediaPlaybackAutoRepeatMode.None => MediaPlaybackAutoRepeatMode.List,
		MediaPlaybackAutoRepeatMode.List => MediaPlaybackAutoRepeatMode.Track,
		_ => MediaPlaybackAutoRepeatMode.None,
	};

	public static string ToDisplayText(MediaPlaybackAutoRepeatMode mode) => mode switch
	{
		MediaPlaybackAutoRepeatMode.Track => "Track",
		MediaPlaybackAutoRepeatMode.List => "List",
		_ => "Off",
	};
}
