using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using zensaRix.ViewModels;

namespace zensaRix.Views;

/// <summary>
/// The now-playing popup. Closing it only hides it, so the tray can show it again.
/// </summary>
public partial class PlayerPopupWindow : Window
{
    private const double TrayMargin = 8;
    private readonly PlayerViewModel _viewModel;

    public PlayerPopupWindow(PlayerViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // The height follows the content, so the window is placed again whenever it changes.
        SizeChanged += (_, _) => PlaceNearTray();
    }

    public void ShowNearTray()
    {
        Show();
        PlaceNearTray();
        Activate();
    }

    public void ToggleNearTray()
    {
        if (IsVisible)
        {
            Hide();
            return;
        }

        ShowNearTray();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // At shutdown the cancel is ignored and the window closes.
        e.Cancel = true;
        Hide();
        base.OnClosing(e);
    }

    private void PlaceNearTray()
    {
        var workArea = SystemParameters.WorkArea;
        Left = workArea.Right - ActualWidth - TrayMargin;
        Top = workArea.Bottom - ActualHeight - TrayMargin;
    }

    private void OnSeekDragStarted(object sender, DragStartedEventArgs e) => _viewModel.BeginSeek();

    /// <summary>
    /// Ends a drag as well as a click on the track, which moves the thumb to the pointer.
    /// </summary>
    private async void OnSeekMouseUp(object sender, MouseButtonEventArgs e) =>
        await _viewModel.CommitSeekAsync(((Slider)sender).Value);

    private void OnDurationClick(object sender, RoutedEventArgs e) => _viewModel.ToggleDurationDisplayMode();

    private void OnVolumeDragStarted(object sender, DragStartedEventArgs e) => _viewModel.BeginVolumeChange();

    private void OnVolumeDragDelta(object sender, DragDeltaEventArgs e) => _viewModel.SetVolumePercent(VolumeSlider.Value);

    private void OnVolumeMouseUp(object sender, MouseButtonEventArgs e) => _viewModel.CommitVolumeChange(VolumeSlider.Value);

    private void OnSpeedDragStarted(object sender, DragStartedEventArgs e) => _viewModel.BeginPlaybackSpeedChange();

    private async void OnSpeedDragCompleted(object sender, DragCompletedEventArgs e) =>
        await _viewModel.CommitPlaybackSpeedAsync(((Slider)sender).Value);

    private void OnCloseClick(object sender, RoutedEventArgs e) => Hide();
}
