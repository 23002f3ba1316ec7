/*
 * Sends media keys to Windows through one of several input paths and finds the configured external
 * player so app commands can be aimed at its window. Send picks a path: WM_APPCOMMAND to a matched
 * window, SendInput with virtual keys or scan codes, or keybd_event; the default tries SendInput
 * and then keybd_event. Target matching turns the hints into normalized candidate names and
 * compares them with the normalized process names of other processes' top-level windows. The only
 * known media app is rebuilt from settings on every call, so nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using zensaRix.Services;

namespace zensaRix.Audio;

public static class MediaKeyService
{
    /// <summary>
    /// Flags for keybd_event: mark the key as extended, and mark the second call as the release.
    /// </summary>
    private const byte KeyEventExtendedKey = 0x01;
    private const byte KeyEventKeyUp = 0x02;
    /// <summary>
    /// Id given to the single known app built from the configured process name.
    /// </summary>
    private const string PlayerRemoteFallbackId = "external:player-remote";
    private const string ExternalPlayerDisplayName = "External player";
    /// <summary>
    /// WM_APPCOMMAND, SMTO_ABORTIFHUNG and MAPVK_VK_TO_VSC_EX as defined by the Win32 API.
    /// </summary>
    private const uint WmAppCommand = 0x0319;
    private const uint SmtoAbortIfHung = 0x0002;
    private const uint MapVkVkToVscEx = 0x04;
    /// <summary>
    /// APPCOMMAND codes, which are shifted into the high word of lParam when sent.
    /// </summary>
    private const int AppCommandVolumeMute = 8;
    private const int AppCommandNextTrack = 11;
    private const int AppCommandPreviousTrack = 12;
    private const int AppCommandPlayPause = 14;

    /// <summary>
    /// Returns true when the chosen path reports success. Hints are used only by the AppCommand
    /// path.
    /// </summary>
    public static bool Send(
        MediaKey key,
        MediaKeySendMethod method = MediaKeySendMethod.SendInputThenKeybdEvent,
        string? targetAppHint = null,
        string? targetDisplayHint = null)
    {
        // The default arm covers SendInputThenKeybdEvent and any unlisted value. The ||
        // short-circuits, so keybd_event runs only when SendInput fails.
        return method switch
        {
            MediaKeySendMethod.AppCommand => SendWithAppCommand(key, targetAppHint, targetDisplayHint),
            MediaKeySendMethod.SendInput => SendWithInput(key),
            MediaKeySendMethod.SendInputScanCode => SendWithScanCodeInput(key),
            MediaKeySendMethod.KeybdEvent => SendWithKeybdEvent(key),
            _ => SendWithInput(key) || SendWithKeybdEvent(key)
        };
    }

    /// <summary>
    /// Lists configured apps that have either a top-level window or a running process. With no
    /// configured process name, the list is empty.
    /// </summary>
    public static IReadOnlyList<MediaKeyTarget> FindKnownMediaTargets()
    {
        // Windows and processes are captured once before the loop, so every app is checked against
        // the same snapshot.
        var windows = FindTopLevelWindowMatches();
        var processes = FindKnownMediaProcesses();
        var targets = new List<MediaKeyTarget>();

        foreach (var app in LoadKnownMediaApps())
        {
            var windowMatches = windows
                .Where(candidate => string.Equals(Normalize(candidate.ProcessName), app.NormalizedProcessName, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // A visible window wins; otherwise the first match in enumeration order is used, even
            // if hidden.
            var window = windowMatches.FirstOrDefault(candidate => candidate.IsVisible) ?? windowMatches.FirstOrDefault();
            processes.TryGetValue(app.NormalizedProcessName, out var process);

            // Apps with neither a window nor a process are not reported.
            if (window is null && process is null)
            {
                continue;
            }

            // The title falls back from the window title to the process main window title and then
            // to an empty string. Blank titles are skipped.
            targets.Add(new MediaKeyTarget(
                app.Id,
                app.ProcessName,
                app.DisplayName,
                FirstNonEmpty(window?.Title, process?.MainWindowTitle, string.Empty),
                window is not null,
                window?.IsVisible ?? false));
        }

        return targets;
    }

    /// <summary>
    /// Checks only whether a hint names the configured app, not whether it is running. For example,
    /// hint "Vendor.MyPlayer_abc!App" yields "vendormyplayerabcapp", "app", "vendor", "myplayer"
    /// and "abc", so a configured "MyPlayer.exe" (normalized "myplayer") matches.
    /// </summary>
    public static bool SupportsTargetedAppCommands(string? targetAppHint, string? targetDisplayHint = null)
    {
        var candidates = BuildCandidates(hints: [targetAppHint, targetDisplayHint], logCandidates: false);
        return LoadKnownMediaApps().Any(app => candidates.Contains(app.NormalizedProcessName));
    }

    /// <summary>
    /// Same check as above, but the process name is passed in instead of read from settings. A
    /// blank name returns false.
    /// </summary>
    internal static bool SupportsTargetedAppCommandsForTesting(
        string playerRemoteProcessName,
        string? targetAppHint,
        string? targetDisplayHint = null)
    {
        var playerRemoteApp = CreateKnownMediaApp(playerRemoteProcessName);
        if (playerRemoteApp is null)
        {
            return false;
        }

        var candidates = BuildCandidates(hints: [targetAppHint, targetDisplayHint], logCandidates: false);
        return candidates.Contains(playerRemoteApp.NormalizedProcessName);
    }

    private static bool SendWithAppCommand(MediaKey key, string? targetAppHint, string? targetDisplayHint)
    {
        // Keys with no APPCOMMAND mapping map to 0 and are rejected below.
        var command = key switch
        {
            MediaKey.PreviousTrack => AppCommandPreviousTrack,
            MediaKey.NextTrack => AppCommandNextTrack,
            MediaKey.PlayPause => AppCommandPlayPause,
            MediaKey.VolumeMute => AppCommandVolumeMute,
            _ => 0
        };

        if (command == 0)
        {
            AppLog.Info($"No app-command mapping exists for media key {key}.");
            return false;
        }

        // Fallback order: a window of the hinted app, then the taskbar window Shell_TrayWnd, then
        // the current foreground window.
        var hWnd = FindTargetWindow(targetAppHint, targetDisplayHint);
        if (hWnd == IntPtr.Zero)
        {
            hWnd = NativeMethods.FindWindow("Shell_TrayWnd", null);
            if (hWnd != IntPtr.Zero)
            {
                AppLog.Info($"No app window matched '{targetAppHint}'/'{targetDisplayHint}'. Falling back to Shell_TrayWnd.");
            }
        }

        if (hWnd == IntPtr.Zero)
        {
            hWnd = NativeMethods.GetForegroundWindow();
            if (hWnd != IntPtr.Zero)
            {
                AppLog.Info($"No app or shell window target found for '{targetAppHint}'/'{targetDisplayHint}'. Falling back to foreground window.");
            }
        }

        if (hWnd == IntPtr.Zero)
        {
            AppLog.Info($"Could not find a target window for app-command media key {key}.");
            return false;
        }

        // The command sits in the high word and the low word of key-state flags is zero. For
        // example, PlayPause 14 << 16 gives 0xE0000.
        var lParam = new IntPtr(command << 16);
        // wParam carries the target handle itself. The call waits at most 250 ms and returns early
        // if the target is hung.
        var result = NativeMethods.SendMessageTimeout(
            hWnd,
            WmAppCommand,
            HwndToUIntPtr(hWnd),
            lParam,
            SmtoAbortIfHung,
            250,
            out _);

        // A nonzero result only means the message was processed in time, not that the app acted on
        // it.
        if (result != IntPtr.Zero)
        {
            AppLog.Info($"Sent media key {key} with WM_APPCOMMAND to 0x{hWnd.ToInt64():X}.");
            return true;
        }

        AppLog.Info($"WM_APPCOMMAND media key {key} failed. LastWin32Error={Marshal.GetLastWin32Error()}, Target=0x{hWnd.ToInt64():X}.");
        return false;
    }

    private static bool SendWithInput(MediaKey key)
    {
        // The enum's numeric value is used as the virtual-key code. Press and release go in one
        // SendInput batch.
        var virtualKey = (ushort)key;
        Input[] inputs =
        [
            Input.Keyboard(virtualKey, keyUp: false),
            Input.Keyboard(virtualKey, keyUp: true)
        ];

        var sent = NativeMethods.SendInput(
            (uint)inputs.Length,
            inputs,
            Marshal.SizeOf<Input>());

        // SendInput returns how many events it inserted, so a partial count is treated as failure.
        // The structure size is logged because a wrong size makes SendInput reject the batch.
        if (sent == inputs.Length)
        {
            AppLog.Info($"Sent media key {key} with SendInput.");
            return true;
        }

        AppLog.Info($"SendInput media key {key} failed. Sent={sent}, LastWin32Error={Marshal.GetLastWin32Error()}, InputSize={Marshal.SizeOf<Input>()}.");
        return false;
    }

    /// <summary>
    /// keybd_event reports nothing back, so this path always returns true. That makes it the last
    /// resort in the default chain.
    /// </summary>
    private static bool SendWithKeybdEvent(MediaKey key)
    {
        NativeMethods.KeybdEvent((byte)key, 0, KeyEventExtendedKey, UIntPtr.Zero);
        NativeMethods.KeybdEvent((byte)key, 0, KeyEventExtendedKey | KeyEventKeyUp, UIntPtr.Zero);
        AppLog.Info($"Sent media key {key} with keybd_event.");
        return true;
    }

    private static bool SendWithScanCodeInput(MediaKey key)
    {
        // A result of 0 means the key has no scan code, and the method fails without sending
        // anything.
        var scanCode = NativeMethods.MapVirtualKey((uint)key, MapVkVkToVscEx);
        if (scanCode == 0)
        {
            AppLog.Info($"MapVirtualKey returned no scan code for media key {key}.");
            return false;
        }

        Input[] inputs =
        [
            Input.KeyboardScanCode((ushort)scanCode, keyUp: false),
            Input.KeyboardScanCode((ushort)scanCode, keyUp: true)
        ];

        var sent = NativeMethods.SendInput(
            (uint)inputs.Length,
            inputs,
            Marshal.SizeOf<Input>());

        if (sent == inputs.Length)
        {
            AppLog.Info($"Sent media key {key} with scancode SendInput. ScanCode=0x{scanCode:X}.");
            return true;
        }

        AppLog.Info($"Scancode SendInput media key {key} failed. Sent={sent}, LastWin32Error={Marshal.GetLastWin32Error()}, InputSize={Marshal.SizeOf<Input>()}, ScanCode=0x{scanCode:X}.");
        return false;
    }

    /// <summary>
    /// Returns a window handle, or IntPtr.Zero when the hints give no usable candidate or no
    /// window's process matches one.
    /// </summary>
    private static IntPtr FindTargetWindow(string? targetAppHint, string? targetDisplayHint)
    {
        var candidates = BuildCandidates(hints: [targetAppHint, targetDisplayHint], logCandidates: true);
        if (candidates.Count == 0)
        {
            return IntPtr.Zero;
        }

        var windows = FindTopLevelWindowMatches();
        // A visible matching window is preferred; otherwise the first matching window in
        // enumeration order is used.
        var visibleMatch = windows.FirstOrDefault(window => window.IsVisible && candidates.Contains(Normalize(window.ProcessName)));
        var anyMatch = visibleMatch
            ?? windows.FirstOrDefault(window => candidates.Contains(Normalize(window.ProcessName)));

        if (anyMatch is not null)
        {
            AppLog.Info($"Matched app-command target window 0x{anyMatch.WindowHandle.ToInt64():X}: process='{anyMatch.ProcessName}', title='{anyMatch.Title}'.");
            return anyMatch.WindowHandle;
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Enumerates all top-level windows and skips this process's own windows and those with no
    /// process id. The callback returns true so enumeration goes on past skipped windows.
    /// </summary>
    private static List<WindowMatch> FindTopLevelWindowMatches()
    {
        var windows = new List<WindowMatch>();
        var ownProcessId = (uint)Environment.ProcessId;
        NativeMethods.EnumWindows((windowHandle, _) =>
        {
            NativeMethods.GetWindowThreadProcessId(windowHandle, out var processId);
            if (processId == 0 || processId == ownProcessId)
            {
                return true;
            }

            string processName;
            try
            {
                // Lookup fails when the process has exited or cannot be opened; such windows are
                // silently skipped.
                using var process = Process.GetProcessById((int)processId);
                processName = process.ProcessName;
            }
            catch
            {
                return true;
            }

            windows.Add(new WindowMatch(
                windowHandle,
                processName,
                GetWindowTitle(windowHandle),
                NativeMethods.IsWindowVisible(windowHandle)));
            return true;
        }, IntPtr.Zero);

        return windows;
    }

    /// <summary>
    /// Maps each app's normalized name to its first running process. The break keeps only that
    /// first one.
    /// </summary>
    private static Dictionary<string, ProcessInfo> FindKnownMediaProcesses()
    {
        var processes = new Dictionary<string, ProcessInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var app in LoadKnownMediaApps())
        {
            foreach (var process in FindProcessInfos(app.ProcessName))
            {
                processes[app.NormalizedProcessName] = process;
                break;
            }
        }

        return processes;
    }

    /// <summary>
    /// Returns all processes with this name, or an empty or partial list if reading them throws.
    /// The error is logged. The finally block disposes every Process object even when reading one
    /// of them fails.
    /// </summary>
    private static List<ProcessInfo> FindProcessInfos(string processName)
    {
        var processes = new List<ProcessInfo>();
        try
        {
            var matching = Process.GetProcessesByName(processName);
            try
            {
                foreach (var process in matching)
                {
                    processes.Add(new ProcessInfo(process.ProcessName, process.MainWindowTitle));
                }
            }
            finally
            {
                foreach (var process in matching)
                {
                    process.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, $"Checking process '{processName}' failed.");
        }

        return processes;
    }

    /// <summary>
    /// Each non-blank hint adds its own normalized form, its part after the last '!', and each
    /// fragment split on . _ ! - and space. All of these go through AddCandidate's length filter.
    /// </summary>
    private static HashSet<string> BuildCandidates(IEnumerable<string?> hints, bool logCandidates)
    {
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var hint in hints)
        {
            if (string.IsNullOrWhiteSpace(hint))
            {
                continue;
            }

            AddCandidate(candidates, hint);

            // The part after '!' is skipped when '!' is the last character.
            var packageSeparator = hint.LastIndexOf('!');
            if (packageSeparator >= 0 && packageSeparator < hint.Length - 1)
            {
                AddCandidate(candidates, hint[(packageSeparator + 1)..]);
            }

            foreach (var part in hint.Split(['.', '_', '!', '-', ' '], StringSplitOptions.RemoveEmptyEntries))
            {
                AddCandidate(candidates, part);
            }
        }

        if (logCandidates)
        {
            AppLog.Info($"App-command target candidates: {string.Join(", ", candidates.Order())}.");
        }

        return candidates;
    }

    /// <summary>
    /// Settings are loaded on every call. The result has one app, or none when no process name is
    /// set.
    /// </summary>
    private static IReadOnlyList<KnownMediaApp> LoadKnownMediaApps()
    {
        var playerRemoteApp = CreateKnownMediaApp(SettingsManager.Load().PlayerRemoteProcessName);
        return playerRemoteApp is null ? [] : [playerRemoteApp];
    }

    /// <summary>
    /// Trims the name and returns null for a null or blank one. The id and display name are always
    /// the fixed external-player values.
    /// </summary>
    private static KnownMediaApp? CreateKnownMediaApp(string? processName)
    {
        var normalizedProcessName = processName?.Trim();
        return string.IsNullOrWhiteSpace(normalizedProcessName)
            ? null
            : new KnownMediaApp(PlayerRemoteFallbackId, normalizedProcessName, ExternalPlayerDisplayName);
    }

    /// <summary>
    /// Values shorter than 3 characters after normalizing, such as "x" or "ab", are dropped so
    /// short fragments cannot match unrelated processes.
    /// </summary>
    private static void AddCandidate(HashSet<string> candidates, string value)
    {
        var normalized = Normalize(value);
        if (normalized.Length >= 3)
        {
            candidates.Add(normalized);
        }
    }

    /// <summary>
    /// Keeps only letters and digits in lowercase and removes a trailing "exe". For example,
    /// "My-Player.EXE" becomes "myplayerexe" and then "myplayer". "exe" alone stays as it is, and
    /// any name ending in "exe" is trimmed too.
    /// </summary>
    private static string Normalize(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToLowerInvariant(character));
            }
        }

        var normalized = builder.ToString();
        return normalized.EndsWith("exe", StringComparison.Ordinal) && normalized.Length > 3
            ? normalized[..^3]
            : normalized;
    }

    /// <summary>
    /// Widens the handle to the pointer-sized unsigned wParam, using the 64-bit or 32-bit value to
    /// match the process bitness.
    /// </summary>
    private static UIntPtr HwndToUIntPtr(IntPtr windowHandle)
    {
        return UIntPtr.Size == 8
            ? new UIntPtr((ulong)windowHandle.ToInt64())
            : new UIntPtr((uint)windowHandle.ToInt32());
    }

    /// <summary>
    /// The buffer has one extra slot for the terminating null. Windows with no title give an empty
    /// string.
    /// </summary>
    private static string GetWindowTitle(IntPtr windowHandle)
    {
        var length = NativeMethods.GetWindowTextLength(windowHandle);
        if (length <= 0)
        {
            return string.Empty;
        }

        var builder = new StringBuilder(length + 1);
        _ = NativeMethods.GetWindowText(windowHandle, builder, builder.Capacity);
        return builder.ToString();
    }

    /// <summary>
    /// Skips null, empty and whitespace-only values and returns an empty string if none is left.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    /// <summary>
    /// NormalizedProcessName is computed once at construction and used as the key for all matching.
    /// </summary>
    private sealed record KnownMediaApp(string Id, string ProcessName, string DisplayName)
    {
        public string NormalizedProcessName { get; } = Normalize(ProcessName);
    }

    private sealed record ProcessInfo(string ProcessName, string MainWindowTitle);

    private sealed record WindowMatch(IntPtr WindowHandle, string ProcessName, string Title, bool IsVisible);
}
