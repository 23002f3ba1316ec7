using NAudio.CoreAudioApi;
using zensaRix.Services;

namespace zensaRix.Audio;

/// <summary>
/// Master volume and mute of the default render endpoint, through Core Audio. Without an endpoint
/// or without Core Audio it stays unavailable, its calls do nothing and nothing throws.
/// </summary>
public sealed class EndpointVolumeService : IDisposable
{
    private MMDeviceEnumerator? _enumerator;
    private MMDevice? _device;

    /// <summary>
    /// Raised after a refresh that changed something and on the endpoint's own notifications, which
    /// come on a Core Audio thread.
    /// </summary>
    public event EventHandler? VolumeChanged;

    public bool IsAvailable => _device is not null;

    public bool IsMuted { get; private set; }

    public double VolumePercent { get; private set; }

    public void Refresh()
    {
        var wasAvailable = IsAvailable;
        var wasMuted = IsMuted;
        var oldPercent = VolumePercent;
        try
        {
            _device ??= OpenDefaultEndpoint();
            var volume = _device.AudioEndpointVolume;
            VolumePercent = volume.MasterVolumeLevelScalar * 100.0;
            IsMuted = volume.Mute;
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Reading the endpoint volume failed.");
            CloseDevice();
        }

        if (wasAvailable != IsAvailable || wasMuted != IsMuted || oldPercent != VolumePercent)
        {
            VolumeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void SetVolumePercent(double percent) => Apply(
        volume => volume.MasterVolumeLevelScalar = (float)(Math.Clamp(percent, 0, 100) / 100.0),
        "Setting the endpoint volume failed.");

    public void ToggleMute() => Apply(volume => volume.Mute = !volume.Mute, "Toggling the endpoint mute failed.");

    public void Dispose()
    {
        CloseDevice();
        _enumerator?.Dispose();
        _enumerator = null;
    }

    private MMDevice OpenDefaultEndpoint()
    {
        _enumerator ??= new MMDeviceEnumerator();
        var device = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        device.AudioEndpointVolume.OnVolumeNotification += OnVolumeNotification;
        return device;
    }

    /// <summary>
    /// The endpoint reports the new values itself, so VolumeChanged follows from its notification.
    /// </summary>
    private void Apply(Action<AudioEndpointVolume> change, string failureMessage)
    {
        if (_device is null)
        {
            return;
        }

        try
        {
            change(_device.AudioEndpointVolume);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, failureMessage);
        }
    }

    private void OnVolumeNotification(AudioVolumeNotificationData data)
    {
        VolumePercent = data.MasterVolume * 100.0;
        IsMuted = data.Muted;
        VolumeChanged?.Invoke(this, EventArgs.Empty);
    }

    private void CloseDevice()
    {
        if (_device is null)
        {
            return;
        }

        try
        {
            _device.AudioEndpointVolume.OnVolumeNotification -= OnVolumeNotification;
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Closing the endpoint volume failed.");
        }

        _device.Dispose();
        _device = null;
    }
}
