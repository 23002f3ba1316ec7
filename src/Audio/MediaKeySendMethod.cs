/*
 * The ways a media key press can be sent, one per choice.
 */
namespace zensaRix.Audio;

public enum MediaKeySendMethod
{
    SendInputThenKeybdEvent,
    AppCommand,
    SendInput,
    SendInputScanCode,
    KeybdEvent
}
