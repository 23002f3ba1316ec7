namespace zensaRix.Services;

/// <summary>
/// IsExact is false when the speed was reached by relative steps rather than an exact rate command.
/// </summary>
public sealed record PlayerRemotePlaybackSpeedCommandResult(bool Succeeded, double AppliedSpeed, bool IsExact);
