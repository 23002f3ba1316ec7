namespace zensaRix.Audio;

/// <summary>
/// The values are the Windows virtual-key codes, because MediaKeyService sends them as they are.
/// </summary>
public enum MediaKey
{
    VolumeMute = 0xAD,
    NextTrack = 0xB0,
    PreviousTrack = 0xB1,
    PlayPause = 0xB3
}
