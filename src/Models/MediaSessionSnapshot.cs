/*
 * Holds one media session's metadata, playback state and timeline, plus a shared placeholder for
 * when no session exists. The live position is estimated from the last reported position, elapsed
 * time and playback speed.
 */
using System;
using Windows.Media;
using Windows.Media.Control;

namespace zensaRix.Models;

public sealed record MediaSessionSnapshot(
	string? SessionId,
	string SourceAppUserModelId,
	string SourceDisplayName,
	string Title,
	string Artist,
	string Album,
	byte[]? ThumbnailBytes,
	GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus,
	MediaPlaybackAutoRepeatMode RepeatMode,
	bool? IsShuffleActive,
	double PlaybackSpeed,
	TimeSpan Position,
	TimeSpan StartTime,
	TimeSpan EndTime,
	DateTimeOffset TimelineLastUpdated,
	MediaCommandAvailability Controls,
	string? ErrorMessage)
{
	/// <summary>
	/// SessionId is null, so HasSession is false; TimelineLastUpdated is fixed once, when this
	/// property initializes.
	/// </summary>
	public static MediaSessionSnapshot Empty { get; } = new(
		SessionId: null,
		SourceAppUserModelId: string.Empty,
		SourceDisplayName: "No session",
		Title: "No media session",
		Artist: "Start playback in a media app that integrates with system media transport controls.",
		Album: string.Empty,
		ThumbnailBytes: null,
		PlaybackStatus: GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed,
		RepeatMode: MediaPlaybackAutoRepeatMode.None,
		IsShuffleActive: null,
		PlaybackSpeed: 1,
		Position: TimeSpan.Zero,
		StartTime: TimeSpan.Zero,
		EndTime: TimeSpan.Zero,
		TimelineLastUpdated: DateTimeOffset.Now,
		Controls: MediaCommandAvailability.None,
		ErrorMessage: null);

	public bool HasSession => SessionId != null;

	public bool IsPlaying => PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;

	/// <summary>
	/// Zero when the end is not after the start, which stops CurrentPosition from advancing the
	/// position.
	/// </summary>
	public TimeSpan Duration => EndTime > StartTime ? EndTime - StartTime : TimeSpan.Zero;

	public TimeSpan CurrentPosition
	{
		get
		{
			if (!IsPlaying || Duration <= TimeSpan.Zero)
			{
				return Clamp(Position);
			}
			TimeSpan elapsed = DateTimeOffset.Now - TimelineLastUpdated;
			// Position 10 s, updated 2 s ago at speed 1.5, gives 10 + 3 = 13 s before clamping.
			return Clamp(Position + TimeSpan.FromTicks((long)(elapsed.Ticks * PlaybackSpeed)));
		}
	}

	private TimeSpan Clamp(TimeSpan value)
	{
		if (value < StartTime)
		{
			return StartTime;
		}
		// The upper bound applies only to a valid range.
		if (EndTime > StartTime && value > EndTime)
		{
			return EndTime;
		}
		return value;
	}
}
