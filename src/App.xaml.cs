/*
 * Starts the tray program by building every service once and giving the same instances to the view
 * model, the popup window and the tray controller, so language, theme and player-remote settings
 * are shared by all of them. The tray icon is set up before the view model loads its state. On
 * exit the controller and the services are released.
 */
using System.Windows;
using zensaRix.Audio;
using zensaRix.Services;
using zensaRix.Tray;
using zensaRix.ViewModels;
using zensaRix.Views;

namespace zensaRix;

/// <summary>
/// Lives in the tray: no window opens at start, and only the tray's Exit shuts the program down.
/// </summary>
public partial class App : System.Windows.Application
{
    private TrayIconController? _trayIconController;
    private MediaSessionService? _mediaSessionService;
    private ThemeService? _themeService;
    private EndpointVolumeService? _volumeService;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var localizationService = new LocalizationService();
        _themeService = new ThemeService();
        // The theme dictionary must be loaded before any window opens.
        _themeService.ApplyTheme(_themeService.SelectedTheme);
        var playerRemoteService = new PlayerRemoteService();
        _mediaSessionService = new MediaSessionService(playerRemoteService, localizationService);
        _volumeService = new EndpointVolumeService();
        var viewModel = new PlayerViewModel(_mediaSessionService, _volumeService, _themeService, localizationService, playerRemoteService);
        var popupWindow = new PlayerPopupWindow(viewModel);
        _trayIconController = new TrayIconController(viewModel, _themeService, localizationService, popupWindow);
        _trayIconController.Initialize();
        await viewModel.InitializeAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The fields stay null if startup stopped before creating them, so each one is released
        // only when present, and the tray controller is released first.
        _trayIconController?.Dispose();
        _mediaSessionService?.Dispose();
        _themeService?.Dispose();
        _volumeService?.Dispose();
        base.OnExit(e);
    }
}
