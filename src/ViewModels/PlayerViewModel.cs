/*
 * Presents the state of the selected media session, the system volume, the theme and the language
 * as bindable properties and commands for a WPF player view. Service events are moved onto the
 * application dispatcher, and then the view model copies in the new state. Each new snapshot from
 * the media service then raises change notifications for every derived property and every
 * command's CanExecute. Three dispatcher timers advance the shown position, poll the volume and
 * refresh the media sessions. The Begin/Commit method pairs for seeking, volume and speed set
 * flags that stop incoming updates from overwriting a value the user is dragging.
 */
using System.Diagnostics;
using System.IO;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using zensaRix.Audio;
using zensaRix.Models;
using zensaRix.Services;
using Windows.Media;
using Application = System.Windows.Application;
using ImageSource = System.Windows.Media.ImageSource;
using PixelFormat = System.Windows.Media.PixelFormat;
using TextBox = System.Windows.Controls.TextBox;
using Window = System.Windows.Window;

namespace zensaRix.ViewModels;

public sealed class PlayerViewModel : ObservableObject
{
    /// <summary>
    /// Session id of the fallback session. It is compared case-insensitively, and a match replaces
    /// the source name with the localized "ExternalPlayer" label. Debug view-state logging also
    /// happens only for this session.
    /// </summary>
    private const string PlayerRemoteFallbackSessionId = "external:player-remote";
    /// <summary>
    /// The speed range runs from 0.25 to 4.0 in steps of 0.25, which gives 16 reachable values. The
    /// epsilon absorbs floating-point error when the Can* properties compare against the bounds and
    /// against normal speed.
    /// </summary>
    private const double PlaybackSpeedMinimum = 0.25;
    private const double PlaybackSpeedMaximum = 4.0;
    private const double PlaybackSpeedNormal = 1.0;
    private const double PlaybackSpeedStep = 0.25;
    private const double PlaybackSpeedEpsilon = 0.001;
    private readonly MediaSessionService _mediaService;
    private readonly EndpointVolumeService _volumeService;
    private readonly ThemeService _themeService;
    private readonly LocalizationService _localizationService;
    private readonly PlayerRemoteService _playerRemoteService;
    private readonly AppSettings _settings;
    private readonly System.Windows.Threading.DispatcherTimer _positionTimer;
    private readonly System.Windows.Threading.DispatcherTimer _volumeTimer;
    private readonly System.Windows.Threading.DispatcherTimer _mediaRefreshTimer;
    /// <summary>
    /// Starts as the Empty snapshot, so every getter has a non-null snapshot before the first
    /// service update arrives.
    /// </summary>
    private MediaSessionSnapshot _snapshot = MediaSessionSnapshot.Empty;
    private ImageSource? _thumbnail;
    private double _positionSeconds;
    private double _volumePercent;
    private double _playbackSpeed = PlaybackSpeedNormal;
    /// <summary>
    /// When set, this localized status key and its format arguments take over StatusText from the
    /// snapshot's error and playback status. It stays until ClearLocalStatus runs.
    /// </summary>
    private string? _localStatusKey;
    private object[] _localStatusArgs = Array.Empty<object>();
    private bool _showRemainingTime;
    /// <summary>
    /// These three flags are set while the user drags a control. They keep snapshot, timer and
    /// volume events from overwriting the value under the pointer until the matching Commit or End
    /// call clears them.
    /// </summary>
    private bool _isSeeking;
    private bool _isChangingVolume;
    private bool _isChangingPlaybackSpeed;
    /// <summary>
    /// Holds the last debug log message, so that identical consecutive messages are dropped.
    /// </summary>
    private string? _lastPlayerRemoteViewLogMessage;

