namespace zensaRix.Models;

/// <summary>
/// How Previous, Play/Pause and Next reach the player; AppCommand is the default.
/// </summary>
public enum TransportCommandMode
{
    AppCommand,
    LegacyMediaKeys,
    SendInputMediaKeys,
    ScanCodeMediaKeys,
    Gsmtc
}
