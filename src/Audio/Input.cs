using System.Runtime.InteropServices;

namespace zensaRix.Audio;

/// <summary>
/// The native INPUT struct. SendInput refuses any size other than the native one: 40 bytes in a
/// 64-bit process and 28 in a 32-bit one, set by the pointer-sized extra-info fields.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct Input
{
    private const uint InputKeyboard = 1;
    private const uint KeyEventExtendedKey = 0x0001;
    private const uint KeyEventKeyUp = 0x0002;
    private const uint KeyEventScanCode = 0x0008;

    public uint Type;
    public InputUnion Data;

    public static Input Keyboard(ushort virtualKey, bool keyUp) =>
        Create(virtualKey, 0, KeyEventExtendedKey | (keyUp ? KeyEventKeyUp : 0));

    /// <summary>
    /// Takes MapVirtualKey's extended result: an E0 or E1 prefix in the high byte marks an extended
    /// key, and only the low byte is the scan code.
    /// </summary>
    public static Input KeyboardScanCode(ushort scanCode, bool keyUp)
    {
        var prefix = scanCode >> 8;
        var flags = KeyEventScanCode
            | (prefix is 0xE0 or 0xE1 ? KeyEventExtendedKey : 0)
            | (keyUp ? KeyEventKeyUp : 0);
        return Create(0, (ushort)(scanCode & 0xFF), flags);
    }

    private static Input Create(ushort virtualKey, ushort scanCode, uint flags) => new()
    {
        Type = InputKeyboard,
        Data = new InputUnion
        {
            Keyboard = new KeyboardInput { VirtualKey = virtualKey, ScanCode = scanCode, Flags = flags }
        }
    };

    [StructLayout(LayoutKind.Explicit)]
    internal struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
        [FieldOffset(0)] public HardwareInput Hardware;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MouseInput
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct HardwareInput
    {
        public uint Message;
        public ushort ParamLow;
        public ushort ParamHigh;
    }
}
