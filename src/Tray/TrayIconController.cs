/*
 * Shows up to five Windows notification-area icons for media control (previous, play/pause, next,
 * repeat, now playing) and one shared right-click menu, all driven by a PlayerViewModel.
 * Initialize builds the menu first, then the icons, subscribes to view-model, theme and language
 * changes, and paints the icons once. Each of those change events funnels into UpdateIcons, which
 * picks a themed icon from a cache, sets the tooltip and decides visibility from the view model's
 * capabilities and the per-button settings. The menu is rebuilt every time it opens, so checks and
 * enabled states come from current state rather than from when it was built. Dispose unsubscribes
 * everything and then releases the icons, the menu and the cached images.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Windows.Media;
using zensaRix.Models;
using zensaRix.Services;
using zensaRix.ViewModels;
using zensaRix.Views;
using WinForms = System.Windows.Forms;

namespace zensaRix.Tray;

public sealed class TrayIconController : IDisposable
{
    /// <summary>
    /// Session id that marks the external player fallback; compared case-insensitively both for
    /// menu labels and for debug tray logging.
    /// </summary>
    private const string PlayerRemoteFallbackSessionId = "external:player-remote";
    private readonly PlayerViewModel _viewModel;
    private readonly ThemeService _themeService;
    private readonly LocalizationService _localizationService;
    private readonly PlayerPopupWindow _popupWindow;
    /// <summary>
    /// Settings copy loaded once at construction; it is read for tray button visibility and updated
    /// in step with each saved visibility change.
    /// </summary>
    private readonly AppSettings _settings;
    private bool _disposed;
    private WinForms.ContextMenuStrip? _contextMenu;
    private WinForms.NotifyIcon? _previousIcon;
    private WinForms.NotifyIcon? _playPauseIcon;
    private WinForms.NotifyIcon? _nextIcon;
    private WinForms.NotifyIcon? _repeatIcon;
    private WinForms.NotifyIcon? _nowPlayingIcon;
    private AboutWindow? _aboutWindow;
    /// <summary>
    /// Last debug summary built for the fallback session, kept so an identical summary is not
    /// recorded twice in a row.
    /// </summary>
    private string? _lastPlayerRemoteTrayLogMessage;
    /// <summary>
    /// Loaded tray images keyed by "name-theme" (for example "pause-dark"); they are shared across
    /// icons and released only in Dispose.
    /// </summary>
    private readonly Dictionary<string, Icon> _iconCache = [];
    /// <summary>
    /// Every NotifyIcon created by CreateNotifyIcon, kept so Dispose can hide and release them all.
    /// </summary>
    private readonly List<WinForms.NotifyIcon> _notifyIcons = [];

    public TrayIconController(
        PlayerViewModel viewModel,
        ThemeService themeService,
        LocalizationService localizationService,
        PlayerPopupWindow popupWindow)
    {
        _viewModel = viewModel;
        _themeService = themeService;
        _localizationService = localizationService;
        _popupWindow = popupWindow;
        // Loads its own settings instance rather than taking one from the caller, so tray button
        // flags are read from that copy.
        _settings = SettingsManager.Load();
    }

    public void Initialize()
    {
        // The menu must exist before the icons, because CreateNotifyIcon copies _contextMenu into
        // each icon when it is created; if the order were reversed, every icon would get a null
        // menu.
        _contextMenu = CreateContextMenu();
        _previousIcon = CreateNotifyIcon(_localizationService.T("Previous"), OnPreviousClick);
        _playPauseIcon = CreateNotifyIcon(_localizationService.T("PlayPause"), OnPlayPauseClick);
        _nextIcon = CreateNotifyIcon(_localizationService.T("Next"), OnNextClick);
        _repeatIcon = CreateNotifyIcon(_localizationService.T("Repeat"), OnRepeatClick);
        _nowPlayingIcon = CreateNotifyIcon(_localizationService.T("NowPlaying"), OnNowPlayingClick);

        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _themeService.ThemeChanged += OnThemeChanged;
        _localizationService.LanguageChanged += OnLanguageChanged;
        // The icons are created hidden, so nothing appears in the tray until this first update
        // sets images, tooltips and visibility.
        UpdateIcons();
    }

    public void Dispose()
    {
        // Makes Dispose idempotent; a second call does nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Unsubscribing first stops change events from calling UpdateIcons on icons that are being
        // torn down.
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _themeService.ThemeChanged -= OnThemeChanged;
        _localizationService.LanguageChanged -= OnLanguageChanged;
        CloseAboutWindow();

        foreach (var notifyIcon in _notifyIcons)
        {
            notifyIcon.Visible = false;
            // Icons are detached from their images before the cached images are released further
            // down.
            notifyIcon.Icon = null;
            notifyIcon.ContextMenuStrip = null;
            notifyIcon.Dispose();
        }

        _contextMenu?.Dispose();
        // Cached images are released last, after no NotifyIcon refers to them.
        foreach (var icon in _iconCache.Values)
        {
            icon.Dispose();
        }
    }

    /// <summary>
    /// Creates a hidden icon that shares the single context menu; only a left click runs
    /// clickAction, so a right click is left to the menu.
    /// </summary>
    private WinForms.NotifyIcon CreateNotifyIcon(string text, Action clickAction)
    {
        var notifyIcon = new WinForms.NotifyIcon
        {
            Text = TruncateTooltip(text),
            ContextMenuStrip = _contextMenu,
            Visible = false
        };

        notifyIcon.MouseClick += (_, args) =>
        {
            if (args.Button == WinForms.MouseButtons.Left)
            {
                clickAction();
            }
        };

        _notifyIcons.Add(notifyIcon);
        return notifyIcon;
    }

    private WinForms.ContextMenuStrip CreateContextMenu()
    {
        var menu = new WinForms.ContextMenuStrip();
        RebuildContextMenu(menu);
        // Rebuilding on Opening refreshes session lists, check marks, enabled states and localized
        // labels each time the menu is shown.
        menu.Opening += (_, _) => RebuildContextMenu(menu);
        return menu;
    }

    private void RebuildContextMenu(WinForms.ContextMenuStrip menu)
    {
        // Existing items are dropped and recreated from scratch on every rebuild.
        menu.Items.Clear();
        menu.Items.Add(CreateMenuItem(_localizationService.T("OpenNowPlaying"), () => _popupWindow.ShowNearTray()));
        menu.Items.Add(new WinForms.ToolStripSeparator());

        var sessionMenu = new WinForms.ToolStripMenuItem(_localizationService.T("Session"));
        foreach (var session in _viewModel.Sessions)
        {
            // An empty id becomes null, which SelectSession receives for the "follow active media"
            // entry; with a null SelectedSessionId, string.Equals(null, null) is true, so that
            // entry is the one checked.
            var sessionId = string.IsNullOrEmpty(session.Id) ? null : session.Id;
            var item = CreateMenuItem(
                LocalizedSessionDisplayName(session),
                () => _viewModel.SelectSession(sessionId),
                enabled: true);
            item.Checked = string.Equals(_viewModel.SelectedSessionId, sessionId, StringComparison.Ordinal);
            sessionMenu.DropDownItems.Add(item);
        }

        menu.Items.Add(sessionMenu);

        // The whole submenu is disabled when the current session cannot repeat, and each mode item
        // below carries the same flag.
        var repeatMenu = new WinForms.ToolStripMenuItem(_localizationService.T("Repeat"))
        {
            Enabled = _viewModel.CanRepeat
        };

        AddRepeatMenuItem(repeatMenu, MediaPlaybackAutoRepeatMode.None);
        AddRepeatMenuItem(repeatMenu, MediaPlaybackAutoRepeatMode.List);
        AddRepeatMenuItem(repeatMenu, MediaPlaybackAutoRepeatMode.Track);
        menu.Items.Add(repeatMenu);

        var themeMenu = new WinForms.ToolStripMenuItem(_localizationService.T("Theme"));
        AddThemeMenuItem(themeMenu, AppTheme.Auto);
        AddThemeMenuItem(themeMenu, AppTheme.Light);
        AddThemeMenuItem(themeMenu, AppTheme.Dark);
        menu.Items.Add(themeMenu);

        var languageMenu = new WinForms.ToolStripMenuItem(_localizationService.T("Language"));
        foreach (var language in _localizationService.AvailableLanguages)
        {
            AddLanguageMenuItem(languageMenu, language);
        }

        menu.Items.Add(languageMenu);

        var trayButtonsMenu = new WinForms.ToolStripMenuItem(_localizationService.T("TrayButtons"));
        AddTrayButtonMenuItem(trayButtonsMenu, TrayButton.Previous, _localizationService.T("Previous"));
        AddTrayButtonMenuItem(trayButtonsMenu, TrayButton.PlayPause, _localizationService.T("PlayPause"));
        AddTrayButtonMenuItem(trayButtonsMenu, TrayButton.Next, _localizationService.T("Next"));
        AddTrayButtonMenuItem(trayButtonsMenu, TrayButton.Repeat, _localizationService.T("Repeat"));
        menu.Items.Add(trayButtonsMenu);

        var advancedMenu = new WinForms.ToolStripMenuItem(_localizationService.T("Advanced"));
        var transportMenu = new WinForms.ToolStripMenuItem(_localizationService.T("MediaKeyMethod"));
        AddTransportMenuItem(transportMenu, TransportCommandMode.AppCommand);
        AddTransportMenuItem(transportMenu, TransportCommandMode.LegacyMediaKeys);
        AddTransportMenuItem(transportMenu, TransportCommandMode.SendInputMediaKeys);
        AddTransportMenuItem(transportMenu, TransportCommandMode.ScanCodeMediaKeys);
        AddTransportMenuItem(transportMenu, TransportCommandMode.Gsmtc);
        advancedMenu.DropDownItems.Add(transportMenu);
        menu.Items.Add(advancedMenu);

        var playerRemoteMenu = new WinForms.ToolStripMenuItem(_localizationService.T("PlayerRemote"));
        // Endpoint and process rows are disabled labels with no-op actions; they only display the
        // current values above their "set" items.
        playerRemoteMenu.DropDownItems.Add(CreateMenuItem(
            _localizationService.Format("EndpointFormat", _viewModel.PlayerRemoteEndpointText),
            () => { },
            enabled: false));
        playerRemoteMenu.DropDownItems.Add(CreateMenuItem(_localizationService.T("SetEndpoint"), SetPlayerRemoteEndpoint));
        playerRemoteMenu.DropDownItems.Add(new WinForms.ToolStripSeparator());
        playerRemoteMenu.DropDownItems.Add(CreateMenuItem(
            _localizationService.Format("ProcessFormat", _viewModel.PlayerRemoteProcessNameText),
            () => { },
            enabled: false));
        playerRemoteMenu.DropDownItems.Add(CreateMenuItem(_localizationService.T("SetProcessName"), SetPlayerRemoteProcessName));
        menu.Items.Add(playerRemoteMenu);

        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(CreateMenuItem(_localizationService.T("Previous"), OnPreviousClick, _viewModel.CanPrevious));
        // Label follows the current playback state: "Pause" while playing, otherwise "Play".
        menu.Items.Add(CreateMenuItem(_localizationService.T(_viewModel.IsPlaying ? "Pause" : "Play"), OnPlayPauseClick, _viewModel.CanTogglePlayPause));
        menu.Items.Add(CreateMenuItem(_localizationService.T("Next"), OnNextClick, _viewModel.CanNext));
        menu.Items.Add(CreateMenuItem(_localizationService.T("Refresh"), () => _viewModel.RefreshCommand.Execute(null)));
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(CreateMenuItem(_localizationService.T("About"), ShowAboutBox));
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(CreateMenuItem(_localizationService.T("Exit"), () => System.Windows.Application.Current.Shutdown()));
    }

    private void AddRepeatMenuItem(WinForms.ToolStripMenuItem repeatMenu, MediaPlaybackAutoRepeatMode repeatMode)
    {
        // The check mark comes from the snapshot's current repeat mode, so exactly one of None,
        // List or Track is checked when the snapshot matches one of them.
        var item = CreateMenuItem(_localizationService.RepeatModeName(repeatMode), async () => await _viewModel.SetRepeatModeAsync(repeatMode), _viewModel.CanRepeat);
        item.Checked = _viewModel.Snapshot.RepeatMode == repeatMode;
        repeatMenu.DropDownItems.Add(item);
    }

    private void AddThemeMenuItem(WinForms.ToolStripMenuItem themeMenu, AppTheme theme)
    {
        var item = CreateMenuItem(_localizationService.ThemeName(theme), () => _viewModel.SelectedTheme = theme);
        item.Checked = _viewModel.SelectedTheme == theme;
        themeMenu.DropDownItems.Add(item);
    }

    private void AddLanguageMenuItem(WinForms.ToolStripMenuItem languageMenu, LanguageInfo language)
    {
        var item = CreateMenuItem(language.Name, () => _viewModel.SelectedLanguage = language.Code);
        // Language codes are matched case-insensitively, so "EN" and "en" check the same entry.
        item.Checked = string.Equals(_viewModel.SelectedLanguage, language.Code, StringComparison.OrdinalIgnoreCase);
        languageMenu.DropDownItems.Add(item);
    }

    private void AddTransportMenuItem(WinForms.ToolStripMenuItem transportMenu, TransportCommandMode mode)
    {
        var item = CreateMenuItem(_localizationService.TransportModeName(mode), () => _viewModel.TransportCommandMode = mode);
        item.Checked = _viewModel.TransportCommandMode == mode;
        transportMenu.DropDownItems.Add(item);
    }

    /// <summary>
    /// Unlike the other items, these toggle their own check mark and persist it through
    /// SetTrayButtonVisible.
    /// </summary>
    private void AddTrayButtonMenuItem(WinForms.ToolStripMenuItem trayButtonsMenu, TrayButton trayButton, string text)
    {
        var item = new WinForms.ToolStripMenuItem(text)
        {
            Checked = IsTrayButtonVisible(trayButton),
            CheckOnClick = true
        };
        // With CheckOnClick, ToolStripMenuItem flips Checked before raising Click, so item.Checked
        // here is already the new state.
        item.Click += (_, _) => SetTrayButtonVisible(trayButton, item.Checked);
        trayButtonsMenu.DropDownItems.Add(item);
    }

    private static WinForms.ToolStripMenuItem CreateMenuItem(string text, Action action, bool enabled = true)
    {
        var item = new WinForms.ToolStripMenuItem(text)
        {
            Enabled = enabled
        };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Builds the session label: the empty id becomes "follow active media", the fallback id always
    /// shows the localized external player name, and a recognised fallback suffix is replaced by a
    /// localized one. For example, "Player (transport fallback)" ends with a 21-character suffix,
    /// so [..^21] leaves "Player", and the label becomes "Player (" + the localized suffix + ")".
    /// </summary>
    private string LocalizedSessionDisplayName(MediaSessionInfo session)
    {
        if (string.IsNullOrEmpty(session.Id))
        {
            return _localizationService.T("FollowActiveMedia");
        }

        var fallbackSuffix = FindTransportFallbackSuffix(session.DisplayName);
        if (fallbackSuffix != null)
        {
            var displayBaseName = string.Equals(session.Id, PlayerRemoteFallbackSessionId, StringComparison.OrdinalIgnoreCase)
                ? _localizationService.T("ExternalPlayer")
                : session.DisplayName[..^fallbackSuffix.Length];
            return $"{displayBaseName} ({_localizationService.T("TransportFallbackSuffix")})";
        }

        return string.Equals(session.Id, PlayerRemoteFallbackSessionId, StringComparison.OrdinalIgnoreCase)
            ? _localizationService.T("ExternalPlayer")
            : session.DisplayName;
    }

    /// <summary>
    /// Returns the first of two suffix spellings that the name ends with, ignoring case, so the
    /// caller can cut exactly that many characters; returns null when neither matches.
    /// </summary>
    private static string? FindTransportFallbackSuffix(string displayName)
    {
        foreach (var suffix in new[] { " (transport fallback)", " (Transport-Fallback)" })
        {
            if (displayName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                return suffix;
            }
        }

        return null;
    }

    /// <summary>
    /// Keeps a single About window: if one is open it is brought forward instead of creating
    /// another. The work is marshalled through the WPF dispatcher so the window is created on the
    /// application's UI thread.
    /// </summary>
    private void ShowAboutBox()
    {
        var assembly = typeof(TrayIconController).Assembly;
        var assemblyName = assembly.GetName();
        var productName = assemblyName.Name ?? "zensaRix";
        var version = AppVersion.Format(assembly);
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            if (_aboutWindow != null)
            {
                _aboutWindow.ShowTemporarilyTopmost();
                return;
            }

            _aboutWindow = new AboutWindow(productName, version, _localizationService);
            _aboutWindow.Closed += AboutWindow_Closed;
            _aboutWindow.ShowTemporarilyTopmost();
        });
    }

    private void AboutWindow_Closed(object? sender, EventArgs e)
    {
        // Ignores Closed events from any window other than the one currently tracked, so a stale
        // window cannot clear a newer reference.
        if (sender is not AboutWindow window || !ReferenceEquals(window, _aboutWindow))
        {
            return;
        }

        window.Closed -= AboutWindow_Closed;
        _aboutWindow = null;
    }

    private void CloseAboutWindow()
    {
        if (_aboutWindow == null)
        {
            return;
        }

        var window = _aboutWindow;
        // The field is cleared and the handler removed before Close, so AboutWindow_Closed does
        // not run for a close started here.
        _aboutWindow = null;
        window.Closed -= AboutWindow_Closed;
        window.Close();
    }

    /// <summary>
    /// Test hook that passes straight through to AppVersion.FormatForTesting.
    /// </summary>
    internal static string FormatAboutVersionForTesting(string? informationalVersion, Version? assemblyVersion)
    {
        return AppVersion.FormatForTesting(informationalVersion, assemblyVersion);
    }

    private void SetPlayerRemoteEndpoint()
    {
        // Prefills the prompt with the endpoint as currently displayed in the menu.
        var input = PromptForText(
            _localizationService.T("PlayerRemoteEndpointPromptTitle"),
            _localizationService.T("PlayerRemoteEndpointPromptLabel"),
            _viewModel.PlayerRemoteEndpointText,
            _localizationService.T("Ok"),
            _localizationService.T("Cancel"));

        // A null result means the dialog was cancelled, so nothing is changed.
        if (input == null)
        {
            return;
        }

        // The view model decides validity; a false return leaves the endpoint as it was and only
        // shows a warning.
        if (!_viewModel.SetPlayerRemoteEndpoint(input))
        {
            WinForms.MessageBox.Show(
                _localizationService.T("InvalidPlayerRemoteEndpointText"),
                _localizationService.T("InvalidPlayerRemoteEndpointTitle"),
                WinForms.MessageBoxButtons.OK,
                WinForms.MessageBoxIcon.Warning);
        }
    }

    private void SetPlayerRemoteProcessName()
    {
        // Prefills with the edit text for the process name, which is a different view-model
        // property from the text shown in the menu row.
        var input = PromptForText(
            _localizationService.T("PlayerRemoteProcessPromptTitle"),
            _localizationService.T("PlayerRemoteProcessPromptLabel"),
            _viewModel.PlayerRemoteProcessNameEditText,
            _localizationService.T("Ok"),
            _localizationService.T("Cancel"));

        if (input == null)
        {
            return;
        }

        if (!_viewModel.SetPlayerRemoteProcessName(input))
        {
            WinForms.MessageBox.Show(
                _localizationService.T("InvalidPlayerRemoteProcessNameText"),
                _localizationService.T("InvalidPlayerRemoteProcessNameTitle"),
                WinForms.MessageBoxButtons.OK,
                WinForms.MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Shows a small fixed-size modal dialog and returns the entered text on OK, or null on Cancel
    /// or close. Enter maps to OK and Escape to Cancel through AcceptButton and CancelButton. The
    /// form and its controls are disposed when the method returns.
    /// </summary>
    private static string? PromptForText(
        string title,
        string label,
        string initialValue,
        string okText,
        string cancelText,
        bool isPassword = false)
    {
        using var form = new WinForms.Form
        {
            Text = title,
            FormBorderStyle = WinForms.FormBorderStyle.FixedDialog,
            StartPosition = WinForms.FormStartPosition.CenterScreen,
            ClientSize = new System.Drawing.Size(340, 118),
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false
        };

        var labelControl = new WinForms.Label
        {
            Text = label,
            AutoSize = true,
            Location = new System.Drawing.Point(12, 16)
        };

        var textBox = new WinForms.TextBox
        {
            Text = initialValue,
            Location = new System.Drawing.Point(12, 40),
            Width = 316,
            UseSystemPasswordChar = isPassword
        };

        var okButton = new WinForms.Button
        {
            Text = okText,
            DialogResult = WinForms.DialogResult.OK,
            Location = new System.Drawing.Point(172, 78),
            Width = 75
        };

        var cancelButton = new WinForms.Button
        {
            Text = cancelText,
            DialogResult = WinForms.DialogResult.Cancel,
            Location = new System.Drawing.Point(253, 78),
            Width = 75
        };

        form.Controls.Add(labelControl);
        form.Controls.Add(textBox);
        form.Controls.Add(okButton);
        form.Controls.Add(cancelButton);
        form.AcceptButton = okButton;
        form.CancelButton = cancelButton;

        return form.ShowDialog() == WinForms.DialogResult.OK ? textBox.Text : null;
    }

    /// <summary>
    /// When the action is unavailable, the click is reported to the view model and the popup is
    /// opened near the tray instead of doing nothing.
    /// </summary>
    private void OnPreviousClick()
    {
        if (_viewModel.CanPrevious)
        {
            _viewModel.PreviousCommand.Execute(null);
            return;
        }

        _viewModel.ReportUnsupportedCommand(_localizationService.T("Previous"));
        _popupWindow.ShowNearTray();
    }

    /// <summary>
    /// Unlike the other buttons, play/pause silently ignores clicks when it cannot toggle.
    /// </summary>
    private void OnPlayPauseClick()
    {
        if (_viewModel.CanTogglePlayPause)
        {
            _viewModel.TogglePlayPauseCommand.Execute(null);
        }
    }

    private void OnNextClick()
    {
        if (_viewModel.CanNext)
        {
            _viewModel.NextCommand.Execute(null);
            return;
        }

        _viewModel.ReportUnsupportedCommand(_localizationService.T("Next"));
        _popupWindow.ShowNearTray();
    }

    private void OnRepeatClick()
    {
        if (_viewModel.CanRepeat)
        {
            // A supported click advances the repeat mode through the view model's cycle command
            // rather than setting a specific mode.
            _viewModel.CycleRepeatCommand.Execute(null);
            return;
        }

        _viewModel.ReportUnsupportedCommand(_localizationService.T("Repeat"));
        _popupWindow.ShowNearTray();
    }

    private void OnNowPlayingClick()
    {
        // Toggles the popup, so a second click hides it again.
        _popupWindow.ToggleNearTray();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only properties that affect icon images, tooltips or visibility trigger a repaint; all
        // other property changes are ignored.
        if (e.PropertyName is nameof(PlayerViewModel.Snapshot)
            or nameof(PlayerViewModel.IsPlaying)
            or nameof(PlayerViewModel.CanTogglePlayPause)
            or nameof(PlayerViewModel.CanPrevious)
            or nameof(PlayerViewModel.CanNext)
            or nameof(PlayerViewModel.CanRepeat)
            or nameof(PlayerViewModel.RepeatText)
            or nameof(PlayerViewModel.TooltipText))
        {
            UpdateIcons();
        }
    }

    /// <summary>
    /// Theme changes swap to the other image set, because GetIcon keys images by the effective
    /// theme.
    /// </summary>
    private void OnThemeChanged(object? sender, EventArgs e)
    {
        UpdateIcons();
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        UpdateIcons();
    }

    private void UpdateIcons()
    {
        // Returns until Initialize has created all five icons.
        if (_previousIcon == null || _playPauseIcon == null || _nextIcon == null || _repeatIcon == null || _nowPlayingIcon == null)
        {
            return;
        }

        UpdateActionIcon(
            _previousIcon,
            _viewModel.CanPrevious && IsTrayButtonVisible(TrayButton.Previous),
            "previous",
            _localizationService.T("Previous"));

        // Picks "pause" while playing, "play" when paused, and "play-disabled" when play/pause is
        // not available.
        var playPauseIconName = _viewModel.CanTogglePlayPause
            ? _viewModel.IsPlaying ? "pause" : "play"
            : "play-disabled";
        _playPauseIcon.Icon = GetIcon(playPauseIconName);
        // The tooltip depends only on IsPlaying, not on whether toggling is possible.
        _playPauseIcon.Text = TruncateTooltip(
            _viewModel.IsPlaying
                ? _localizationService.T("Pause")
                : _localizationService.T("PlayResume"));
        _playPauseIcon.Visible = _viewModel.CanTogglePlayPause && IsTrayButtonVisible(TrayButton.PlayPause);

        UpdateActionIcon(
            _nextIcon,
            _viewModel.CanNext && IsTrayButtonVisible(TrayButton.Next),
            "next",
            _localizationService.T("Next"));

        _repeatIcon.Icon = GetIcon(RepeatIconName());
        _repeatIcon.Text = TruncateTooltip(_localizationService.Format("RepeatFormat", _viewModel.RepeatText));
        _repeatIcon.Visible = _viewModel.CanRepeat && IsTrayButtonVisible(TrayButton.Repeat);
        _nowPlayingIcon.Icon = GetIcon("now-playing");
        _nowPlayingIcon.Text = TruncateTooltip(_viewModel.TooltipText);
        // The now-playing icon is always shown; it is not one of the four configurable tray
        // buttons.
        _nowPlayingIcon.Visible = true;
    }

    private void UpdateActionIcon(WinForms.NotifyIcon notifyIcon, bool isVisible, string iconName, string tooltip)
    {
        notifyIcon.Icon = GetIcon(iconName);
        notifyIcon.Text = TruncateTooltip(tooltip);
        notifyIcon.Visible = isVisible;
    }

    /// <summary>
    /// Maps each of the four buttons to its settings flag; any other value counts as visible.
    /// </summary>
    private bool IsTrayButtonVisible(TrayButton trayButton)
    {
        return trayButton switch
        {
            TrayButton.Previous => _settings.ShowPreviousTrayButton,
            TrayButton.PlayPause => _settings.ShowPlayPauseTrayButton,
            TrayButton.Next => _settings.ShowNextTrayButton,
            TrayButton.Repeat => _settings.ShowRepeatTrayButton,
            _ => true
        };
    }

    private void SetTrayButtonVisible(TrayButton trayButton, bool isVisible)
    {
        // Returns early when the flag already matches, so nothing is loaded or saved for a no-op.
        if (IsTrayButtonVisible(trayButton) == isVisible)
        {
            return;
        }

        // The flag is changed on a freshly loaded copy, so the save writes the values currently on
        // disk for every other setting rather than the ones held in _settings since construction.
        // _settings gets the same change so IsTrayButtonVisible reflects it immediately.
        var settings = SettingsManager.Load();
        SetTrayButtonVisible(settings, trayButton, isVisible);
        SetTrayButtonVisible(_settings, trayButton, isVisible);
        SettingsManager.Save(settings);
        UpdateIcons();
    }

    private static void SetTrayButtonVisible(AppSettings settings, TrayButton trayButton, bool isVisible)
    {
        switch (trayButton)
        {
            case TrayButton.Previous:
                settings.ShowPreviousTrayButton = isVisible;
                break;
            case TrayButton.PlayPause:
                settings.ShowPlayPauseTrayButton = isVisible;
                break;
            case TrayButton.Next:
                settings.ShowNextTrayButton = isVisible;
                break;
            case TrayButton.Repeat:
                settings.ShowRepeatTrayButton = isVisible;
                break;
        }
    }

    /// <summary>
    /// Builds a one-line state summary only while the fallback session is selected and remembers
    /// it, returning early when it equals the previous summary.
    /// </summary>
    [Conditional("DEBUG")]
    private void LogPlayerRemoteTrayState(string playPauseIconName)
    {
        if (!string.Equals(_viewModel.Snapshot.SessionId, PlayerRemoteFallbackSessionId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var message = $"Player remote tray icons: PlayPauseIcon='{playPauseIconName}', " +
                      $"PlayPauseVisible={_playPauseIcon?.Visible ?? false}, IsPlaying={_viewModel.IsPlaying}, " +
                      $"CanTogglePlayPause={_viewModel.CanTogglePlayPause}, State={_viewModel.Snapshot.PlaybackStatus}, " +
                      $"Position={_viewModel.Snapshot.Position:c}, Duration={_viewModel.Snapshot.Duration:c}, " +
                      $"Title='{TrimForLog(_viewModel.Snapshot.Title)}'.";
        if (string.Equals(_lastPlayerRemoteTrayLogMessage, message, StringComparison.Ordinal))
        {
            return;
        }

        _lastPlayerRemoteTrayLogMessage = message;
    }

    /// <summary>
    /// Track maps to "repeat-track", List to "repeat-list", and any other mode, None included, to
    /// "repeat-none"; GetIcon then appends the theme suffix.
    /// </summary>
    private string RepeatIconName()
    {
        return _viewModel.Snapshot.RepeatMode switch
        {
            MediaPlaybackAutoRepeatMode.Track => "repeat-track",
            MediaPlaybackAutoRepeatMode.List => "repeat-list",
            _ => "repeat-none"
        };
    }

    /// <summary>
    /// Returns a cached image for "name-theme", or loads "/assets/icons/name-theme.ico" from the
    /// application's resources, throwing InvalidOperationException when the resource does not
    /// exist. The stream and the loaded icon are disposed by the using declarations, so the clone
    /// is the copy stored and returned. Images for a theme that is no longer active stay cached
    /// until Dispose.
    /// </summary>
    private Icon GetIcon(string name)
    {
        var resourceName = name + "-" + ThemeSuffix;
        if (_iconCache.TryGetValue(resourceName, out var cached))
        {
            return cached;
        }

        var uri = new Uri($"/assets/icons/{resourceName}.ico", UriKind.Relative);
        var resource = System.Windows.Application.GetResourceStream(uri)
            ?? throw new InvalidOperationException($"Tray icon resource not found: {resourceName}.ico");

        using var stream = resource.Stream;
        using var icon = new Icon(stream);
        var clone = (Icon)icon.Clone();
        _iconCache[resourceName] = clone;
        return clone;
    }

    /// <summary>
    /// Only an effective Dark theme gives "dark"; every other effective theme uses the "light"
    /// images.
    /// </summary>
    private string ThemeSuffix => _themeService.EffectiveTheme == EffectiveTheme.Dark ? "dark" : "light";

    private static string TruncateTooltip(string value)
    {
        // Blank or whitespace text falls back to the application name, and Environment.NewLine
        // sequences become single spaces.
        value = string.IsNullOrWhiteSpace(value) ? "zensaRix" : value.Replace(Environment.NewLine, " ");
        // Anything longer than 63 characters is cut to 60 plus "...", so a 70-character title
        // becomes exactly 63 characters; text of 63 characters or fewer is kept as is.
        return value.Length > 63 ? value[..60] + "..." : value;
    }

    private static string TrimForLog(string? value)
    {
        // Null, empty and whitespace titles all become an empty string.
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Caps log text at 140 characters: a 150-character title becomes its first 137 characters
        // followed by "...".
        return value.Length > 140 ? value[..137] + "..." : value;
    }

    /// <summary>
    /// The four buttons whose visibility the user can toggle; the now-playing icon is not listed
    /// here.
    /// </summary>
    private enum TrayButton
    {
        Previous,
        PlayPause,
        Next,
        Repeat
    }
}