    public PlayerViewModel(
        MediaSessionService mediaService,
        EndpointVolumeService volumeService,
        ThemeService themeService,
        LocalizationService localizationService,
        PlayerRemoteService playerRemoteService)
    {
        _mediaService = mediaService;
        _volumeService = volumeService;
        _themeService = themeService;
        _localizationService = localizationService;
        _playerRemoteService = playerRemoteService;
        // Settings are loaded once here. The cached copy supplies the initial remaining-time mode.
        _settings = SettingsManager.Load();
        _showRemainingTime = _settings.ShowRemainingTime;
        // Each command's can-execute lambda reads a live property. The commands only re-query when
        // RaiseCanExecuteChanged is called, which happens in OnSnapshotChanged,
        // OnPlaybackSpeedChanged and OnVolumeChanged.
        TogglePlayPauseCommand = new AsyncRelayCommand(_mediaService.TogglePlayPauseAsync, () => CanTogglePlayPause, false);
        PreviousCommand = new AsyncRelayCommand(_mediaService.PreviousAsync, () => CanPrevious, false);
        NextCommand = new AsyncRelayCommand(_mediaService.NextAsync, () => CanNext, false);
        CycleRepeatCommand = new AsyncRelayCommand(CycleRepeatModeAsync, () => CanRepeat, false);
        ToggleShuffleCommand = new AsyncRelayCommand(ToggleShuffleAsync, () => CanShuffle, false);
        RefreshCommand = new AsyncRelayCommand(_mediaService.RefreshAsync, null, false);
        ToggleMuteCommand = new AsyncRelayCommand(ToggleMuteAsync, () => IsVolumeAvailable, false);
        DecreasePlaybackSpeedCommand = new AsyncRelayCommand(DecreasePlaybackSpeedAsync, () => CanDecreasePlaybackSpeed, true);
        ResetPlaybackSpeedCommand = new AsyncRelayCommand(ResetPlaybackSpeedAsync, () => CanResetPlaybackSpeed, true);
        IncreasePlaybackSpeedCommand = new AsyncRelayCommand(IncreasePlaybackSpeedAsync, () => CanIncreasePlaybackSpeed, true);

        _mediaService.SnapshotChanged += OnMediaSnapshotChanged;
        _mediaService.SessionsChanged += OnMediaSessionsChanged;
        _volumeService.VolumeChanged += OnVolumeChanged;
        _themeService.ThemeChanged += OnThemeChanged;
        _localizationService.LanguageChanged += OnLanguageChanged;

        // Ticks once per second. While playing, it moves the shown position forward between
        // snapshots.
        _positionTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _positionTimer.Tick += OnPositionTimerTick;
        _positionTimer.Start();

        // Polls the endpoint volume every two seconds, so that changes made outside the app show
        // up.
        _volumeTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        _volumeTimer.Tick += OnVolumeTimerTick;
        _volumeTimer.Start();

        // Asks the media service to refresh every 1.5 seconds. Any new snapshot or session list
        // then comes back through the service events.
        _mediaRefreshTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(1500)
        };
        _mediaRefreshTimer.Tick += OnMediaRefreshTimerTick;
        _mediaRefreshTimer.Start();
    }

    /// <summary>
    /// Cleared and refilled from the service on each SessionsChanged event, so it always mirrors
    /// the service's current list.
    /// </summary>
    public ObservableCollection<MediaSessionInfo> Sessions { get; } = new();

    public AsyncRelayCommand TogglePlayPauseCommand { get; }

    public AsyncRelayCommand PreviousCommand { get; }

    public AsyncRelayCommand NextCommand { get; }

    public AsyncRelayCommand CycleRepeatCommand { get; }

    public AsyncRelayCommand ToggleShuffleCommand { get; }

    public AsyncRelayCommand RefreshCommand { get; }

    public AsyncRelayCommand ToggleMuteCommand { get; }

    public AsyncRelayCommand DecreasePlaybackSpeedCommand { get; }

    public AsyncRelayCommand ResetPlaybackSpeedCommand { get; }

    public AsyncRelayCommand IncreasePlaybackSpeedCommand { get; }

    public string? SelectedSessionId => _mediaService.SelectedSessionId;

    public MediaSessionSnapshot Snapshot
    {
        get => _snapshot;
        // OnSnapshotChanged runs only when SetProperty reports a new value. Assigning the same
        // snapshot again raises nothing.
        private set
        {
            if (SetProperty(ref _snapshot, value))
            {
                OnSnapshotChanged();
            }
        }
    }

    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        private set => SetProperty(ref _thumbnail, value);
    }

    public string Title => Snapshot.Title;

    /// <summary>
    /// Blank metadata gives a null tooltip instead of an empty string. Artist and Album below
    /// follow the same rule.
    /// </summary>
    public string? TitleToolTip => NonEmptyToolTip(Title);

    public string Artist => Snapshot.Artist;

    public string? ArtistToolTip => NonEmptyToolTip(Artist);

    public string Album => Snapshot.Album;

    public string? AlbumToolTip => NonEmptyToolTip(Album);

    public string SourceDisplayName => string.Equals(Snapshot.SessionId, PlayerRemoteFallbackSessionId, StringComparison.OrdinalIgnoreCase)
        ? _localizationService.T("ExternalPlayer")
        : Snapshot.SourceDisplayName;

    public string TooltipText
    {
        get
        {
            if (!Snapshot.HasSession)
            {
                return _localizationService.T("NoActiveMediaSession");
            }

            // Gives "Title - Artist" when an artist is present, or just the title otherwise. For
            // example, Title "Song" and Artist "Band" give "Song - Band".
            return Title + (string.IsNullOrWhiteSpace(Artist) ? string.Empty : " - ") + Artist;
        }
    }

    /// <summary>
    /// Priority order: a local status set by this view model wins, then the snapshot's error
    /// message, then the localized name of the playback status.
    /// </summary>
    public string StatusText => _localStatusKey is null
        ? Snapshot.ErrorMessage ?? _localizationService.PlaybackStatusName(Snapshot.PlaybackStatus)
        : _localizationService.Format(_localStatusKey, _localStatusArgs);

    public bool HasSession => Snapshot.HasSession;

    public bool IsPlaying => Snapshot.IsPlaying;

    public bool CanTogglePlayPause => HasSession;

    public bool CanPrevious => HasSession && Snapshot.Controls.CanPrevious;

    public bool CanNext => HasSession && Snapshot.Controls.CanNext;

    /// <summary>
    /// Seeking also needs a positive duration, because a zero timeline leaves the slider no range
    /// to map onto.
    /// </summary>
    public bool CanSeek => HasSession && Snapshot.Controls.CanSeek && DurationSeconds > 0;

    public string SeekToolTip
    {
        get
        {
            if (!HasSession)
            {
                return _localizationService.T("NoActiveMediaSession");
            }

            if (CanSeek)
            {
                return PositionText;
            }

            // Tells apart the two reasons seeking is off: no timeline at all, or a session that
            // refuses seeks.
            return DurationSeconds <= 0
                ? _localizationService.T("NoTimelineAvailable")
                : _localizationService.T("SeekingUnsupported");
        }
    }

    public bool CanRepeat => HasSession && Snapshot.Controls.CanRepeat;

    public bool CanShuffle => HasSession && Snapshot.Controls.CanShuffle;

    public bool CanChangePlaybackSpeed => HasSession && Snapshot.Controls.CanChangePlaybackSpeed;

    public bool IsVolumeAvailable => _volumeService.IsAvailable;

    public bool IsMuted => _volumeService.IsMuted;

    /// <summary>
    /// Negative durations reported by a session are treated as zero.
    /// </summary>
    public double DurationSeconds => Math.Max(0, Snapshot.Duration.TotalSeconds);

    public double PositionSeconds
    {
        get => _positionSeconds;
        set
        {
            // The value is clamped to the current duration. With no timeline the position is
            // forced to 0. Position-based texts are notified only when the clamped value actually
            // changes.
            if (SetProperty(ref _positionSeconds, Math.Clamp(value, 0, Math.Max(0, DurationSeconds))))
            {
                OnPropertyChanged(nameof(PositionText));
                OnPropertyChanged(nameof(DurationText));
                OnPropertyChanged(nameof(SeekToolTip));
            }
        }
    }

    public double VolumePercent
    {
        get => _volumePercent;
        private set
        {
            // Clamped to 0–100 before storing. Only the tooltip depends on it here.
            if (SetProperty(ref _volumePercent, Math.Clamp(value, 0, 100)))
            {
                OnPropertyChanged(nameof(VolumeToolTip));
            }
        }
    }

    public double PlaybackSpeed
    {
        get => _playbackSpeed;
        private set
        {
            // Clamped but not rounded here. Rounding to the step happens in
            // CommitPlaybackSpeedAsync.
            if (SetProperty(ref _playbackSpeed, ClampPlaybackSpeed(value)))
            {
                OnPlaybackSpeedChanged();
            }
        }
    }

    /// <summary>
    /// The epsilon turns the bound checks into "clearly above 0.25" and "clearly below 4.0".
    /// Decrease is disabled at 0.25, and 1.0005 still counts as normal speed for Reset.
    /// </summary>
    public bool CanDecreasePlaybackSpeed => CanChangePlaybackSpeed && PlaybackSpeed > PlaybackSpeedMinimum + PlaybackSpeedEpsilon;

    public bool CanResetPlaybackSpeed => CanChangePlaybackSpeed && Math.Abs(PlaybackSpeed - PlaybackSpeedNormal) > PlaybackSpeedEpsilon;

    public bool CanIncreasePlaybackSpeed => CanChangePlaybackSpeed && PlaybackSpeed < PlaybackSpeedMaximum - PlaybackSpeedEpsilon;

    /// <summary>
    /// Shows 1.0 when the session cannot change speed, whatever value the snapshot or the last
    /// commit left behind.
    /// </summary>
    public double DisplayPlaybackSpeed => CanChangePlaybackSpeed ? PlaybackSpeed : PlaybackSpeedNormal;

    public string PositionText => FormatTime(TimeSpan.FromSeconds(PositionSeconds));

    public string DurationText => FormatDurationText(Snapshot.Duration, PositionSeconds, ShowRemainingTime);

    /// <summary>
    /// The tooltip names the mode that a click switches to, not the mode currently shown.
    /// </summary>
    public string DurationToolTip => _localizationService.T(ShowRemainingTime ? "ShowDuration" : "ShowRemainingTime");

    public bool ShowRemainingTime
    {
        get => _showRemainingTime;
        private set
        {
            if (SetProperty(ref _showRemainingTime, value))
            {
                // A freshly loaded copy is saved with only this field changed, and the cached
                // _settings gets the same value so both stay in step.
                var settings = SettingsManager.Load();
                settings.ShowRemainingTime = value;
                _settings.ShowRemainingTime = value;
                SettingsManager.Save(settings);
                OnPropertyChanged(nameof(DurationText));
                OnPropertyChanged(nameof(DurationToolTip));
            }
        }
    }

    /// <summary>
    /// Falls back to the "unavailable" text instead of a percentage when no volume endpoint exists.
    /// </summary>
    public string VolumeToolTip => IsVolumeAvailable ? FormatPercent(VolumePercent) : _localizationService.T("VolumeUnavailable");

    public string PlaybackSpeedToolTip
    {
        get
        {
            if (!HasSession)
            {
                return _localizationService.T("NoActiveMediaSession");
            }

            return CanChangePlaybackSpeed
                ? FormatPlaybackSpeed(DisplayPlaybackSpeed)
                : _localizationService.T("PlaybackSpeedUnsupported");
        }
    }

    public string RepeatText => _localizationService.RepeatModeName(Snapshot.RepeatMode);

    public string RepeatToolTip
    {
        get
        {
            if (!HasSession)
            {
                return _localizationService.T("NoActiveMediaSession");
            }

            return CanRepeat
                ? _localizationService.Format("RepeatFormat", RepeatText)
                : _localizationService.T("RepeatUnavailable");
        }
    }

    public bool IsRepeatNone => Snapshot.RepeatMode == MediaPlaybackAutoRepeatMode.None;

    public bool IsRepeatTrack => Snapshot.RepeatMode == MediaPlaybackAutoRepeatMode.Track;

    public bool IsRepeatList => Snapshot.RepeatMode == MediaPlaybackAutoRepeatMode.List;

    /// <summary>
    /// Shuffle state is a nullable flag, and anything other than true, null included, reads as off.
    /// </summary>
    public string ShuffleText => _localizationService.T(Snapshot.IsShuffleActive == true ? "ShuffleOn" : "ShuffleOff");

    public bool IsShuffleActive => Snapshot.IsShuffleActive == true;

    public AppTheme SelectedTheme
    {
        get => _themeService.SelectedTheme;
        set
        {
            // Returning early on an equal value skips both the service write and the
            // notifications.
            if (_themeService.SelectedTheme == value)
            {
                return;
            }

            _themeService.SelectedTheme = value;
            OnPropertyChanged(nameof(SelectedTheme));
            OnPropertyChanged(nameof(EffectiveTheme));
        }
    }

    public EffectiveTheme EffectiveTheme => _themeService.EffectiveTheme;

    public string SelectedLanguage
    {
        get => _localizationService.SelectedLanguage;
        set
        {
            // Language codes are compared case-insensitively, so "EN" and "en" count as no change.
            if (string.Equals(_localizationService.SelectedLanguage, value, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _localizationService.SelectedLanguage = value;
            OnPropertyChanged(nameof(SelectedLanguage));
        }
    }

    public string CloseText => _localizationService.T("Close");

    public string PreviousText => _localizationService.T("Previous");

    public string PlayPauseText => _localizationService.T("PlayPause");

    public string NextText => _localizationService.T("Next");

    public string ShuffleToolTip
    {
        get
        {
            if (!HasSession)
            {
                return _localizationService.T("NoActiveMediaSession");
            }

            return CanShuffle ? _localizationService.T("Shuffle") : _localizationService.T("ShuffleUnavailable");
        }
    }

    public string VolumeLabel => _localizationService.T("Volume");

    public string MuteToolTip => IsVolumeAvailable
        ? _localizationService.T(IsMuted ? "Unmute" : "Mute")
        : VolumeToolTip;

    public string SpeedLabel => _localizationService.T("Speed");

    public string DecreaseSpeedToolTip => CanChangePlaybackSpeed
        ? _localizationService.T("DecreaseSpeed")
        : PlaybackSpeedToolTip;

    public string ResetSpeedToolTip => CanChangePlaybackSpeed
        ? _localizationService.T("ResetSpeed")
        : PlaybackSpeedToolTip;

    public string IncreaseSpeedToolTip => CanChangePlaybackSpeed
        ? _localizationService.T("IncreaseSpeed")
        : PlaybackSpeedToolTip;

    public string PlayerRemoteEndpointText => _playerRemoteService.EndpointText;

    /// <summary>
    /// Shows a localized "NotSet" when no process name is configured.
    /// PlayerRemoteProcessNameEditText gives the raw, possibly blank, value for editing.
    /// </summary>
    public string PlayerRemoteProcessNameText => string.IsNullOrWhiteSpace(_playerRemoteService.ProcessName)
        ? _localizationService.T("NotSet")
        : _playerRemoteService.ProcessName;

    public string PlayerRemoteProcessNameEditText => _playerRemoteService.ProcessName;

    public TransportCommandMode TransportCommandMode
    {
        get => _mediaService.TransportCommandMode;
        set
        {
            if (_mediaService.TransportCommandMode == value)
            {
                return;
            }

            _mediaService.TransportCommandMode = value;
            OnPropertyChanged(nameof(TransportCommandMode));
        }
    }

    /// <summary>
    /// The media service is initialized first. Only then is the volume read once, to seed the
    /// slider before the two-second poll takes over.
    /// </summary>
    public async Task InitializeAsync()
    {
        await _mediaService.InitializeAsync();
        _volumeService.Refresh();
        VolumePercent = _volumeService.VolumePercent;
    }

    /// <summary>
    /// A leftover error message from the previous session is cleared before switching.
    /// </summary>
    public void SelectSession(string? sessionId)
    {
        ClearLocalStatus();
        _mediaService.SelectSession(sessionId);
        OnPropertyChanged(nameof(SelectedSessionId));
    }

    public void ToggleDurationDisplayMode()
    {
        ShowRemainingTime = !ShowRemainingTime;
    }

    /// <summary>
    /// On rejection, the endpoint text is not re-notified and the method returns false with a
    /// status message. On success, a refresh starts without awaiting, so the new endpoint is used
    /// soon.
    /// </summary>
    public bool SetPlayerRemoteEndpoint(string value)
    {
        if (!_playerRemoteService.TrySetEndpoint(value))
        {
            SetLocalStatus("InvalidPlayerRemoteEndpoint");
            return false;
        }

        OnPropertyChanged(nameof(PlayerRemoteEndpointText));
        ClearLocalStatus();
        _ = _mediaService.RefreshAsync();

        return true;
    }

    /// <summary>
    /// Works like SetPlayerRemoteEndpoint but for the process name, and it re-notifies the display
    /// text, which may switch away from "NotSet".
    /// </summary>
    public bool SetPlayerRemoteProcessName(string value)
    {
        if (!_playerRemoteService.TrySetProcessName(value))
        {
            SetLocalStatus("InvalidPlayerRemoteProcessName");
            return false;
        }

        OnPropertyChanged(nameof(PlayerRemoteProcessNameText));
        ClearLocalStatus();
        _ = _mediaService.RefreshAsync();

        return true;
    }

    /// <summary>
    /// From now until CommitSeekAsync, the timer and incoming snapshots leave PositionSeconds
    /// alone, so the slider stays where the user holds it.
    /// </summary>
    public void BeginSeek() => _isSeeking = true;

    /// <summary>
    /// The flag is cleared and the UI position is set before the capability check. The slider
    /// therefore keeps the chosen spot even when the seek is refused.
    /// </summary>
    public async Task CommitSeekAsync(double seconds)
    {
        _isSeeking = false;
        PositionSeconds = seconds;
        LogPlayerRemoteViewState($"PlayerViewModel commit seek requested: target={seconds:F2}s.");

        if (!CanSeek)
        {
            SetLocalStatus("SeekingUnsupported");
            AppLog.Info("Seek command ignored because active session reports it is unsupported or has no timeline.");
            return;
        }

        ClearLocalStatus();
        // Slider positions are relative to the snapshot's start time, so the start time is added
        // back. A StartTime of 10 s with a slider at 30 s requests a seek to 40 s.
        await _mediaService.SeekAsync(Snapshot.StartTime + TimeSpan.FromSeconds(seconds));
    }

    public void BeginPlaybackSpeedChange() => _isChangingPlaybackSpeed = true;

    public void BeginVolumeChange() => _isChangingVolume = true;

    public void EndVolumeChange() => _isChangingVolume = false;

    /// <summary>
    /// The speed is clamped and then snapped to the 0.25 step. For example, 1.1 becomes 1.1/0.25 =
    /// 4.4, which rounds to 4 and gives 1.0. The value 1.125 gives 4.5, which rounds away from zero
    /// to 5 and gives 1.25. The value 5.0 clamps to 4.0.
    /// </summary>
    public async Task CommitPlaybackSpeedAsync(double speed)
    {
        var roundedSpeed = RoundPlaybackSpeed(ClampPlaybackSpeed(speed));
        _isChangingPlaybackSpeed = false;

        if (!CanChangePlaybackSpeed)
        {
            // When the session cannot change speed, the UI reverts to the snapshot's own speed
            // instead of keeping the dragged value.
            PlaybackSpeed = Snapshot.PlaybackSpeed;
            SetLocalStatus("PlaybackSpeedUnsupported");
            AppLog.Info("Playback-speed command ignored because active session reports it is unsupported.");
            return;
        }

        PlaybackSpeed = roundedSpeed;
        ClearLocalStatus();
        await _mediaService.SetPlaybackSpeedAsync(roundedSpeed);
    }

    /// <summary>
    /// The button paths move one step from the current speed. Clamping and rounding are idempotent,
    /// so doing them again inside CommitPlaybackSpeedAsync changes nothing.
    /// </summary>
    private Task DecreasePlaybackSpeedAsync() => CommitPlaybackSpeedFromButtonAsync(PlaybackSpeed - PlaybackSpeedStep);

    private Task ResetPlaybackSpeedAsync() => CommitPlaybackSpeedFromButtonAsync(PlaybackSpeedNormal);

    private Task IncreasePlaybackSpeedAsync() => CommitPlaybackSpeedFromButtonAsync(PlaybackSpeed + PlaybackSpeedStep);

    private Task CommitPlaybackSpeedFromButtonAsync(double speed)
        => CommitPlaybackSpeedAsync(RoundPlaybackSpeed(ClampPlaybackSpeed(speed)));

    /// <summary>
    /// The UI value is clamped by the setter, while the service receives the percent exactly as
    /// passed in.
    /// </summary>
    public void SetVolumePercent(double percent)
    {
        VolumePercent = percent;
        _volumeService.SetVolumePercent(percent);
    }

    /// <summary>
    /// Clears the drag flag first, so later VolumeChanged events may update the slider again.
    /// </summary>
    public void CommitVolumeChange(double percent)
    {
        _isChangingVolume = false;
        SetVolumePercent(percent);
    }

    public void ReportUnsupportedCommand(string commandName)
    {
        SetLocalStatus("UnsupportedCommandFormat", commandName);
        AppLog.Info($"{commandName} command ignored because active session reports it is unsupported.");
    }

    /// <summary>
    /// Moves to whichever repeat mode RepeatModeHelper.Next returns for the current snapshot mode.
    /// </summary>
    private Task CycleRepeatModeAsync()
        => SetRepeatModeAsync(RepeatModeHelper.Next(Snapshot.RepeatMode));

    public async Task SetRepeatModeAsync(MediaPlaybackAutoRepeatMode repeatMode)
    {
        if (!CanRepeat)
        {
            SetLocalStatus("RepeatUnsupported");
            return;
        }

        ClearLocalStatus();
        await _mediaService.SetRepeatModeAsync(repeatMode);
    }

    /// <summary>
    /// The target is the opposite of the current state, and an unknown (null) state counts as off,
    /// so it turns shuffle on.
    /// </summary>
    private async Task ToggleShuffleAsync()
    {
        if (!CanShuffle)
        {
            SetLocalStatus("ShuffleUnsupported");
            return;
        }

        ClearLocalStatus();
        await _mediaService.SetShuffleAsync(!IsShuffleActive);
    }

    /// <summary>
    /// Nothing is notified here. The mute properties refresh when the volume service raises
    /// VolumeChanged.
    /// </summary>
    private Task ToggleMuteAsync()
    {
        _volumeService.ToggleMute();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each new snapshot clears any local status first, so a stale message such as
    /// "SeekingUnsupported" does not outlive the state it described.
    /// </summary>
    private void OnMediaSnapshotChanged(object? sender, EventArgs e)
    {
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            ClearLocalStatus();
            Snapshot = _mediaService.CurrentSnapshot;
        });
    }

    private void OnMediaSessionsChanged(object? sender, EventArgs e)
    {
        // The whole list is rebuilt on the dispatcher, because the bound ObservableCollection must
        // be changed on the UI thread.
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            Sessions.Clear();
            foreach (var session in _mediaService.Sessions)
            {
                Sessions.Add(session);
            }

            OnPropertyChanged(nameof(Sessions));
        });
    }

    private void OnVolumeChanged(object? sender, EventArgs e)
    {
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // While the user drags the volume slider, incoming values are ignored. Mute state,
            // availability and tooltips are still refreshed.
            if (!_isChangingVolume)
            {
                VolumePercent = _volumeService.VolumePercent;
            }

            OnPropertyChanged(nameof(IsMuted));
            OnPropertyChanged(nameof(MuteToolTip));
            OnPropertyChanged(nameof(IsVolumeAvailable));
            OnPropertyChanged(nameof(VolumeToolTip));
            ToggleMuteCommand.RaiseCanExecuteChanged();
        });
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            OnPropertyChanged(nameof(SelectedTheme));
            OnPropertyChanged(nameof(EffectiveTheme));
        });
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        Application.Current.Dispatcher.BeginInvoke(OnLocalizedStringsChanged);
    }

    /// <summary>
    /// Nothing advances while the user is seeking or playback is not running. Otherwise the
    /// position is recomputed from the snapshot, not incremented, so each tick cannot drift away
    /// from the snapshot.
    /// </summary>
    private void OnPositionTimerTick(object? sender, EventArgs e)
    {
        if (_isSeeking || !Snapshot.IsPlaying)
        {
            return;
        }

        var oldPositionSeconds = PositionSeconds;
        PositionSeconds = CurrentRelativePositionSeconds();
        LogPlayerRemoteViewState(
            $"PlayerViewModel local position tick: oldUi={oldPositionSeconds:F2}s, newUi={PositionSeconds:F2}s, " +
            SnapshotSummary());
        OnPropertyChanged(nameof(PositionText));
    }

    private void OnVolumeTimerTick(object? sender, EventArgs e)
    {
        // Skips polling when no endpoint is available, and the next VolumeChanged event can bring
        // availability back.
        if (IsVolumeAvailable)
        {
            _volumeService.Refresh();
        }
    }

    private void OnMediaRefreshTimerTick(object? sender, EventArgs e)
    {
        // The refresh is started without awaiting. Results arrive through SnapshotChanged and
        // SessionsChanged.
        _ = _mediaService.RefreshAsync();
    }

    /// <summary>
    /// The thumbnail is decoded again on every snapshot change. Position and speed are taken from
    /// the snapshot unless the user is dragging them. Then every derived property and every command
    /// re-query is raised, because any snapshot field may have changed.
    /// </summary>
    private void OnSnapshotChanged()
    {
        Thumbnail = CreateThumbnail(Snapshot.ThumbnailBytes);

        if (!_isSeeking)
        {
            PositionSeconds = CurrentRelativePositionSeconds();
        }

        if (!_isChangingPlaybackSpeed)
        {
            PlaybackSpeed = Snapshot.PlaybackSpeed;
        }

        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(TitleToolTip));
        OnPropertyChanged(nameof(Artist));
        OnPropertyChanged(nameof(ArtistToolTip));
        OnPropertyChanged(nameof(Album));
        OnPropertyChanged(nameof(AlbumToolTip));
        OnPropertyChanged(nameof(SourceDisplayName));
        OnPropertyChanged(nameof(TooltipText));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(HasSession));
        OnPropertyChanged(nameof(IsPlaying));
        OnPropertyChanged(nameof(CanTogglePlayPause));
        OnPropertyChanged(nameof(CanPrevious));
        OnPropertyChanged(nameof(CanNext));
        OnPropertyChanged(nameof(CanSeek));
        OnPropertyChanged(nameof(SeekToolTip));
        OnPropertyChanged(nameof(CanRepeat));
        OnPropertyChanged(nameof(CanShuffle));
        OnPropertyChanged(nameof(CanChangePlaybackSpeed));
        OnPropertyChanged(nameof(CanDecreasePlaybackSpeed));
        OnPropertyChanged(nameof(CanResetPlaybackSpeed));
        OnPropertyChanged(nameof(CanIncreasePlaybackSpeed));
        OnPropertyChanged(nameof(DisplayPlaybackSpeed));
        OnPropertyChanged(nameof(PlaybackSpeedToolTip));
        OnPropertyChanged(nameof(DecreaseSpeedToolTip));
        OnPropertyChanged(nameof(ResetSpeedToolTip));
        OnPropertyChanged(nameof(IncreaseSpeedToolTip));
        OnPropertyChanged(nameof(DurationSeconds));
        OnPropertyChanged(nameof(PositionText));
        OnPropertyChanged(nameof(DurationText));
        OnPropertyChanged(nameof(DurationToolTip));
        OnPropertyChanged(nameof(RepeatText));
        OnPropertyChanged(nameof(RepeatToolTip));
        OnPropertyChanged(nameof(IsRepeatNone));
        OnPropertyChanged(nameof(IsRepeatTrack));
        OnPropertyChanged(nameof(IsRepeatList));
        OnPropertyChanged(nameof(ShuffleText));
        OnPropertyChanged(nameof(ShuffleToolTip));
        OnPropertyChanged(nameof(IsShuffleActive));
        OnPropertyChanged(nameof(SelectedSessionId));
        TogglePlayPauseCommand.RaiseCanExecuteChanged();
        PreviousCommand.RaiseCanExecuteChanged();
        NextCommand.RaiseCanExecuteChanged();
        CycleRepeatCommand.RaiseCanExecuteChanged();
        ToggleShuffleCommand.RaiseCanExecuteChanged();
        ToggleMuteCommand.RaiseCanExecuteChanged();
        DecreasePlaybackSpeedCommand.RaiseCanExecuteChanged();
        ResetPlaybackSpeedCommand.RaiseCanExecuteChanged();
        IncreasePlaybackSpeedCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Raised only for the values that depend on speed. The commands are re-queried so the step
    /// buttons disable at 0.25 and 4.0.
    /// </summary>
    private void OnPlaybackSpeedChanged()
    {
        OnPropertyChanged(nameof(CanDecreasePlaybackSpeed));
        OnPropertyChanged(nameof(CanResetPlaybackSpeed));
        OnPropertyChanged(nameof(CanIncreasePlaybackSpeed));
        OnPropertyChanged(nameof(DisplayPlaybackSpeed));
        OnPropertyChanged(nameof(PlaybackSpeedToolTip));
        OnPropertyChanged(nameof(DecreaseSpeedToolTip));
        OnPropertyChanged(nameof(ResetSpeedToolTip));
        OnPropertyChanged(nameof(IncreaseSpeedToolTip));
        DecreasePlaybackSpeedCommand.RaiseCanExecuteChanged();
        ResetPlaybackSpeedCommand.RaiseCanExecuteChanged();
        IncreasePlaybackSpeedCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// A language switch re-raises every string that comes from the localization service. This
    /// includes StatusText, whose local key is formatted again in the new language.
    /// </summary>
    private void OnLocalizedStringsChanged()
    {
        OnPropertyChanged(nameof(SelectedLanguage));
        OnPropertyChanged(nameof(SourceDisplayName));
        OnPropertyChanged(nameof(TooltipText));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(SeekToolTip));
        OnPropertyChanged(nameof(DurationToolTip));
        OnPropertyChanged(nameof(RepeatText));
        OnPropertyChanged(nameof(RepeatToolTip));
        OnPropertyChanged(nameof(ShuffleText));
        OnPropertyChanged(nameof(CloseText));
        OnPropertyChanged(nameof(PreviousText));
        OnPropertyChanged(nameof(PlayPauseText));
        OnPropertyChanged(nameof(NextText));
        OnPropertyChanged(nameof(ShuffleToolTip));
        OnPropertyChanged(nameof(VolumeLabel));
        OnPropertyChanged(nameof(MuteToolTip));
        OnPropertyChanged(nameof(VolumeToolTip));
        OnPropertyChanged(nameof(SpeedLabel));
        OnPropertyChanged(nameof(PlaybackSpeedToolTip));
        OnPropertyChanged(nameof(DecreaseSpeedToolTip));
        OnPropertyChanged(nameof(ResetSpeedToolTip));
        OnPropertyChanged(nameof(IncreaseSpeedToolTip));
        OnPropertyChanged(nameof(PlayerRemoteProcessNameText));
    }

    /// <summary>
    /// Exposes the private duration formatter unchanged, so tests can check both display modes
    /// without building the view model.
    /// </summary>
    internal static string FormatDurationTextForTesting(TimeSpan duration, double positionSeconds, bool showRemainingTime)
        => FormatDurationText(duration, positionSeconds, showRemainingTime);

    private static double ClampPlaybackSpeed(double speed) => Math.Clamp(speed, PlaybackSpeedMinimum, PlaybackSpeedMaximum);

    /// <summary>
    /// Snaps to the nearest multiple of 0.25, with halves going away from zero. For example, 2.375
    /// gives 9.5, which rounds to 10 and yields 2.5.
    /// </summary>
    private static double RoundPlaybackSpeed(double speed)
        => Math.Round(speed / PlaybackSpeedStep, MidpointRounding.AwayFromZero) * PlaybackSpeedStep;

    /// <summary>
    /// Only the key and arguments are stored, not a formatted string, so StatusText can format them
    /// again after a language change.
    /// </summary>
    private void SetLocalStatus(string key, params object[] args)
    {
        _localStatusKey = key;
        _localStatusArgs = args;
        OnPropertyChanged(nameof(StatusText));
    }

    private void ClearLocalStatus()
    {
        // Returning early when nothing is set avoids a StatusText notification on every snapshot.
        if (_localStatusKey is null)
        {
            return;
        }

        _localStatusKey = null;
        _localStatusArgs = Array.Empty<object>();
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>
    /// Because of the Conditional attribute, calls to this method and the evaluation of their
    /// interpolated arguments are left out of non-DEBUG builds. The body only records messages for
    /// the fallback session and skips exact repeats.
    /// </summary>
    [Conditional("DEBUG")]
    private void LogPlayerRemoteViewState(string message)
    {
        if (!string.Equals(Snapshot.SessionId, PlayerRemoteFallbackSessionId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (string.Equals(_lastPlayerRemoteViewLogMessage, message, StringComparison.Ordinal))
        {
            return;
        }

        _lastPlayerRemoteViewLogMessage = message;
    }

    /// <summary>
    /// A one-line description of the snapshot for debug logging. Times use the constant ("c")
    /// TimeSpan format, and the title is shortened.
    /// </summary>
    private string SnapshotSummary()
        => $"State={Snapshot.PlaybackStatus}, IsPlaying={Snapshot.IsPlaying}, " +
           $"SnapshotPosition={Snapshot.Position:c}, SnapshotDuration={Snapshot.Duration:c}, " +
           $"CanPlayPause={CanTogglePlayPause}, CanSeek={CanSeek}, Title='{TrimForLog(Snapshot.Title)}'";

    private static string TrimForLog(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Long values are cut to 137 characters plus "...", so the result never exceeds 140. A
        // 200-character title becomes 140 characters.
        return value.Length <= 140 ? value : value[..137] + "...";
    }

    private static string? NonEmptyToolTip(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    private static ImageSource? CreateThumbnail(byte[]? bytes)
    {
        // A missing or empty image array gives no thumbnail instead of a decode attempt.
        if (bytes is null || bytes.Length == 0)
        {
            return null;
        }

        try
        {
            using var stream = new MemoryStream(bytes);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes fully during EndInit, so the stream can be disposed when the using
            // scope ends. Decoding at width 192 keeps memory small, and Freeze makes the bitmap
            // read-only and usable from other threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.DecodePixelWidth = 192;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex)
        {
            // A corrupt image is logged and shows no thumbnail instead of failing the whole
            // snapshot update.
            AppLog.Error(ex, "Decoding media thumbnail failed.");
            return null;
        }
    }

    private double CurrentRelativePositionSeconds()
    {
        // The position is measured from the session's start time and floored at 0, matching the
        // slider's relative range.
        return Math.Max(0, (Snapshot.CurrentPosition - Snapshot.StartTime).TotalSeconds);
    }

    private static string FormatTime(TimeSpan time)
    {
        // Negative times display as 00:00.
        if (time < TimeSpan.Zero)
        {
            time = TimeSpan.Zero;
        }

        // Hours appear only when they are present. For example, 3725 s becomes "1:02:05" and 125 s
        // becomes "02:05". Total hours past 24 are kept because TotalHours is used, not Hours.
        return time.TotalHours >= 1
            ? $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}"
            : $"{time.Minutes:00}:{time.Seconds:00}";
    }

    private static string FormatDurationText(TimeSpan duration, double positionSeconds, bool showRemainingTime)
    {
        if (!showRemainingTime)
        {
            return FormatTime(duration);
        }

        // Remaining time is the duration minus the position, with the position floored at 0. A
        // 4:00 track at 90 s shows "-02:30", and a position past the end shows "-00:00".
        var remaining = duration - TimeSpan.FromSeconds(Math.Max(0, positionSeconds));
        return "-" + FormatTime(remaining);
    }

    /// <summary>
    /// Clamped and rounded to a whole number, so 42.6 shows as "43%".
    /// </summary>
    private static string FormatPercent(double percent) => $"{Math.Round(Math.Clamp(percent, 0, 100)):0}%";

    private static string FormatPlaybackSpeed(double speed)
        => $"{Math.Clamp(speed, PlaybackSpeedMinimum, PlaybackSpeedMaximum):0.00}x";
}
