/*
 * Keeps one MediaSessionSnapshot for the media source that the user selected or that was picked
 * automatically. Sources are sessions from the Windows global system media transport controls
 * (GSMTC) manager and processes found by MediaKeyService as transport targets. Manager events,
 * session events, language changes and commands all lead to RefreshAsync, which runs rebuilds one
 * at a time behind a semaphore and a queued flag. Each rebuild refreshes the session list, moves
 * event subscriptions to the active session and assigns a snapshot after timeline smoothing.
 * Commands go out through GSMTC, synthesized media keys, app commands or PlayerRemoteService, then
 * write short-lived optimistic state that later refreshes confirm or replace. InitializeAsync must
 * run first; until a manager exists, only transport targets are considered.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using zensaRix.Audio;
using zensaRix.Models;
using Windows.Media;
using Windows.Media.Control;
using Windows.Storage.Streams;

namespace zensaRix.Services;

public sealed class MediaSessionService : IDisposable
{
    /// <summary>
    /// Id of the transport target whose status comes from PlayerRemoteService, and the marker that
    /// snapshot checks compare against. It starts with "external:", so IsExternalSessionId treats
    /// it as a transport target and not as a GSMTC AppUserModelId.
    /// </summary>
    private const string PlayerRemoteFallbackSessionId = "external:player-remote";
    /// <summary>
    /// Upper bound on thumbnail bytes read, 4 * 1024 * 1024 = 4,194,304. ReadThumbnailAsync cuts a
    /// larger stream to this length instead of rejecting it.
    /// </summary>
    private const ulong MaxThumbnailBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Lifetime of an optimistic playback status. SetPlaybackStatusOverride stores now plus this
    /// value, and TryGetPlaybackStatusOverride drops the entry once that time has passed.
    /// </summary>
    private static readonly TimeSpan PlaybackStatusOverrideLifetime = TimeSpan.FromSeconds(2);
    /// <summary>
    /// For the player-remote target, a Playing report whose position equals the previous one,
    /// arriving at least 1.2 s after the previous timeline update, is shown as Paused.
    /// </summary>
    private static readonly TimeSpan PlayerRemoteFrozenPlayingPositionThreshold = TimeSpan.FromMilliseconds(1200);
    /// <summary>
    /// When the previous player-remote snapshot was Paused, an incoming Playing report within 1 s
    /// of the old position stays Paused. Example: paused at 60.0 s, report Playing at 60.8 s gives
    /// Paused with the old timeline.
    /// </summary>
    private static readonly TimeSpan PlayerRemotePausedPositionTolerance = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Largest backward jump ignored while the same media keeps playing. Example: previous 30.0 s
    /// and new 28.5 s keeps 30.0 s; new 27.0 s is accepted as a real seek.
    /// </summary>
    private static readonly TimeSpan TimelineSnapBackTolerance = TimeSpan.FromSeconds(2);
    /// <summary>
    /// NormalizePlaybackSpeed clamps speeds to 0.25–4.0 and rounds them to the nearest 0.25 step.
    /// </summary>
    private const double PlaybackSpeedMinimum = 0.25;
    private const double PlaybackSpeedMaximum = 4.0;
    private const double PlaybackSpeedStep = 0.25;
    private readonly PlayerRemoteService _playerRemoteService;
    private readonly LocalizationService _localizationService;
    /// <summary>
    /// Single-permit gate. RefreshAsync tries it without waiting, so overlapping refresh requests
    /// collapse into the _refreshQueued flag instead of running side by side.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Captured when the service is constructed and used by PostRefresh. With no current context,
    /// the base SynchronizationContext posts work to the thread pool.
    /// </summary>
    private readonly SynchronizationContext _eventContext = SynchronizationContext.Current ?? new SynchronizationContext();
    /// <summary>
    /// Null until InitializeAsync obtains the manager. While it is null, RefreshCoreAsync uses the
    /// transport-target-only path and GetActiveSession returns null.
    /// </summary>
    private GlobalSystemMediaTransportControlsSessionManager? _manager;
    /// <summary>
    /// Session whose three change events are currently subscribed. It changes only through
    /// ObserveSession, which detaches the old session before attaching the new one.
    /// </summary>
    private GlobalSystemMediaTransportControlsSession? _observedSession;
    /// <summary>
    /// Rebuilt on every refresh by UpdateSessions. The first entry always has an empty id and
    /// stands for automatic selection.
    /// </summary>
    private IReadOnlyList<MediaSessionInfo> _sessions = Array.Empty<MediaSessionInfo>();
    /// <summary>
    /// Repeat mode per session id (AppUserModelId or transport target id), written after a command
    /// succeeds. ResolveRepeatMode returns it until the player reports a mode of its own, which
    /// removes the entry, unless the local value is preferred.
    /// </summary>
    private readonly Dictionary<string, MediaPlaybackAutoRepeatMode> _repeatOverrides = [];
    /// <summary>
    /// Shuffle state per session id, with the same lifecycle as the repeat overrides and read by
    /// ResolveShuffleState.
    /// </summary>
    private readonly Dictionary<string, bool> _shuffleOverrides = [];
    /// <summary>
    /// Speed per session id, read by ResolvePlaybackSpeed and removed with the other playback state
    /// in ClearExternalPlaybackState or when a rate is reported.
    /// </summary>
    private readonly Dictionary<string, double> _playbackSpeedOverrides = [];
    /// <summary>
    /// Predicted playback status per session id, each with an expiry time. While it is live it wins
    /// over any reported status in snapshot building and auto-picking of the optimistic base.
    /// </summary>
    private readonly Dictionary<string, OptimisticPlaybackStatus> _playbackStatusOverrides = [];
    /// <summary>
    /// Last message passed to LogPlayerRemoteDiagnostic, so an identical message in a row is
    /// skipped.
    /// </summary>
    private string? _lastPlayerRemoteDiagnosticLogMessage;

    /// <summary>
    /// Raised after every refresh, including one that changed nothing, and after each optimistic or
    /// error edit of CurrentSnapshot.
    /// </summary>
    public event EventHandler? SnapshotChanged;

    /// <summary>
    /// Raised by UpdateSessions on every refresh, whether or not the list differs.
    /// </summary>
    public event EventHandler? SessionsChanged;

    /// <summary>
    /// Refreshes replace it through SetCurrentSnapshot, which applies timeline smoothing. Commands
    /// edit it directly with `with` for optimistic state and error messages, bypassing that
    /// smoothing.
    /// </summary>
    public MediaSessionSnapshot CurrentSnapshot { get; private set; } = MediaSessionSnapshot.Empty;

    public IReadOnlyList<MediaSessionInfo> Sessions => _sessions;

    /// <summary>
    /// Null means automatic selection. An id starting with "external:" selects a transport target;
    /// any other id selects a GSMTC session by AppUserModelId.
    /// </summary>
    public string? SelectedSessionId => _selectedSessionId;

    /// <summary>
    /// Chooses how ExecuteMediaKeyAsync and ExecuteMediaKeyForTransportTargetAsync deliver
    /// play/pause and skip commands.
    /// </summary>
    public TransportCommandMode TransportCommandMode { get; set; }

    /// <summary>
    /// Set to 1 when a refresh is requested while another holds the gate. It is read and cleared
    /// only with Interlocked.Exchange.
    /// </summary>
    private int _refreshQueued;

    /// <summary>
    /// Cleared back to null by FindSelectedTransportTarget or FindActiveSession once the selected
    /// source no longer exists.
    /// </summary>
    private string? _selectedSessionId;

    public MediaSessionService(PlayerRemoteService playerRemoteService, LocalizationService localizationService)
    {
        _playerRemoteService = playerRemoteService;
        _localizationService = localizationService;
        // Language changes trigger a refresh, so localized labels in the session list and snapshot
        // are rebuilt. Dispose removes this handler.
        _localizationService.LanguageChanged += OnLanguageChanged;
    }

    public async Task InitializeAsync()
    {
        try
        {
            // The manager handlers are attached before the first refresh, so a change during that
            // refresh queues a further pass instead of being lost.
            _manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            _manager.CurrentSessionChanged += OnCurrentSessionChanged;
            _manager.SessionsChanged += OnSessionsChanged;
            await RefreshAsync();
        }
        catch (Exception exception)
        {
            // If RequestAsync threw, _manager stays null and later refreshes fall back to
            // transport targets only. The error snapshot stays until the next refresh.
            SetErrorSnapshot("MediaAccessUnavailable", exception.Message);
        }
    }

    public void SelectSession(string? sessionId)
    {
        // Null or whitespace turns selection back to automatic. The refresh is not awaited, so the
        // caller returns before the snapshot reflects the new choice.
        _selectedSessionId = string.IsNullOrWhiteSpace(sessionId) ? null : sessionId;
        _ = RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        // WaitAsync(0) returns false at once when a refresh is already running. The flag makes
        // that running loop do one more pass, and this call returns without waiting for it.
        if (!await _refreshGate.WaitAsync(0))
        {
            Interlocked.Exchange(ref _refreshQueued, 1);
            return;
        }

        try
        {
            do
            {
                // The flag is cleared before each pass, so requests arriving during a pass cause
                // exactly one more pass. Example: three requests during one pass produce one extra
                // pass, not three.
                Interlocked.Exchange(ref _refreshQueued, 0);
                // ConfigureAwait(true) keeps continuations on the captured context, so the fields
                // and dictionaries are touched from the same place as posted event refreshes.
                await RefreshCoreAsync().ConfigureAwait(true);
            }
            while (Interlocked.Exchange(ref _refreshQueued, 0) == 1);
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    private async Task RefreshCoreAsync()
    {
        try
        {
            if (_manager is null)
            {
                // Without a manager, the selected transport target is used if it still exists;
                // otherwise the first known target is used.
                var fallbackTargets = MediaKeyService.FindKnownMediaTargets();
                var selectedFallbackTarget = FindSelectedTransportTarget(fallbackTargets);
                var activeFallbackTarget = selectedFallbackTarget
                    ?? fallbackTargets.FirstOrDefault();
                // Only the player-remote target has a status to fetch; every other target is built
                // from process and window data alone.
                var playerRemoteStatus = activeFallbackTarget?.Id == PlayerRemoteFallbackSessionId
                    ? await _playerRemoteService.TryGetStatusAsync()
                    : null;
                UpdateSessions(Array.Empty<GlobalSystemMediaTransportControlsSession>(), fallbackTargets);
                // No GSMTC session can be active here, so any existing subscription is dropped.
                ObserveSession(null);
                var fallbackSnapshot = activeFallbackTarget is null
                    ? MediaSessionSnapshot.Empty
                    : await CreateTransportFallbackSnapshotAsync(activeFallbackTarget, playerRemoteStatus);
                SetCurrentSnapshot(fallbackSnapshot);
                SnapshotChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Choice order: an explicitly selected transport target wins, then automatic ranking
            // over sessions and targets, which may land on a target, then the selected or
            // auto-picked GSMTC session.
            var sessions = _manager.GetSessions().ToArray();
            var currentSession = _manager.GetCurrentSession();
            var transportTargets = MediaKeyService.FindKnownMediaTargets();
            var selectedTransportTarget = FindSelectedTransportTarget(transportTargets);
            // The remote status is fetched only for automatic selection and only when a
            // player-remote target exists. It is then reused for snapshot building so the same
            // refresh does not ask twice.
            var playerRemoteStatusForAutoSelection = selectedTransportTarget is null && _selectedSessionId is null
                ? await TryGetPlayerRemoteStatusForAutoSelectionAsync(transportTargets)
                : null;
            // Automatic target ranking is skipped whenever anything is selected, including a GSMTC
            // session id.
            var autoTransportTarget = _selectedSessionId is null
                ? FindAutoTransportTarget(sessions, currentSession, transportTargets, playerRemoteStatusForAutoSelection)
                : null;
            // FindActiveSession returns null for an external selection and clears a GSMTC
            // selection that has disappeared.
            var activeSession = autoTransportTarget is null
                ? FindActiveSession(sessions, currentSession, transportTargets, playerRemoteStatusForAutoSelection)
                : null;
            // The first transport target is used only when neither ranking nor selection produced
            // a session. Example: a manager with no sessions and one target shows that target.
            var activeTransportTarget = autoTransportTarget
                ?? selectedTransportTarget
                ?? (autoTransportTarget is null && activeSession is null ? transportTargets.FirstOrDefault() : null);
            UpdateSessions(sessions, transportTargets);
            // Subscriptions follow the active session; when a transport target is shown, none
            // remain.
            ObserveSession(activeSession);

            MediaSessionSnapshot snapshot;
            if (activeSession is null)
            {
                snapshot = activeTransportTarget is null
                    ? MediaSessionSnapshot.Empty
                    : await CreateTransportFallbackSnapshotAsync(activeTransportTarget, playerRemoteStatusForAutoSelection);
            }
            else
            {
                snapshot = await CreateSnapshotAsync(activeSession, playerRemoteStatusForAutoSelection);
            }

            SetCurrentSnapshot(snapshot);
            SnapshotChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception exception)
        {
            // Any exception during the rebuild replaces the snapshot with an error snapshot. The
            // finally in RefreshAsync still releases the gate.
            SetErrorSnapshot("MediaRefreshFailed", exception.Message);
        }
    }

    public Task TogglePlayPauseAsync()
    {
        return ExecuteMediaKeyAsync("PlayPause", MediaKey.PlayPause);
    }

    public Task PreviousAsync()
    {
        return ExecuteMediaKeyAsync("Previous", MediaKey.PreviousTrack);
    }

    public Task NextAsync()
    {
        return ExecuteMediaKeyAsync("Next", MediaKey.NextTrack);
    }

    public Task SeekAsync(TimeSpan position)
    {
        // The player-remote target has no GSMTC session, so seeking goes through
        // PlayerRemoteService instead.
        if (CurrentSnapshot.SessionId == PlayerRemoteFallbackSessionId)
        {
            return SeekPlayerRemoteFallbackAsync(position);
        }

        return ExecuteOnActiveSessionAsync(
            $"Seek {position:c}",
            session => session.TryChangePlaybackPositionAsync(position.Ticks).AsTask(),
            rejectedMessageKey: "PlayerSeekRejected");
    }

    private async Task SeekPlayerRemoteFallbackAsync(TimeSpan position)
    {
        // A false result only sets an error message; Position and the rest of the snapshot stay
        // unchanged.
        var confirmedOrOptimistic = await _playerRemoteService.TrySeekAsync(position);
        if (!confirmedOrOptimistic)
        {
            CurrentSnapshot = CurrentSnapshot with
            {
                ErrorMessage = _localizationService.T("PlayerRemoteSeekRejected")
            };
            SnapshotChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Clamps the optimistic position. It goes to Duration when Duration is known and exceeded,
        // and to zero when negative. Example: duration 3:00 and request 3:10 gives 3:00; with a
        // zero duration only the lower bound applies.
        var clampedPosition = CurrentSnapshot.Duration > TimeSpan.Zero && position > CurrentSnapshot.Duration
            ? CurrentSnapshot.Duration
            : position < TimeSpan.Zero ? TimeSpan.Zero : position;
        CurrentSnapshot = CurrentSnapshot with
        {
            Position = clampedPosition,
            TimelineLastUpdated = DateTimeOffset.Now,
            ErrorMessage = null
        };
        SnapshotChanged?.Invoke(this, EventArgs.Empty);
        // Three independent refreshes at 100 ms, 400 ms and 1 s pick up the position the player
        // confirms.
        QueueFollowUpRefreshes(TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(400), TimeSpan.FromSeconds(1));
    }

    public Task SetRepeatModeAsync(MediaPlaybackAutoRepeatMode repeatMode)
    {
        return ExecuteRepeatModeAsync(repeatMode);
    }

    public Task SetShuffleAsync(bool isActive)
    {
        return ExecuteShuffleAsync(isActive);
    }

    public async Task SetPlaybackSpeedAsync(double speed)
    {
        // Example: 1.1 gives 4.4 steps, rounded to 4, so 1.0; 1.125 gives 4.5 steps, rounded away
        // from zero to 5, so 1.25; 10 is clamped to 4.0.
        var clampedSpeed = NormalizePlaybackSpeed(speed);
        // Snapshots served through player remote never get a rate change; the command is only
        // logged.
        if (IsPlayerRemoteSnapshot(CurrentSnapshot))
        {
            AppLog.Info("Playback-speed command skipped because player remote control is disabled.");
            return;
        }

        await ExecuteOnActiveSessionAsync(
            $"PlaybackSpeed {clampedSpeed:0.##}",
            session => session.TryChangePlaybackRateAsync(clampedSpeed).AsTask(),
            rejectedMessageKey: "PlayerPlaybackSpeedRejected");
    }

    public void Dispose()
    {
        // Handlers come off before the gate is disposed. Refreshes still pending after Dispose
        // meet ObjectDisposedException, which RefreshAfterDelayAsync swallows.
        if (_manager is not null)
        {
            _manager.CurrentSessionChanged -= OnCurrentSessionChanged;
            _manager.SessionsChanged -= OnSessionsChanged;
        }

        _localizationService.LanguageChanged -= OnLanguageChanged;
        ObserveSession(null);
        _refreshGate.Dispose();
    }

    private async Task ExecuteMediaKeyAsync(string commandName, MediaKey key)
    {
        // Target order: an explicitly selected transport target, then the target the current
        // snapshot shows, then the active GSMTC session, then the first transport target.
        var transportTargets = MediaKeyService.FindKnownMediaTargets();
        var selectedTransportTarget = FindSelectedTransportTarget(transportTargets);
        if (selectedTransportTarget is not null)
        {
            await ExecuteMediaKeyForTransportTargetAsync(commandName, key, selectedTransportTarget);
            return;
        }

        // Lets commands reach a target that auto-selection picked without the user selecting it.
        var currentSnapshotTransportTarget = FindCurrentSnapshotTransportTarget(transportTargets);
        if (currentSnapshotTransportTarget is not null)
        {
            await ExecuteMediaKeyForTransportTargetAsync(commandName, key, currentSnapshotTransportTarget);
            return;
        }

        // GetActiveSession re-runs selection against the live manager and may return a different
        // session than the snapshot shows.
        var session = GetActiveSession();
        if (session is null)
        {
            var fallbackTarget = transportTargets.FirstOrDefault();
            if (fallbackTarget is not null)
            {
                await ExecuteMediaKeyForTransportTargetAsync(commandName, key, fallbackTarget);
                return;
            }

            AppLog.Info($"Media key command {commandName} skipped because there is no active session or transport fallback target.");
            return;
        }

        var sent = false;
        // The mode is read once, so a change during the command does not mix delivery methods.
        var mode = TransportCommandMode;
        var appDisplayName = AppDisplayName(session.SourceAppUserModelId);
        switch (mode)
        {
            case TransportCommandMode.Gsmtc:
                // In GSMTC mode, a control the session reports as disabled (or unreadable)
                // switches to an app command aimed at the app, but only for apps MediaKeyService
                // can target.
                var shouldUseTargetedFallbackForGsmtc = !CanExecuteGsmtcTransport(session, key)
                    && MediaKeyService.SupportsTargetedAppCommands(session.SourceAppUserModelId, appDisplayName);
                if (shouldUseTargetedFallbackForGsmtc)
                {
                    AppLog.Info($"GSMTC transport command {commandName} is unavailable for {session.SourceAppUserModelId}; using targeted app-command fallback.");
                    sent = MediaKeyService.Send(
                        key,
                        MediaKeySendMethod.AppCommand,
                        session.SourceAppUserModelId,
                        appDisplayName);
                    break;
                }

                // A GSMTC command that succeeds gets its optimistic state here and returns early,
                // skipping the delayed refreshes below. The status is read before the command,
                // because the command's refresh may already show the player's new state.
                var statusBeforeCommand = CurrentSnapshot.SessionId == session.SourceAppUserModelId
                    ? CurrentSnapshot.PlaybackStatus
                    : (GlobalSystemMediaTransportControlsSessionPlaybackStatus?)null;
                // ExecuteGsmtcTransportAsync already refreshes once inside
                // ExecuteOnActiveSessionAsync, which is why this branch needs no delay and
                // follow-up refreshes.
                if (await ExecuteGsmtcTransportAsync(commandName, key))
                {
                    ApplyOptimisticTransportCommand(session.SourceAppUserModelId, appDisplayName, key, statusBeforeCommand);
                }

                return;
            case TransportCommandMode.AppCommand:
                // App commands are aimed at the session's app by AppUserModelId and display name;
                // the SendInput and keybd modes below send global keys with no target.
                AppLog.Info($"Sending {key} with app-command transport mode for {commandName} on {session.SourceAppUserModelId}.");
                sent = MediaKeyService.Send(
                    key,
                    MediaKeySendMethod.AppCommand,
                    session.SourceAppUserModelId,
                    appDisplayName);
                break;
            case TransportCommandMode.SendInputMediaKeys:
                AppLog.Info($"Sending {key} with SendInput transport mode for {commandName} on {session.SourceAppUserModelId}.");
                sent = MediaKeyService.Send(key, MediaKeySendMethod.SendInput);
                break;
            case TransportCommandMode.ScanCodeMediaKeys:
                AppLog.Info($"Sending {key} with scancode media-key transport mode for {commandName} on {session.SourceAppUserModelId}.");
                sent = MediaKeyService.Send(key, MediaKeySendMethod.SendInputScanCode);
                break;
            // Any mode not listed above, including LegacyMediaKeys, falls back to keybd_event
            // media keys.
            default:
                AppLog.Info($"Sending {key} with legacy media-key transport mode for {commandName} on {session.SourceAppUserModelId}.");
                sent = MediaKeyService.Send(key, MediaKeySendMethod.KeybdEvent);
                break;
        }

        // The optimistic state is written only when MediaKeyService reports the key was sent.
        if (sent)
        {
            ApplyOptimisticTransportCommand(
                session.SourceAppUserModelId,
                appDisplayName,
                key);
        }

        // The 250 ms pause gives the player time to react before the first refresh, and the
        // follow-ups at 1 s and 2 s catch slower state changes.
        await Task.Delay(250);
        await RefreshAsync();
        QueueFollowUpRefreshes(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2));
    }

    private async Task ExecuteMediaKeyForTransportTargetAsync(
        string commandName,
        MediaKey key,
        MediaKeyTarget target)
    {
        // Label used only in log lines, in the form "DisplayName (ProcessName)".
        var targetDisplayName = target.DisplayName + " (" + target.ProcessName + ")";
        var mode = TransportCommandMode;
        var sent = false;
        switch (mode)
        {
            case TransportCommandMode.LegacyMediaKeys:
                AppLog.Info($"Sending {key} with legacy media-key transport mode for {commandName} on {targetDisplayName}.");
                sent = MediaKeyService.Send(key, MediaKeySendMethod.KeybdEvent);
                break;
            case TransportCommandMode.SendInputMediaKeys:
                AppLog.Info($"Sending {key} with SendInput transport mode for {commandName} on {targetDisplayName}.");
                sent = MediaKeyService.Send(key, MediaKeySendMethod.SendInput);
                break;
            case TransportCommandMode.ScanCodeMediaKeys:
                AppLog.Info($"Sending {key} with scancode media-key transport mode for {commandName} on {targetDisplayName}.");
                sent = MediaKeyService.Send(key, MediaKeySendMethod.SendInputScanCode);
                break;
            // Unlike the session path, the default here is an app command sent to the target's
            // process. A transport target has no GSMTC session, so Gsmtc mode also lands here with
            // an extra log line.
            default:
                if (mode == TransportCommandMode.Gsmtc)
                {
                    AppLog.Info($"GSMTC transport is unavailable for {targetDisplayName}; using targeted app-command fallback.");
                }

                AppLog.Info($"Sending {key} with app-command transport mode for {commandName} on {targetDisplayName}.");
                sent = MediaKeyService.Send(
                    key,
                    MediaKeySendMethod.AppCommand,
                    target.ProcessName,
                    target.DisplayName);
                break;
        }

        if (sent)
        {
            // Uses the transport target id as session id, so the optimistic status matches a
            // snapshot built for that target.
            ApplyFallbackTransportCommand(target, key);
        }

        await Task.Delay(250);
        await RefreshAsync();
        QueueFollowUpRefreshes(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2));
    }

    private Task<bool> ExecuteGsmtcTransportAsync(string commandName, MediaKey key)
    {
        // Each key maps to one GSMTC call with its own rejection message. Any other key returns
        // false without touching a session.
        return key switch
        {
            MediaKey.PlayPause => ExecuteOnActiveSessionAsync(
                commandName,
                session => session.TryTogglePlayPauseAsync().AsTask(),
                rejectedMessageKey: "PlayerPlayPauseRejected"),
            MediaKey.PreviousTrack => ExecuteOnActiveSessionAsync(
                commandName,
                session => session.TrySkipPreviousAsync().AsTask(),
                rejectedMessageKey: "PlayerPreviousRejected"),
            MediaKey.NextTrack => ExecuteOnActiveSessionAsync(
                commandName,
                session => session.TrySkipNextAsync().AsTask(),
                rejectedMessageKey: "PlayerNextRejected"),
            _ => Task.FromResult(false)
        };
    }

    private async Task ExecuteRepeatModeAsync(MediaPlaybackAutoRepeatMode repeatMode)
    {
        // A player-remote snapshot tries the remote service first. If it declines on the pure
        // fallback target, there is no GSMTC session to fall back to, so an error is shown. A
        // GSMTC session that supports targeted commands continues below.
        if (IsPlayerRemoteSnapshot(CurrentSnapshot))
        {
            var handled = await ExecutePlayerRemoteRepeatModeAsync(repeatMode);
            if (handled)
            {
                return;
            }

            if (IsPlayerRemoteFallbackSnapshot(CurrentSnapshot))
            {
                SetCommandError("PlayerRemoteRepeatRejected");
                return;
            }
        }

        var session = GetActiveSession();
        if (session is null)
        {
            AppLog.Info("Repeat command skipped because there is no active session.");
            return;
        }

        // The session is looked up again inside ExecuteOnActiveSessionAsync. The override below is
        // keyed by the id found above.
        var changed = await ExecuteOnActiveSessionAsync(
            "Repeat " + RepeatModeHelper.ToDisplayText(repeatMode),
            activeSession => activeSession.TryChangeAutoRepeatModeAsync(repeatMode).AsTask(),
            rejectedMessageKey: "PlayerRepeatRejected");
        if (changed)
        {
            // The override keeps the requested mode visible until a refresh reads a reported mode,
            // which removes it.
            _repeatOverrides[session.SourceAppUserModelId] = repeatMode;
            AppLog.Info($"Repeat override for {session.SourceAppUserModelId} set to {repeatMode}.");
            await RefreshAsync();
        }
    }

    private async Task ExecuteShuffleAsync(bool isActive)
    {
        if (IsPlayerRemoteSnapshot(CurrentSnapshot))
        {
            var handled = await ExecutePlayerRemoteShuffleAsync(isActive);
            if (handled)
            {
                return;
            }

            if (IsPlayerRemoteFallbackSnapshot(CurrentSnapshot))
            {
                SetCommandError("PlayerRemoteShuffleRejected");
                return;
            }
        }

        var session = GetActiveSession();
        if (session is null)
        {
            AppLog.Info("Shuffle command skipped because there is no active session.");
            return;
        }

        var changed = await ExecuteOnActiveSessionAsync(
            isActive ? "Shuffle On" : "Shuffle Off",
            activeSession => activeSession.TryChangeShuffleActiveAsync(isActive).AsTask(),
            rejectedMessageKey: "PlayerShuffleRejected");
        if (changed)
        {
            _shuffleOverrides[session.SourceAppUserModelId] = isActive;
            AppLog.Info($"Shuffle override for {session.SourceAppUserModelId} set to {isActive}.");
            await RefreshAsync();
        }
    }

    private async Task<bool> ExecutePlayerRemoteRepeatModeAsync(MediaPlaybackAutoRepeatMode repeatMode)
    {
        // Passes both the requested mode and the mode currently shown. A true result updates the
        // snapshot at once without waiting for a refresh.
        var confirmedOrOptimistic = await _playerRemoteService.TrySetRepeatModeAsync(repeatMode, CurrentSnapshot.RepeatMode);
        if (!confirmedOrOptimistic)
        {
            return false;
        }

        CurrentSnapshot = CurrentSnapshot with
        {
            RepeatMode = repeatMode,
            ErrorMessage = null
        };
        // Stored so that while this player-remote snapshot stays shown, ResolveRepeatMode prefers
        // the local value over reports that may still be stale.
        SetRepeatOverride(CurrentSnapshot.SessionId, repeatMode);
        SnapshotChanged?.Invoke(this, EventArgs.Empty);
        QueueFollowUpRefreshes(TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(400), TimeSpan.FromSeconds(1));
        return true;
    }

    private async Task<bool> ExecutePlayerRemoteShuffleAsync(bool isActive)
    {
        // Passes the requested state, the state currently shown and whether playback is stopped or
        // paused.
        if (!await _playerRemoteService.TrySetShuffleAsync(isActive, CurrentSnapshot.IsShuffleActive, !CurrentSnapshot.IsPlaying))
        {
            return false;
        }

        CurrentSnapshot = CurrentSnapshot with
        {
            IsShuffleActive = isActive,
            ErrorMessage = null
        };
        // Kept for the same reason as the repeat override: stale remote reports must not undo the
        // toggle on the next refresh.
        SetShuffleOverride(CurrentSnapshot.SessionId, isActive);
        SnapshotChanged?.Invoke(this, EventArgs.Empty);
        QueueFollowUpRefreshes(TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(400), TimeSpan.FromSeconds(1));
        return true;
    }

    /// <summary>
    /// Runs a GSMTC call on the active session, logs the result, always refreshes and then sets the
    /// rejection message. The error is written after the refresh because the refreshed snapshot
    /// would otherwise replace it.
    /// </summary>
    private async Task<bool> ExecuteOnActiveSessionAsync(
        string commandName,
        Func<GlobalSystemMediaTransportControlsSession, Task<bool>> action,
        string? rejectedMessageKey = null)
    {
        var session = GetActiveSession();
        if (session is null)
        {
            AppLog.Info($"GSMTC command {commandName} skipped because there is no active session.");
            return false;
        }

        var succeeded = false;
        try
        {
            // A thrown exception counts as a failed command, just like a false result from the
            // player.
            succeeded = await action(session);
            AppLog.Info($"GSMTC command {commandName} on {session.SourceAppUserModelId} returned {succeeded}.");
        }
        catch (Exception exception)
        {
            AppLog.Error(exception, $"GSMTC command {commandName} failed.");
            succeeded = false;
        }
        finally
        {
            // Runs in finally so the snapshot is refreshed whether the call succeeded, failed or
            // threw.
            await RefreshAsync();
        }

        if (!succeeded && !string.IsNullOrWhiteSpace(rejectedMessageKey))
        {
            CurrentSnapshot = CurrentSnapshot with
            {
                ErrorMessage = _localizationService.T(rejectedMessageKey)
            };
            SnapshotChanged?.Invoke(this, EventArgs.Empty);
        }

        return succeeded;
    }

    /// <summary>
    /// Reads the controls only so a read failure shows in the log. Calls to this method are left
    /// out of builds without the DEBUG symbol.
    /// </summary>
    [Conditional("DEBUG")]
    private static void LogActiveSessionControls(GlobalSystemMediaTransportControlsSession session)
    {
        try
        {
            _ = session.GetPlaybackInfo().Controls;
        }
        catch (Exception exception)
        {
            AppLog.Error(exception, "Failed to log active session controls.");
        }
    }

    /// <summary>
    /// Same pattern for the timeline properties, also limited to DEBUG builds.
    /// </summary>
    [Conditional("DEBUG")]
    private static void LogActiveSessionTimeline(GlobalSystemMediaTransportControlsSession session)
    {
        try
        {
            _ = session.GetTimelineProperties();
        }
        catch (Exception exception)
        {
            AppLog.Error(exception, "Failed to log active session timeline.");
        }
    }

    /// <summary>
    /// Play/pause counts as available if any of toggle, play or pause is enabled. A read failure
    /// returns false, which in Gsmtc mode triggers the app-command fallback for apps that support
    /// it.
    /// </summary>
    private static bool CanExecuteGsmtcTransport(
        GlobalSystemMediaTransportControlsSession session,
        MediaKey key)
    {
        try
        {
            var controls = session.GetPlaybackInfo().Controls;
            return key switch
            {
                MediaKey.PlayPause => controls.IsPlayPauseToggleEnabled || controls.IsPlayEnabled || controls.IsPauseEnabled,
                MediaKey.PreviousTrack => controls.IsPreviousEnabled,
                MediaKey.NextTrack => controls.IsNextEnabled,
                _ => false
            };
        }
        catch (Exception exception)
        {
            AppLog.Error(exception, "Failed to read GSMTC transport capability.");
            return false;
        }
    }

    /// <summary>
    /// Each delay starts its own timer from now; the delays do not add up. Example: 100 ms, 400 ms
    /// and 1 s give refreshes at those offsets, and overlapping ones coalesce at the gate.
    /// </summary>
    private void QueueFollowUpRefreshes(params TimeSpan[] delays)
    {
        foreach (var delay in delays)
        {
            _ = RefreshAfterDelayAsync(delay);
        }
    }

    /// <summary>
    /// Awaited by nothing, so every exception must be handled here to avoid an unobserved task
    /// failure.
    /// </summary>
    private async Task RefreshAfterDelayAsync(TimeSpan delay)
    {
        try
        {
            await Task.Delay(delay);
            await RefreshAsync();
        }
        catch (ObjectDisposedException)
        {
            // The service is shutting down.
        }
        catch (Exception exception)
        {
            AppLog.Error(exception, "Follow-up media refresh failed.");
        }
    }

    private void ApplyFallbackTransportCommand(MediaKeyTarget target, MediaKey key)
    {
        ApplyOptimisticTransportCommand(target.Id, TransportTargetDisplayName(target), key);
    }

    private void ApplyOptimisticTransportCommand(
        string sessionId,
        string displayName,
        MediaKey key,
        GlobalSystemMediaTransportControlsSessionPlaybackStatus? statusBeforeCommand = null)
    {
        // Base status: a live override first, then for the shown session the status captured
        // before the command (or the shown status), otherwise Stopped. Example: shown Paused and
        // PlayPause predicts Playing.
        var currentStatus = TryGetPlaybackStatusOverride(sessionId, out var overriddenStatus)
            ? overriddenStatus
            : CurrentSnapshot.SessionId == sessionId
                ? statusBeforeCommand ?? CurrentSnapshot.PlaybackStatus
                : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped;
        GlobalSystemMediaTransportControlsSessionPlaybackStatus? optimisticStatus = null;
        switch (key)
        {
            case MediaKey.PlayPause:
                optimisticStatus = currentStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing
                    ? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused
                    : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
                break;
            case MediaKey.PreviousTrack:
            case MediaKey.NextTrack:
                // A skip only predicts Playing when nothing is playing. Playing or Paused stays
                // unchanged, and no override is written.
                if (currentStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped
                    || currentStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed)
                {
                    optimisticStatus = GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
                }

                break;
        }

        if (optimisticStatus is null)
        {
            return;
        }

        // The override is written even when another session is shown, so a refresh within 2 s that
        // switches to this session still shows the predicted status.
        SetPlaybackStatusOverride(sessionId, optimisticStatus.Value);
        ApplyOptimisticPlaybackSnapshot(sessionId, displayName, optimisticStatus.Value);
    }

    private void ApplyOptimisticPlaybackSnapshot(
        string sessionId,
        string displayName,
        GlobalSystemMediaTransportControlsSessionPlaybackStatus playbackStatus)
    {
        // Only the shown snapshot is edited; an override for another session waits in the
        // dictionary.
        if (CurrentSnapshot.SessionId != sessionId)
        {
            return;
        }

        // CurrentPosition is written back as Position with TimelineLastUpdated set to now,
        // rebasing the timeline at the moment of the command so the status change does not move
        // the displayed time.
        var position = CurrentSnapshot.CurrentPosition;
        CurrentSnapshot = CurrentSnapshot with
        {
            PlaybackStatus = playbackStatus,
            Position = position,
            TimelineLastUpdated = DateTimeOffset.Now,
            ErrorMessage = null
        };
        AppLog.Info(
            $"Applied optimistic playback state {playbackStatus} for {displayName}: " +
            $"Position={position:c}, Duration={CurrentSnapshot.Duration:c}.");
        SnapshotChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Uses no transport targets or remote status, so automatic picking here ranks GSMTC sessions
    /// alone and may differ from what the last refresh chose.
    /// </summary>
    private GlobalSystemMediaTransportControlsSession? GetActiveSession()
    {
        if (_manager is null)
        {
            return null;
        }

        if (IsExternalSessionId(_selectedSessionId))
        {
            return null;
        }

        var sessions = _manager.GetSessions().ToArray();
        return FindActiveSession(sessions, _manager.GetCurrentSession());
    }

    /// <summary>
    /// With a remote status, a target is available if media is loaded, it has a window, or the
    /// status is Changing or Playing. Without a status only a window counts. Example: no window, no
    /// media and Paused makes it unavailable.
    /// </summary>
    private static bool IsAvailablePlayerRemoteTarget(MediaKeyTarget target, PlayerRemoteStatus? playerRemoteStatus)
    {
        if (playerRemoteStatus is not null)
        {
            return playerRemoteStatus.HasMedia || target.HasWindow || playerRemoteStatus.PlaybackStatus is
                GlobalSystemMediaTransportControlsSessionPlaybackStatus.Changing or
                GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
        }

        return target.HasWindow;
    }

    /// <summary>
    /// Idle means no media and a Closed, Stopped or Paused status; Playing or Changing is never
    /// idle.
    /// </summary>
    private static bool IsIdlePlayerRemoteStatus(PlayerRemoteStatus playerRemoteStatus)
    {
        return !playerRemoteStatus.HasMedia && playerRemoteStatus.PlaybackStatus is
            GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed or
            GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped or
            GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused;
    }

    internal static bool IsAvailablePlayerRemoteTargetForTesting(MediaKeyTarget target, PlayerRemoteStatus? playerRemoteStatus)
        => IsAvailablePlayerRemoteTarget(target, playerRemoteStatus);

    /// <summary>
    /// Returns the target matching an external selection. Ids are compared case-sensitively here.
    /// </summary>
    private MediaKeyTarget? FindSelectedTransportTarget(IReadOnlyList<MediaKeyTarget> transportTargets)
    {
        if (!IsExternalSessionId(_selectedSessionId))
        {
            return null;
        }

        var selectedTarget = transportTargets.FirstOrDefault(target => target.Id == _selectedSessionId);
        if (selectedTarget is not null)
        {
            return selectedTarget;
        }

        // A stale selection is logged and cleared, so this and later steps fall back to automatic
        // selection.
        AppLog.Info($"Selected transport fallback '{_selectedSessionId}' is no longer available.");
        _selectedSessionId = null;
        return null;
    }

    /// <summary>
    /// Non-external snapshot ids return null, so GSMTC sessions are never treated as transport
    /// targets here.
    /// </summary>
    private MediaKeyTarget? FindCurrentSnapshotTransportTarget(IReadOnlyList<MediaKeyTarget> transportTargets)
    {
        if (!IsExternalSessionId(CurrentSnapshot.SessionId))
        {
            return null;
        }

        return FindTransportTargetById(transportTargets, CurrentSnapshot.SessionId);
    }

    /// <summary>
    /// An external selection returns null. A GSMTC selection that still exists is returned.
    /// Otherwise the selection is reset to automatic and the auto-pick decides.
    /// </summary>
    private GlobalSystemMediaTransportControlsSession? FindActiveSession(
        IReadOnlyList<GlobalSystemMediaTransportControlsSession> sessions,
        GlobalSystemMediaTransportControlsSession? currentSession,
        IReadOnlyList<MediaKeyTarget>? transportTargets = null,
        PlayerRemoteStatus? playerRemoteStatus = null)
    {
        if (IsExternalSessionId(_selectedSessionId))
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(_selectedSessionId))
        {
            var selectedSession = sessions.FirstOrDefault(session =>
                session.SourceAppUserModelId == _selectedSessionId);
            if (selectedSession is not null)
            {
                return selectedSession;
            }
        }

        // Also reached when nothing was selected, where the assignment has no effect.
        _selectedSessionId = null;
        return FindAutoSession(sessions, currentSession, transportTargets ?? Array.Empty<MediaKeyTarget>(), playerRemoteStatus);
    }

    private static GlobalSystemMediaTransportControlsSession? FindAutoSession(
        IReadOnlyList<GlobalSystemMediaTransportControlsSession> sessions,
        GlobalSystemMediaTransportControlsSession? currentSession,
        IReadOnlyList<MediaKeyTarget> transportTargets,
        PlayerRemoteStatus? playerRemoteStatus)
    {
        // Resolves the best id across sessions and targets. A blank result falls back to the
        // current or first session. A target id returns null so the caller can use that target.
        // Otherwise the order is current session, matching session, current session, first
        // session.
        var selectedSessionId = ResolveAutoSelectionId(sessions, currentSession, transportTargets, playerRemoteStatus);

        if (string.IsNullOrWhiteSpace(selectedSessionId))
        {
            return currentSession ?? sessions.FirstOrDefault();
        }

        if (FindTransportTargetById(transportTargets, selectedSessionId) is not null)
        {
            return null;
        }

        if (currentSession is not null
            && string.Equals(currentSession.SourceAppUserModelId, selectedSessionId, StringComparison.Ordinal))
        {
            return currentSession;
        }

        return sessions.FirstOrDefault(session => string.Equals(session.SourceAppUserModelId, selectedSessionId, StringComparison.Ordinal))
            ?? currentSession
            ?? sessions.FirstOrDefault();
    }

    /// <summary>
    /// For a session backed by player remote, the remote status replaces the session's own. A
    /// failed read counts as Stopped, so a broken session never ranks as playing.
    /// </summary>
    private static GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatusForAutoSelection(
        GlobalSystemMediaTransportControlsSession session,
        IReadOnlyList<MediaKeyTarget> transportTargets,
        PlayerRemoteStatus? playerRemoteStatus)
    {
        if (playerRemoteStatus is not null && IsPlayerRemoteBackedSession(session, transportTargets))
        {
            return playerRemoteStatus.PlaybackStatus;
        }

        try
        {
            return session.GetPlaybackInfo().PlaybackStatus;
        }
        catch (Exception)
        {
            return GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped;
        }
    }

    /// <summary>
    /// Only the player-remote target carries a real status. Every other target ranks as Stopped and
    /// can win only through the current id or by being first.
    /// </summary>
    private static GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatusForAutoSelection(
        MediaKeyTarget target,
        PlayerRemoteStatus? playerRemoteStatus)
    {
        return target.Id == PlayerRemoteFallbackSessionId && playerRemoteStatus is not null
            ? playerRemoteStatus.PlaybackStatus
            : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped;
    }

    /// <summary>
    /// Any session of an app that supports targeted commands counts as backed while a player-remote
    /// target exists. No display name is passed to the support check.
    /// </summary>
    private static bool IsPlayerRemoteBackedSession(
        GlobalSystemMediaTransportControlsSession session,
        IReadOnlyList<MediaKeyTarget> transportTargets)
    {
        return FindPlayerRemoteTarget(transportTargets) is not null
            && MediaKeyService.SupportsTargetedAppCommands(session.SourceAppUserModelId, null);
    }

    /// <summary>
    /// Returns null without a request when no player-remote target is listed.
    /// </summary>
    private async Task<PlayerRemoteStatus?> TryGetPlayerRemoteStatusForAutoSelectionAsync(IReadOnlyList<MediaKeyTarget> transportTargets)
    {
        return FindPlayerRemoteTarget(transportTargets) is null
            ? null
            : await _playerRemoteService.TryGetStatusAsync();
    }

    /// <summary>
    /// Returns a target only when the overall winner is a transport target id; a GSMTC winner gives
    /// null.
    /// </summary>
    private static MediaKeyTarget? FindAutoTransportTarget(
        IReadOnlyList<GlobalSystemMediaTransportControlsSession> sessions,
        GlobalSystemMediaTransportControlsSession? currentSession,
        IReadOnlyList<MediaKeyTarget> transportTargets,
        PlayerRemoteStatus? playerRemoteStatus)
    {
        return FindTransportTargetById(
            transportTargets,
            ResolveAutoSelectionId(sessions, currentSession, transportTargets, playerRemoteStatus));
    }

    private static string? ResolveAutoSelectionId(
        IReadOnlyList<GlobalSystemMediaTransportControlsSession> sessions,
        GlobalSystemMediaTransportControlsSession? currentSession,
        IReadOnlyList<MediaKeyTarget> transportTargets,
        PlayerRemoteStatus? playerRemoteStatus)
    {
        return ResolveAutoSessionId(
            BuildAutoSessionStates(sessions, transportTargets, playerRemoteStatus),
            currentSession?.SourceAppUserModelId);
    }

    /// <summary>
    /// GSMTC sessions come first, then available targets. The order matters because
    /// ResolveAutoSessionId takes the first Playing entry and falls back to entry zero.
    /// </summary>
    private static IReadOnlyList<(string SessionId, GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus)> BuildAutoSessionStates(
        IReadOnlyList<GlobalSystemMediaTransportControlsSession> sessions,
        IReadOnlyList<MediaKeyTarget> transportTargets,
        PlayerRemoteStatus? playerRemoteStatus)
    {
        var gsmtcStates = sessions.Select(session => (
            SessionId: session.SourceAppUserModelId,
            PlaybackStatus: PlaybackStatusForAutoSelection(session, transportTargets, playerRemoteStatus)));
        var transportStates = transportTargets
            .Where(target => IsAvailablePlayerRemoteTarget(target, playerRemoteStatus))
            .Select(target => (
                SessionId: target.Id,
                PlaybackStatus: PlaybackStatusForAutoSelection(target, playerRemoteStatus)));

        return gsmtcStates.Concat(transportStates).ToArray();
    }

    private static MediaKeyTarget? FindPlayerRemoteTarget(IReadOnlyList<MediaKeyTarget> transportTargets)
    {
        return FindTransportTargetById(transportTargets, PlayerRemoteFallbackSessionId);
    }

    private static MediaKeyTarget? FindTransportTargetById(
        IReadOnlyList<MediaKeyTarget> transportTargets,
        string? sessionId)
    {
        // Target ids are matched case-insensitively. A blank id returns null without a search.
        return string.IsNullOrWhiteSpace(sessionId)
            ? null
            : transportTargets.FirstOrDefault(target => string.Equals(target.Id, sessionId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Rules: an empty list returns the current id. If any entry is Playing, the current id wins if
    /// it is playing, otherwise the first playing entry. With none playing, the current id wins,
    /// else the first entry. Example: [A Paused, B Playing, C Playing] with current C gives C, with
    /// current A gives B.
    /// </summary>
    private static string? ResolveAutoSessionId(
        IReadOnlyList<(string SessionId, GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus)> sessions,
        string? currentSessionId)
    {
        var normalizedCurrentSessionId = string.IsNullOrWhiteSpace(currentSessionId) ? null : currentSessionId;
        if (sessions.Count == 0)
        {
            return normalizedCurrentSessionId;
        }

        var playingSessions = sessions
            .Where(session => session.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
            .ToArray();
        if (playingSessions.Length > 0)
        {
            if (normalizedCurrentSessionId is not null)
            {
                var playingCurrentSession = playingSessions.FirstOrDefault(session =>
                    string.Equals(session.SessionId, normalizedCurrentSessionId, StringComparison.Ordinal));
                // FirstOrDefault on a tuple yields a default tuple whose SessionId is null when no
                // playing entry matches.
                if (!string.IsNullOrWhiteSpace(playingCurrentSession.SessionId))
                {
                    return playingCurrentSession.SessionId;
                }
            }

            return playingSessions[0].SessionId;
        }

        // The current id is returned even if it is missing from the list, so callers must handle
        // an id that matches nothing.
        return normalizedCurrentSessionId ?? sessions[0].SessionId;
    }

    private void UpdateSessions(
        IReadOnlyList<GlobalSystemMediaTransportControlsSession> sessions,
        IReadOnlyList<MediaKeyTarget> transportTargets)
    {
        // The leading empty-id entry is the automatic choice that SelectSession maps back to null.
        var result = new List<MediaSessionInfo>
        {
            new(string.Empty, _localizationService.T("FollowActiveMedia"))
        };

        foreach (var session in sessions)
        {
            var id = session.SourceAppUserModelId;
            result.Add(new MediaSessionInfo(id, AppDisplayName(id)));
        }

        foreach (var target in transportTargets)
        {
            result.Add(new MediaSessionInfo(
                target.Id,
                TransportTargetDisplayName(target) + " (" + _localizationService.T("TransportFallbackSuffix") + ")"));
        }

        _sessions = result;
        SessionsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ObserveSession(GlobalSystemMediaTransportControlsSession? session)
    {
        // Passing the already observed session does nothing, so repeated refreshes never attach a
        // handler twice.
        if (ReferenceEquals(_observedSession, session))
        {
            return;
        }

        if (_observedSession is not null)
        {
            _observedSession.MediaPropertiesChanged -= OnSessionChanged;
            _observedSession.PlaybackInfoChanged -= OnSessionChanged;
            _observedSession.TimelinePropertiesChanged -= OnSessionChanged;
        }

        _observedSession = session;

        if (_observedSession is not null)
        {
            _observedSession.MediaPropertiesChanged += OnSessionChanged;
            _observedSession.PlaybackInfoChanged += OnSessionChanged;
            _observedSession.TimelinePropertiesChanged += OnSessionChanged;
        }
    }

    private async Task<MediaSessionSnapshot> CreateSnapshotAsync(
        GlobalSystemMediaTransportControlsSession session,
        PlayerRemoteStatus? prefetchedPlayerRemoteStatus = null)
    {
        // Playback info, controls and timeline are read first; the media properties and thumbnail
        // then need asynchronous calls.
        var info = session.GetPlaybackInfo();
        var controls = info.Controls;
        var timeline = session.GetTimelineProperties();
        var properties = await session.TryGetMediaPropertiesAsync();
        var thumbnailBytes = await ReadThumbnailAsync(properties.Thumbnail);
        var supportsTargetedAppCommands = MediaKeyService.SupportsTargetedAppCommands(
            session.SourceAppUserModelId,
            AppDisplayName(session.SourceAppUserModelId));
        // Remote status is used only for apps that support targeted commands, and only when one
        // was prefetched or GSMTC lacks a thumbnail, repeat or shuffle. A prefetched status is
        // reused instead of fetched again.
        var playerRemoteStatus = supportsTargetedAppCommands
            && (prefetchedPlayerRemoteStatus is not null || thumbnailBytes is null || !controls.IsRepeatEnabled || !controls.IsShuffleEnabled)
            ? prefetchedPlayerRemoteStatus ?? await _playerRemoteService.TryGetStatusAsync()
            : null;
        if (thumbnailBytes is null)
        {
            thumbnailBytes = playerRemoteStatus?.ThumbnailBytes;
        }

        // FirstNonEmpty skips null and whitespace, so a blank GSMTC title falls through to the
        // remote title and then to the localized placeholder.
        var title = FirstNonEmpty(
            properties.Title,
            playerRemoteStatus?.Title,
            _localizationService.T("UnknownTitle"));
        var artist = FirstNonEmpty(
            properties.Artist,
            properties.AlbumArtist,
            playerRemoteStatus?.Artist,
            _localizationService.T("UnknownArtist"));
        var album = FirstNonEmpty(properties.AlbumTitle, playerRemoteStatus?.Album, string.Empty);
        var sessionId = session.SourceAppUserModelId;
        // Local repeat and shuffle values win only while this same session is the shown
        // player-remote snapshot, covering the time before the player's report catches up.
        var preferPlayerRemoteOptionOverrides = supportsTargetedAppCommands
            && PreferPlayerRemoteLocalOptionOverride(sessionId);
        var repeatMode = ResolveRepeatMode(
            sessionId,
            playerRemoteStatus?.RepeatMode,
            info.AutoRepeatMode ?? MediaPlaybackAutoRepeatMode.None,
            preferLocalOverride: preferPlayerRemoteOptionOverrides);
        var shuffleState = ResolveShuffleState(
            sessionId,
            playerRemoteStatus?.IsShuffleActive,
            info.IsShuffleActive,
            preferLocalOverride: preferPlayerRemoteOptionOverrides);
        // Apps driven by targeted commands always show speed 1.0. Other sessions use the reported
        // rate, which also clears any stored speed.
        var playbackSpeed = supportsTargetedAppCommands
            ? 1.0
            : ResolvePlaybackSpeed(
                sessionId,
                info.PlaybackRate,
                1.0);
        var hasPlaybackStatusOverride = TryGetPlaybackStatusOverride(sessionId, out var overriddenPlaybackStatus);
        var hasPlayerRemoteData = playerRemoteStatus is not null;
        // Priority: a live optimistic status, then the remote status, then GSMTC.
        var playbackStatus = hasPlaybackStatusOverride
            ? overriddenPlaybackStatus
            : playerRemoteStatus?.PlaybackStatus ?? info.PlaybackStatus;
        // During an override the position is taken from the shown snapshot, so remote or GSMTC
        // jitter does not move the timeline while the predicted status lasts.
        var position = ResolveSessionTimelinePosition(
            sessionId,
            playerRemoteStatus?.Position ?? timeline.Position,
            playbackStatus,
            hasPlaybackStatusOverride);
        // Remote positions count from zero, so a GSMTC start time would offset them; the duration
        // also comes from remote data when present.
        var startTime = hasPlayerRemoteData ? TimeSpan.Zero : timeline.StartTime;
        var endTime = playerRemoteStatus?.Duration ?? timeline.EndTime;
        // Synthesized timelines are stamped now, because the GSMTC update time belongs to data
        // that was replaced.
        var timelineLastUpdated = hasPlaybackStatusOverride || hasPlayerRemoteData
            ? DateTimeOffset.Now
            : timeline.LastUpdatedTime;

        return new MediaSessionSnapshot(
            session.SourceAppUserModelId,
            session.SourceAppUserModelId,
            AppDisplayName(session.SourceAppUserModelId),
            title,
            artist,
            album,
            thumbnailBytes,
            playbackStatus,
            repeatMode,
            shuffleState,
            playbackSpeed,
            position,
            startTime,
            endTime,
            timelineLastUpdated,
            new MediaCommandAvailability(
                controls.IsPlayEnabled,
                controls.IsPauseEnabled,
                controls.IsPlayPauseToggleEnabled || supportsTargetedAppCommands,
                controls.IsPreviousEnabled || supportsTargetedAppCommands,
                controls.IsNextEnabled || supportsTargetedAppCommands,
                controls.IsPlaybackPositionEnabled,
                controls.IsRepeatEnabled || hasPlayerRemoteData,
                controls.IsShuffleEnabled || hasPlayerRemoteData,
                controls.IsPlaybackRateEnabled && !supportsTargetedAppCommands),
            null);
    }

    private async Task<MediaSessionSnapshot> CreateTransportFallbackSnapshotAsync(
        MediaKeyTarget target,
        PlayerRemoteStatus? prefetchedPlayerRemoteStatus = null)
    {
        // Fetches remote status only for the player-remote target, reusing the prefetched one when
        // given.
        var playerRemoteStatus = target.Id == PlayerRemoteFallbackSessionId
            ? prefetchedPlayerRemoteStatus ?? await _playerRemoteService.TryGetStatusAsync()
            : null;
        var hasPlaybackStatusOverride = TryGetPlaybackStatusOverride(target.Id, out var overriddenPlaybackStatus);
        var preserveFallbackPlaybackState = target.Id == PlayerRemoteFallbackSessionId
            && hasPlaybackStatusOverride;

        // An unavailable player-remote target loses all its stored state, including repeat and
        // shuffle, and shows the empty snapshot.
        if (target.Id == PlayerRemoteFallbackSessionId && !IsAvailablePlayerRemoteTarget(target, playerRemoteStatus))
        {
            ClearExternalState(target.Id);
            return MediaSessionSnapshot.Empty;
        }

        // An idle remote report gets the idle snapshot unless an optimistic status is live. The
        // live override keeps a just-sent play command from being shown as idle.
        if (target.Id == PlayerRemoteFallbackSessionId
            && playerRemoteStatus is not null
            && !preserveFallbackPlaybackState
            && IsIdlePlayerRemoteStatus(playerRemoteStatus))
        {
            ClearExternalPlaybackState(target.Id);
            return CreateIdleTransportFallbackSnapshot(target, playerRemoteStatus);
        }

        var displayName = TransportTargetDisplayName(target);
        var title = FirstNonEmpty(
            playerRemoteStatus?.Title,
            CleanTransportFallbackTitle(target.WindowTitle, target.DisplayName));
        var playbackStatus = hasPlaybackStatusOverride
            ? overriddenPlaybackStatus
            : playerRemoteStatus?.PlaybackStatus ?? FallbackPlaybackStatus(target.Id);
        var position = ResolveTransportFallbackPosition(target, playerRemoteStatus, playbackStatus, hasPlaybackStatusOverride);
        var duration = playerRemoteStatus?.Duration ?? TimeSpan.Zero;
        // During the override window a known duration is kept when the new report has none, so the
        // timeline does not collapse right after a command.
        if (hasPlaybackStatusOverride
            && CurrentSnapshot.SessionId == target.Id
            && CurrentSnapshot.Duration > TimeSpan.Zero
            && duration <= TimeSpan.Zero)
        {
            duration = CurrentSnapshot.Duration;
        }
        // Closed and Stopped always show position zero, matching ResolveTransportFallbackPosition.
        if (playbackStatus is GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed
            or GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped)
        {
            position = TimeSpan.Zero;
        }
        var canSeek = playerRemoteStatus?.CanSeek == true;

        var repeatMode = ResolveRepeatMode(
            target.Id,
            playerRemoteStatus?.RepeatMode,
            MediaPlaybackAutoRepeatMode.None,
            preferLocalOverride: PreferPlayerRemoteLocalOptionOverride(target.Id));
        // The local shuffle value wins only when the remote report has no shuffle state and this
        // target is the shown player-remote snapshot.
        var shuffleState = ResolveShuffleState(
            target.Id,
            playerRemoteStatus?.IsShuffleActive,
            null,
            preferLocalOverride: playerRemoteStatus?.IsShuffleActive is null && PreferPlayerRemoteLocalOptionOverride(target.Id));
        var playbackSpeed = target.Id == PlayerRemoteFallbackSessionId
            ? 1.0
            : ResolvePlaybackSpeed(
                target.Id,
                null,
                1.0);

        // The source id is the process name. All transport commands are marked available, seeking
        // only when the remote reports it, and the status text appears only when seeking is
        // unavailable.
        return new MediaSessionSnapshot(
            target.Id,
            target.ProcessName,
            displayName,
            title,
            FirstNonEmpty(playerRemoteStatus?.Artist, string.Empty),
            FirstNonEmpty(playerRemoteStatus?.Album, string.Empty),
            playerRemoteStatus?.ThumbnailBytes,
            playbackStatus,
            repeatMode,
            shuffleState,
            playbackSpeed,
            position,
            TimeSpan.Zero,
            duration,
            DateTimeOffset.Now,
            new MediaCommandAvailability(
                true,
                true,
                true,
                true,
                true,
                canSeek,
                playerRemoteStatus is not null,
                playerRemoteStatus is not null,
                false),
            canSeek
                ? null
                : _localizationService.Format("TransportFallbackStatusFormat", displayName));
    }

    private MediaSessionSnapshot CreateIdleTransportFallbackSnapshot(
        MediaKeyTarget target,
        PlayerRemoteStatus playerRemoteStatus)
    {
        // Closed is shown as Stopped, so the idle snapshot never carries Closed.
        var playbackStatus = playerRemoteStatus.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed
            ? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped
            : playerRemoteStatus.PlaybackStatus;
        var repeatMode = ResolveRepeatMode(
            target.Id,
            playerRemoteStatus.RepeatMode,
            MediaPlaybackAutoRepeatMode.None,
            preferLocalOverride: PreferPlayerRemoteLocalOptionOverride(target.Id));
        // Unlike the full fallback snapshot, the local shuffle value is preferred here whenever
        // the remote report lacks shuffle, even if this target is not shown.
        var shuffleState = ResolveShuffleState(
            target.Id,
            playerRemoteStatus.IsShuffleActive,
            null,
            preferLocalOverride: playerRemoteStatus.IsShuffleActive is null);
        var displayName = TransportTargetDisplayName(target);

        // The display name doubles as title. There is no artwork or timeline, skip and seek are
        // off, and repeat and shuffle stay on.
        return new MediaSessionSnapshot(
            target.Id,
            target.ProcessName,
            displayName,
            displayName,
            string.Empty,
            string.Empty,
            null,
            playbackStatus,
            repeatMode,
            shuffleState,
            1.0,
            TimeSpan.Zero,
            TimeSpan.Zero,
            TimeSpan.Zero,
            DateTimeOffset.Now,
            new MediaCommandAvailability(
                true,
                true,
                true,
                false,
                false,
                false,
                true,
                true,
                false),
            _localizationService.Format("TransportFallbackStatusFormat", displayName));
    }

    /// <summary>
    /// The player-remote target is shown under a localized generic label; every other target keeps
    /// its own display name.
    /// </summary>
    private string TransportTargetDisplayName(MediaKeyTarget target)
    {
        return string.Equals(target.Id, PlayerRemoteFallbackSessionId, StringComparison.OrdinalIgnoreCase)
            ? _localizationService.T("ExternalPlayer")
            : target.DisplayName;
    }

    /// <summary>
    /// Closed or Stopped gives zero. A live override on the shown target with a known duration
    /// keeps the shown position. Otherwise the remote position is used, or zero without a status.
    /// </summary>
    private TimeSpan ResolveTransportFallbackPosition(
        MediaKeyTarget target,
        PlayerRemoteStatus? playerRemoteStatus,
        GlobalSystemMediaTransportControlsSessionPlaybackStatus playbackStatus,
        bool hasPlaybackStatusOverride)
    {
        if (playbackStatus is GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed
            or GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped)
        {
            return TimeSpan.Zero;
        }

        if (hasPlaybackStatusOverride
            && CurrentSnapshot.SessionId == target.Id
            && CurrentSnapshot.Duration > TimeSpan.Zero)
        {
            return CurrentSnapshot.CurrentPosition;
        }

        return playerRemoteStatus?.Position ?? TimeSpan.Zero;
    }

    /// <summary>
    /// Same rules as ResolveTransportFallbackPosition, applied to a GSMTC or remote position
    /// supplied by the caller.
    /// </summary>
    private TimeSpan ResolveSessionTimelinePosition(
        string sessionId,
        TimeSpan reportedPosition,
        GlobalSystemMediaTransportControlsSessionPlaybackStatus playbackStatus,
        bool hasPlaybackStatusOverride)
    {
        if (playbackStatus is GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed
            or GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped)
        {
            return TimeSpan.Zero;
        }

        if (hasPlaybackStatusOverride
            && CurrentSnapshot.SessionId == sessionId
            && CurrentSnapshot.Duration > TimeSpan.Zero)
        {
            return CurrentSnapshot.CurrentPosition;
        }

        return reportedPosition;
    }

    /// <summary>
    /// Removes all four per-session entries for a target that is gone.
    /// </summary>
    private void ClearExternalState(string sessionId)
    {
        ClearExternalPlaybackState(sessionId);
        _repeatOverrides.Remove(sessionId);
        _shuffleOverrides.Remove(sessionId);
    }

    /// <summary>
    /// Leaves repeat and shuffle in place, so an idle player keeps its shown options.
    /// </summary>
    private void ClearExternalPlaybackState(string sessionId)
    {
        _playbackStatusOverrides.Remove(sessionId);
        _playbackSpeedOverrides.Remove(sessionId);
    }

    /// <summary>
    /// A live override wins; otherwise a shown non-playing status of the same target is kept. A
    /// shown Playing is not kept, so it becomes Stopped once the 2 s override has expired.
    /// </summary>
    private GlobalSystemMediaTransportControlsSessionPlaybackStatus FallbackPlaybackStatus(string sessionId)
    {
        if (TryGetPlaybackStatusOverride(sessionId, out var playbackStatus))
        {
            return playbackStatus;
        }

        return CurrentSnapshot.SessionId == sessionId
            && !CurrentSnapshot.IsPlaying
            ? CurrentSnapshot.PlaybackStatus
            : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped;
    }

    private void SetPlaybackStatusOverride(
        string sessionId,
        GlobalSystemMediaTransportControlsSessionPlaybackStatus playbackStatus)
    {
        // A new command for the same session replaces the earlier entry and restarts the 2 s
        // lifetime.
        _playbackStatusOverrides[sessionId] = new OptimisticPlaybackStatus(
            playbackStatus,
            DateTimeOffset.Now + PlaybackStatusOverrideLifetime);
    }

    private bool TryGetPlaybackStatusOverride(
        string sessionId,
        out GlobalSystemMediaTransportControlsSessionPlaybackStatus playbackStatus)
    {
        // Expired entries are removed only when read. A false result always comes with Stopped in
        // the out value.
        if (_playbackStatusOverrides.TryGetValue(sessionId, out var overrideEntry))
        {
            if (overrideEntry.ExpiresAt > DateTimeOffset.Now)
            {
                playbackStatus = overrideEntry.PlaybackStatus;
                return true;
            }

            _playbackStatusOverrides.Remove(sessionId);
        }

        playbackStatus = GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped;
        return false;
    }

    /// <summary>
    /// Strips the player's own name from a window title. Example: display "Player" and window
    /// "Track - Player media player" gives "Track". A title that becomes blank falls back to the
    /// display name.
    /// </summary>
    private static string CleanTransportFallbackTitle(string? windowTitle, string displayName)
    {
        if (string.IsNullOrWhiteSpace(windowTitle))
        {
            return displayName;
        }

        var title = windowTitle.Trim();
        var suffixes = new[]
        {
            " - " + displayName + " media player",
            " - " + displayName
        };

        // Both suffixes are tried in order, so after the longer one is removed the shorter one can
        // still match the rest.
        foreach (var suffix in suffixes)
        {
            if (title.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                title = title[..^suffix.Length].Trim();
            }
        }

        return string.IsNullOrWhiteSpace(title) ? displayName : title;
    }

    /// <summary>
    /// A missing thumbnail, an empty stream or any read failure gives null, which lets
    /// CreateSnapshotAsync fall back to remote artwork.
    /// </summary>
    private static async Task<byte[]?> ReadThumbnailAsync(IRandomAccessStreamReference? thumbnail)
    {
        if (thumbnail is null)
        {
            return null;
        }

        try
        {
            using var stream = await thumbnail.OpenReadAsync();
            // Math.Min keeps the length at 4,194,304 or less, so the value fits in uint.
            var length = (uint)Math.Min(stream.Size, MaxThumbnailBytes);
            if (length == 0)
            {
                return null;
            }

            var buffer = new Windows.Storage.Streams.Buffer(length);
            await stream.ReadAsync(buffer, length, InputStreamOptions.None);

            using var reader = DataReader.FromBuffer(buffer);
            // The array is sized from buffer.Length, the bytes actually read, which can be fewer
            // than requested.
            var bytes = new byte[buffer.Length];
            reader.ReadBytes(bytes);
            return bytes;
        }
        catch
        {
            return null;
        }
    }

    private void SetErrorSnapshot(string titleKey, string message)
    {
        // Starts from the empty snapshot and puts the localized title and the raw message where
        // title and artist appear, so the error is visible without a separate view.
        CurrentSnapshot = MediaSessionSnapshot.Empty with
        {
            Title = _localizationService.T(titleKey),
            Artist = message,
            ErrorMessage = message
        };
        SnapshotChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Keeps everything shown and only sets the localized message. The next refresh builds a
    /// snapshot with no message.
    /// </summary>
    private void SetCommandError(string messageKey)
    {
        CurrentSnapshot = CurrentSnapshot with
        {
            ErrorMessage = _localizationService.T(messageKey)
        };
        SnapshotChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SetCurrentSnapshot(MediaSessionSnapshot snapshot)
    {
        // Every refresh result is smoothed against the snapshot it replaces before being assigned.
        CurrentSnapshot = SnapshotForAssignment(CurrentSnapshot, snapshot);
    }

    private static MediaSessionSnapshot SnapshotForAssignment(
        MediaSessionSnapshot previous,
        MediaSessionSnapshot snapshot)
    {
        // The player-remote target gets its freeze rules; every other snapshot passes playing and
        // then non-playing smoothing.
        return IsPlayerRemoteFallbackSnapshot(snapshot)
            ? PlayerRemoteFallbackSnapshotForAssignment(previous, snapshot)
            : StabilizeTimelineForAssignment(previous, snapshot);
    }

    private static MediaSessionSnapshot PlayerRemoteFallbackSnapshotForAssignment(
        MediaSessionSnapshot previous,
        MediaSessionSnapshot snapshot)
    {
        // The frozen-playing check runs first, so a stuck Playing report becomes Paused before the
        // paused freeze or playing smoothing are considered.
        if (ShouldTreatFrozenPlayingPlayerRemoteAsPaused(previous, snapshot, DateTimeOffset.Now))
        {
            return FreezePlayerRemoteTimeline(previous, snapshot) with
            {
                PlaybackStatus = GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused
            };
        }

        if (ShouldFreezePausedPlayerRemoteTimeline(previous, snapshot))
        {
            return FreezePlayerRemoteTimeline(previous, snapshot);
        }

        return StabilizePlayingTimeline(previous, snapshot);
    }

    private static MediaSessionSnapshot FreezePlayerRemoteTimeline(
        MediaSessionSnapshot previous,
        MediaSessionSnapshot snapshot)
    {
        // Keeps the new metadata and status but the previous position, start, end and update time,
        // so the display does not move.
        return snapshot with
        {
            Position = previous.Position,
            StartTime = previous.StartTime,
            EndTime = previous.EndTime,
            TimelineLastUpdated = previous.TimelineLastUpdated
        };
    }

    private static bool ShouldFreezePausedPlayerRemoteTimeline(
        MediaSessionSnapshot previous,
        MediaSessionSnapshot snapshot)
    {
        // Two Paused reports for the same media keep the old timeline, so small remote position
        // changes while paused are ignored.
        return IsPlayerRemoteFallbackSnapshot(previous)
            && snapshot.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused
            && previous.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused
            && IsSameMedia(previous, snapshot);
    }

    private static bool ShouldTreatFrozenPlayingPlayerRemoteAsPaused(
        MediaSessionSnapshot previous,
        MediaSessionSnapshot snapshot,
        DateTimeOffset now)
    {
        // Applies only when the previous snapshot was the player-remote target, the incoming one
        // is Playing and the previous one was Playing or Paused.
        var incomingPlaying = IsPlayerRemoteFallbackSnapshot(previous)
            && snapshot.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing
            && previous.PlaybackStatus is GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing
                or GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused;

        if (!incomingPlaying || snapshot.Duration <= TimeSpan.Zero || previous.Duration <= TimeSpan.Zero)
        {
            return false;
        }

        // After Paused, positions within 1 s count as stalled. After Playing, the position must be
        // unchanged and at least 1.2 s must have passed since the last update. Example: Playing at
        // 45 s twice, 1.5 s apart, becomes Paused.
        var stablePausedAtKnownPosition = previous.PlaybackStatus is GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused
            ? IsWithinPositionTolerance(previous.Position, snapshot.Position, PlayerRemotePausedPositionTolerance)
            : snapshot.Position == previous.Position
                && now - previous.TimelineLastUpdated >= PlayerRemoteFrozenPlayingPositionThreshold;

        return stablePausedAtKnownPosition && IsSameMedia(previous, snapshot);
    }

    private static MediaSessionSnapshot StabilizeTimelineForAssignment(
        MediaSessionSnapshot previous,
        MediaSessionSnapshot snapshot)
    {
        // Playing smoothing runs first and its result then goes through non-playing smoothing.
        return StabilizeNonPlayingTimeline(previous, StabilizePlayingTimeline(previous, snapshot));
    }

    private static MediaSessionSnapshot StabilizePlayingTimeline(
        MediaSessionSnapshot previous,
        MediaSessionSnapshot snapshot)
    {
        // Applies only while both snapshots are playing the same media with known durations.
        if (!previous.IsPlaying
            || !snapshot.IsPlaying
            || previous.Duration <= TimeSpan.Zero
            || snapshot.Duration <= TimeSpan.Zero
            || !IsSameMedia(previous, snapshot))
        {
            return snapshot;
        }

        var previousPosition = previous.CurrentPosition;
        var snapshotPosition = snapshot.CurrentPosition;
        var backwardDelta = previousPosition - snapshotPosition;
        // Forward moves and backward jumps over 2 s are taken as reported; only small backward
        // jumps are replaced.
        if (backwardDelta <= TimeSpan.Zero || backwardDelta > TimelineSnapBackTolerance)
        {
            return snapshot;
        }

        // Keeps the previous extrapolated position inside the new timeline. Example: previous 30
        // s, new 29 s, end 3:00 gives 30 s with a fresh timestamp.
        var clampedPosition = ClampTimelinePosition(
            previousPosition,
            snapshot.StartTime,
            snapshot.EndTime);
        return snapshot with
        {
            Position = clampedPosition,
            TimelineLastUpdated = DateTimeOffset.Now
        };
    }

    /// <summary>
    /// Below the start returns the start. The end limits the value only when it lies after the
    /// start. Example: start 0 and end 0 leave 50 s unchanged.
    /// </summary>
    private static TimeSpan ClampTimelinePosition(
        TimeSpan value,
        TimeSpan startTime,
        TimeSpan endTime)
    {
        if (value < startTime)
        {
            return startTime;
        }

        return endTime > startTime && value > endTime ? endTime : value;
    }

    private static bool IsWithinPositionTolerance(
        TimeSpan first,
        TimeSpan second,
        TimeSpan tolerance)
    {
        // Duration() gives the absolute difference, so the order of the two positions does not
        // matter.
        return (first - second).Duration() <= tolerance;
    }

    [Conditional("DEBUG")]
    private void LogPlayerRemoteSnapshotAssignment(
        MediaSessionSnapshot previous,
        MediaSessionSnapshot incoming,
        MediaSessionSnapshot assigned)
    {
        // Returns early unless one of the three snapshots is the player-remote target; calls exist
        // only in DEBUG builds.
        if (!IsPlayerRemoteFallbackSnapshot(previous)
            && !IsPlayerRemoteFallbackSnapshot(incoming)
            && !IsPlayerRemoteFallbackSnapshot(assigned))
        {
            return;
        }

        var now = DateTimeOffset.Now;
        var frozenPaused = ShouldFreezePausedPlayerRemoteTimeline(previous, incoming);
        var frozenPlayingAsPaused = ShouldTreatFrozenPlayingPlayerRemoteAsPaused(previous, incoming, now);
    }

    [Conditional("DEBUG")]
    private void LogPlayerRemoteDiagnostic(string message)
    {
        if (string.Equals(_lastPlayerRemoteDiagnosticLogMessage, message, StringComparison.Ordinal))
        {
            return;
        }

        _lastPlayerRemoteDiagnosticLogMessage = message;
    }

    /// <summary>
    /// Formats the key fields of a snapshot on one line, with the title shortened by TrimForLog.
    /// </summary>
    private static string SnapshotSummary(MediaSessionSnapshot snapshot)
    {
        return $"Session='{snapshot.SessionId ?? "<none>"}', State={snapshot.PlaybackStatus}, " +
            $"IsPlaying={snapshot.IsPlaying}, Position={snapshot.Position:c}, Duration={snapshot.Duration:c}, " +
            $"CanPlayPause={snapshot.Controls.CanTogglePlayPause}, CanSeek={snapshot.Controls.CanSeek}, " +
            $"Title='{TrimForLog(snapshot.Title)}'";
    }

    private static string PlayerRemoteStatusSummary(PlayerRemoteStatus? status)
    {
        return status is null
            ? "<null>"
            : $"State={status.PlaybackStatus}, Position={status.Position:c}, Duration={status.Duration:c}, " +
              $"HasMedia={status.HasMedia}, CanSeek={status.CanSeek}, " +
              $"Repeat={status.RepeatMode?.ToString() ?? "null"}, Shuffle={status.IsShuffleActive?.ToString() ?? "null"}, " +
              $"Title='{TrimForLog(status.Title)}'";
    }

    /// <summary>
    /// Smooths against whatever snapshot is currently shown.
    /// </summary>
    private MediaSessionSnapshot StabilizeNonPlayingTimeline(MediaSessionSnapshot snapshot)
    {
        return StabilizeNonPlayingTimeline(CurrentSnapshot, snapshot);
    }

    private static MediaSessionSnapshot StabilizeNonPlayingTimeline(
        MediaSessionSnapshot previous,
        MediaSessionSnapshot snapshot)
    {
        // Applies when a non-playing report for the same media has lost its duration while the
        // previous one had it. Playing or already-timed snapshots pass through.
        if (snapshot.IsPlaying
            || snapshot.Duration > TimeSpan.Zero
            || previous.Duration <= TimeSpan.Zero
            || !IsSameMedia(previous, snapshot))
        {
            return snapshot;
        }

        // Rebuilds a zero-based timeline with the previous duration. Example: duration 4:00
        // before, now Paused with start 10 s and position 70 s, gives 60 s out of 4:00; a result
        // past 4:00 is capped there.
        var position = snapshot.Position > snapshot.StartTime
            ? snapshot.Position - snapshot.StartTime
            : TimeSpan.Zero;
        if (position > previous.Duration)
        {
            position = previous.Duration;
        }

        return snapshot with
        {
            Position = position,
            StartTime = TimeSpan.Zero,
            EndTime = previous.Duration,
            TimelineLastUpdated = DateTimeOffset.Now
        };
    }

    /// <summary>
    /// Exposes the static smoothing and ranking logic to tests without a running manager.
    /// </summary>
    internal static MediaSessionSnapshot StabilizeNonPlayingTimelineForTesting(
        MediaSessionSnapshot previous,
        MediaSessionSnapshot snapshot)
    {
        return StabilizeNonPlayingTimeline(previous, snapshot);
    }

    internal static MediaSessionSnapshot StabilizeSnapshotForAssignmentForTesting(
        MediaSessionSnapshot previous,
        MediaSessionSnapshot snapshot)
    {
        return SnapshotForAssignment(previous, snapshot);
    }

    internal static string? ResolveAutoSessionIdForTesting(
        IReadOnlyList<(string SessionId, GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus)> sessions,
        string? currentSessionId)
    {
        return ResolveAutoSessionId(sessions, currentSessionId);
    }

    internal static string? ResolveAutoTransportTargetIdForTesting(
        IReadOnlyList<MediaKeyTarget> transportTargets,
        PlayerRemoteStatus? playerRemoteStatus,
        string? currentSessionId = null)
    {
        return ResolveAutoSessionId(
            BuildAutoSessionStates(Array.Empty<GlobalSystemMediaTransportControlsSession>(), transportTargets, playerRemoteStatus),
            currentSessionId);
    }

    /// <summary>
    /// Same media means both have a session and equal id, title, artist and album, compared
    /// ordinally; position and status are ignored.
    /// </summary>
    private static bool IsSameMedia(MediaSessionSnapshot previous, MediaSessionSnapshot snapshot)
    {
        return previous.HasSession
            && snapshot.HasSession
            && string.Equals(previous.SessionId, snapshot.SessionId, StringComparison.Ordinal)
            && string.Equals(previous.Title, snapshot.Title, StringComparison.Ordinal)
            && string.Equals(previous.Artist, snapshot.Artist, StringComparison.Ordinal)
            && string.Equals(previous.Album, snapshot.Album, StringComparison.Ordinal);
    }

    /// <summary>
    /// Order: a preferred local override, then a reported mode (which also removes the override),
    /// then a remaining override, then the fallback. Example: override RepeatAll and reported None
    /// without preference gives None and drops the override.
    /// </summary>
    private MediaPlaybackAutoRepeatMode ResolveRepeatMode(
        string sessionId,
        MediaPlaybackAutoRepeatMode? reportedMode,
        MediaPlaybackAutoRepeatMode fallbackMode,
        bool preferLocalOverride = false)
    {
        if (preferLocalOverride && _repeatOverrides.TryGetValue(sessionId, out var overriddenMode))
        {
            return overriddenMode;
        }

        if (reportedMode is { } reported)
        {
            _repeatOverrides.Remove(sessionId);
            return reported;
        }

        return _repeatOverrides.TryGetValue(sessionId, out overriddenMode) ? overriddenMode : fallbackMode;
    }

    /// <summary>
    /// Same order as ResolveRepeatMode, but with the override passed in and nothing removed.
    /// </summary>
    internal static MediaPlaybackAutoRepeatMode ResolveRepeatModeForTesting(
        MediaPlaybackAutoRepeatMode? reportedMode,
        MediaPlaybackAutoRepeatMode fallbackMode,
        MediaPlaybackAutoRepeatMode? localOverride,
        bool preferLocalOverride)
    {
        if (preferLocalOverride && localOverride is { } preferredOverride)
        {
            return preferredOverride;
        }

        if (reportedMode is { } reported)
        {
            return reported;
        }

        return localOverride ?? fallbackMode;
    }

    /// <summary>
    /// True only when the shown snapshot is this id (case-insensitive) and is served through player
    /// remote.
    /// </summary>
    private bool PreferPlayerRemoteLocalOptionOverride(string sessionId)
        => string.Equals(CurrentSnapshot.SessionId, sessionId, StringComparison.OrdinalIgnoreCase)
           && IsPlayerRemoteSnapshot(CurrentSnapshot);

    /// <summary>
    /// Same order as ResolveRepeatMode. A null result means shuffle state is unknown, not off.
    /// </summary>
    private bool? ResolveShuffleState(
        string sessionId,
        bool? reportedState,
        bool? fallbackState,
        bool preferLocalOverride = false)
    {
        if (preferLocalOverride && _shuffleOverrides.TryGetValue(sessionId, out var overriddenState))
        {
            return overriddenState;
        }

        if (reportedState is { } reported)
        {
            _shuffleOverrides.Remove(sessionId);
            return reported;
        }

        return _shuffleOverrides.TryGetValue(sessionId, out overriddenState) ? overriddenState : fallbackState;
    }

    /// <summary>
    /// Mirrors ResolveShuffleState with the override passed in and nothing removed.
    /// </summary>
    internal static bool? ResolveShuffleStateForTesting(
        bool? reportedState,
        bool? fallbackState,
        bool? localOverride,
        bool preferLocalOverride)
    {
        if (preferLocalOverride && localOverride is { } preferredOverride)
        {
            return preferredOverride;
        }

        return reportedState is { } reported
            ? reported
            : localOverride ?? fallbackState;
    }

    /// <summary>
    /// Same order as the repeat and shuffle resolvers; a reported speed clears the stored one.
    /// </summary>
    private double ResolvePlaybackSpeed(
        string sessionId,
        double? reportedSpeed,
        double fallbackSpeed,
        bool preferLocalOverride = false)
    {
        if (preferLocalOverride && _playbackSpeedOverrides.TryGetValue(sessionId, out var overriddenSpeed))
        {
            return overriddenSpeed;
        }

        if (reportedSpeed is { } reported)
        {
            _playbackSpeedOverrides.Remove(sessionId);
            return reported;
        }

        return _playbackSpeedOverrides.TryGetValue(sessionId, out overriddenSpeed) ? overriddenSpeed : fallbackSpeed;
    }

    /// <summary>
    /// Blank ids are skipped, so a snapshot without a session id never creates an entry.
    /// </summary>
    private void SetRepeatOverride(string sessionId, MediaPlaybackAutoRepeatMode repeatMode)
    {
        if (!string.IsNullOrWhiteSpace(sessionId))
        {
            _repeatOverrides[sessionId] = repeatMode;
        }
    }

    private void SetShuffleOverride(string sessionId, bool isActive)
    {
        if (!string.IsNullOrWhiteSpace(sessionId))
        {
            _shuffleOverrides[sessionId] = isActive;
        }
    }

    private static double NormalizePlaybackSpeed(double speed)
    {
        var clampedSpeed = Math.Clamp(speed, PlaybackSpeedMinimum, PlaybackSpeedMaximum);
        // Divides by the step, rounds halves away from zero and multiplies back. Example: 2.6
        // gives 10.4 steps, so 10 steps or 2.5.
        return Math.Round(clampedSpeed / PlaybackSpeedStep, MidpointRounding.AwayFromZero) * PlaybackSpeedStep;
    }

    /// <summary>
    /// All three handlers only post a refresh; the event arguments are not read.
    /// </summary>
    private void OnCurrentSessionChanged(GlobalSystemMediaTransportControlsSessionManager sender, CurrentSessionChangedEventArgs args)
    {
        PostRefresh();
    }

    private void OnSessionsChanged(GlobalSystemMediaTransportControlsSessionManager sender, SessionsChangedEventArgs args)
    {
        PostRefresh();
    }

    private void OnSessionChanged(GlobalSystemMediaTransportControlsSession sender, object args)
    {
        PostRefresh();
    }

    /// <summary>
    /// Session events arrive on WinRT worker threads; their refresh is posted to the context the
    /// service was created on, so it never runs beside a command that writes the overrides.
    /// </summary>
    private void PostRefresh() => _eventContext.Post(_ => _ = RefreshAsync(), null);

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Not posted through _eventContext, because the language event is handled on the thread
        // that raised it.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Any id with the "external:" prefix, in any case, marks a transport target.
    /// </summary>
    private static bool IsExternalSessionId(string? sessionId)
        => sessionId?.StartsWith("external:", StringComparison.OrdinalIgnoreCase) == true;

    private static bool IsPlayerRemoteFallbackSnapshot(MediaSessionSnapshot snapshot)
        => string.Equals(snapshot.SessionId, PlayerRemoteFallbackSessionId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Requires a session plus either the player-remote target id or an app that MediaKeyService
    /// can target with commands.
    /// </summary>
    private static bool IsPlayerRemoteSnapshot(MediaSessionSnapshot snapshot)
        => snapshot.HasSession &&
            (IsPlayerRemoteFallbackSnapshot(snapshot) ||
                MediaKeyService.SupportsTargetedAppCommands(snapshot.SourceAppUserModelId, snapshot.SourceDisplayName));

    /// <summary>
    /// Returns an empty string when every value is null or whitespace.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    private static string TrimForLog(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Values up to 140 characters stay as they are; longer ones keep 137 characters plus
        // "...", which is exactly 140.
        return value.Length <= 140 ? value : value[..137] + "...";
    }

    /// <summary>
    /// Takes the part after the last '!' (unless '!' is last), removes ".exe", turns '_' and '.'
    /// into spaces and collapses runs of spaces. Example: "my_tool.exe" gives "my tool"; blank
    /// input gives the localized unknown-app label.
    /// </summary>
    private string AppDisplayName(string? appUserModelId)
    {
        if (string.IsNullOrWhiteSpace(appUserModelId))
        {
            return _localizationService.T("UnknownApp");
        }

        var value = appUserModelId;
        var exclamationIndex = value.LastIndexOf('!');
        if (exclamationIndex >= 0 && exclamationIndex < value.Length - 1)
        {
            value = value[(exclamationIndex + 1)..];
        }

        value = value.Replace(".exe", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace('_', ' ')
            .Replace('.', ' ');
        return string.Join(' ', value.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Predicted status paired with the time after which TryGetPlaybackStatusOverride ignores and
    /// removes it.
    /// </summary>
    private sealed record OptimisticPlaybackStatus(
        GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus,
        DateTimeOffset ExpiresAt);
}
