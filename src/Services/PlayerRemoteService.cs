/*
 * Polls and controls a media player through a line-based text remote-control protocol over TCP.
 * Each public operation opens its own short-lived RemoteConnection, sends commands, takes whatever
 * reply text arrives within a short window, and sends "logout" when the connection is disposed.
 * TryGetStatusAsync parses the time, length, playing, info, status and option replies into a
 * PlayerRemoteStatus. It then looks for artwork in a local artwork_url file, in the media file's
 * own picture, or in an image beside the media file. The setters check each reply for rejection
 * text and fall back to other command sequences. Instance fields hold loaded settings, artwork
 * caches, learned command support and log de-duplication state.
 */
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Windows.Storage;
using Windows.Media;
using Windows.Media.Control;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace zensaRix.Services;

public sealed class PlayerRemoteService
{
    /// <summary>
    /// Limit for the TCP connect. When it expires, ConnectAsync returns null and the caller reports
    /// failure instead of throwing.
    /// </summary>
    private const int ConnectTimeoutMilliseconds = 200;
    /// <summary>
    /// Default reply window. It is also used to drain leftover output before every command, so each
    /// command costs up to this much extra time when nothing is pending.
    /// </summary>
    private const int ReadTimeoutMilliseconds = 120;
    /// <summary>
    /// Longer reply window used only for "help" and the speed-setting commands.
    /// </summary>
    private const int PlaybackSpeedReadTimeoutMilliseconds = 350;
    /// <summary>
    /// Pause between the steps of the paused-shuffle sequence. It is not applied after the last
    /// step.
    /// </summary>
    private const int PausedOptionCommandSettleMilliseconds = 250;
    /// <summary>
    /// Once some reply data has arrived, reading stops after this many milliseconds without new
    /// data.
    /// </summary>
    private const int IdleAfterDataMilliseconds = 12;
    /// <summary>
    /// Sleep between DataAvailable checks while no data has arrived yet.
    /// </summary>
    private const int PollDelayMilliseconds = 4;
    /// <summary>
    /// Cap of 32 MiB for artwork files and thumbnails. ReadThumbnailBytesAsync also relies on it to
    /// cast the thumbnail size to uint.
    /// </summary>
    private const long MaxArtworkBytes = 32L * 1024L * 1024L;
    /// <summary>
    /// Edge size requested from the shell thumbnail API for embedded artwork.
    /// </summary>
    private const uint EmbeddedArtworkThumbnailSize = 256;
    /// <summary>
    /// Order is significant: an exact match ranks by its index here (cover 0, folder 1, ...), and a
    /// substring match ranks 50 plus the index.
    /// </summary>
    private static readonly string[] PreferredSidecarArtworkNames = ["cover", "folder", "front", "album", "artwork"];
    /// <summary>
    /// Compared case-insensitively with Path.GetExtension, whose result includes the leading dot.
    /// </summary>
    private static readonly string[] SidecarArtworkExtensions = [".jpg", ".jpeg", ".png", ".webp", ".bmp"];
    /// <summary>
    /// These four constants set the clamp range and the 0.25 rounding grid. Every normalized speed
    /// is therefore a multiple of 0.25 from 0.25 to 4.0.
    /// </summary>
    private const double PlaybackSpeedMinimum = 0.25;
    private const double PlaybackSpeedMaximum = 4.0;
    private const double PlaybackSpeedNormal = 1.0;
    private const double PlaybackSpeedStep = 0.25;
    /// <summary>
    /// Each press is counted as advancing one step in the repeat cycle modelled by
    /// RepeatHotkeyCycleIndex.
    /// </summary>
    private const string RepeatHotkeyCommand = "key key-loop";
    /// <summary>
    /// Toggle-style shuffle hotkey. Only the paused-UI shuffle sequence uses it.
    /// </summary>
    private const string ShuffleHotkeyCommand = "key key-random";
    /// <summary>
    /// Levels reached from normal speed by repeated "slower" or "faster".
    /// BuildSteppedPlaybackSpeedFallback hard-codes index 4 as normal, so adding or removing levels
    /// below 1.0 means changing that constant too. Of these levels only 0.25, 0.50, 1.00, 1.50,
    /// 2.00, 3.00 and 4.00 lie on the 0.25 grid, so only those normalized requests can succeed
    /// through the stepped fallback.
    /// </summary>
    private static readonly double[] SteppedPlaybackSpeedLevels =
    [
        PlaybackSpeedMinimum,
        0.33,
        0.50,
        0.67,
        PlaybackSpeedNormal,
        1.50,
        2.00,
        3.00,
        PlaybackSpeedMaximum
    ];
    /// <summary>
    /// Loaded once in the constructor. The setters update this copy so Host, Port and ProcessName
    /// change at once.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Null means not yet detected. True or false comes from the help probe or from a rejected rate
    /// command. It is reset when the endpoint changes.
    /// </summary>
    private bool? _exactPlaybackSpeedCommandAvailable;
    /// <summary>
    /// Single-entry cache for file-based artwork. It is keyed only by the path string, so a hit
    /// skips the file check and the read.
    /// </summary>
    private string? _cachedArtworkPath;
    private byte[]? _cachedArtworkBytes;
    /// <summary>
    /// Embedded-artwork cache keyed by path, length and write time. It also stores a null result,
    /// so a file with no picture is not probed again on every poll.
    /// </summary>
    private EmbeddedArtworkCache? _embeddedArtworkCache;
    /// <summary>
    /// Last messages logged, used to suppress immediate repeats.
    /// </summary>
    private string? _lastArtworkLogMessage;
    private string? _lastStatusLogMessage;
    /// <summary>
    /// Becomes true only when get_repeat, get_loop and get_random are all rejected in one poll. The
    /// block that could clear it is skipped once it is true, so it stays true for this instance.
    /// </summary>
    private bool _remoteOptionQueriesUnavailable;

    /// <summary>
    /// Only TrySetPlaybackSpeedAsync waits on this gate. Speed changes, including the read and
    /// write of the rate-support flag, therefore run one at a time; other commands are not
    /// serialized with them.
    /// </summary>
    private readonly SemaphoreSlim _remoteCommandGate = new SemaphoreSlim(1, 1);

    public PlayerRemoteService()
    {
        _settings = SettingsManager.Load();
    }

    /// <summary>
    /// A blank host falls back to the IPv4 loopback address.
    /// </summary>
    public string Host => string.IsNullOrWhiteSpace(_settings.PlayerRemoteHost) ? "127.0.0.1" : _settings.PlayerRemoteHost;

    /// <summary>
    /// Any port outside 1–65535, including an unset 0, uses 4212.
    /// </summary>
    public int Port => _settings.PlayerRemotePort is > 0 and <= 65535
        ? _settings.PlayerRemotePort
        : 4212;

    public string EndpointText => $"{Host}:{Port}";

    public string ProcessName => _settings.PlayerRemoteProcessName.Trim();

    /// <summary>
    /// Accepts exactly "host:port". The split drops empty parts, so "host:" or ":4212" yields one
    /// part and fails. Text with more colons, such as an IPv6 literal, yields more than two parts
    /// and is rejected. Example: " localhost : 4212 " sets host "localhost" and port 4212.
    /// </summary>
    public bool TrySetEndpoint(string value)
    {
        var parts = value.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 2 || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
        {
            return false;
        }

        // A freshly loaded copy is changed and saved. Other fields written to disk therefore come
        // from the current settings file rather than from the copy held since construction.
        var settings = SettingsManager.Load();
        settings.PlayerRemoteHost = parts[0];
        settings.PlayerRemotePort = port;
        _settings.PlayerRemoteHost = parts[0];
        _settings.PlayerRemotePort = port;
        SettingsManager.Save(settings);
        // The new endpoint may be a different player, so rate support is detected again on the
        // next speed change.
        _exactPlaybackSpeedCommandAvailable = null;
        return true;
    }

    public bool TrySetProcessName(string value)
    {
        // Null means invalid. An empty string is accepted and stored, which clears the setting.
        var processName = NormalizeProcessNameSetting(value);
        if (processName is null)
        {
            return false;
        }

        var settings = SettingsManager.Load();
        settings.PlayerRemoteProcessName = processName;
        _settings.PlayerRemoteProcessName = processName;
        SettingsManager.Save(settings);
        return true;
    }

    /// <summary>
    /// Test hook exposing the private normalization.
    /// </summary>
    internal static string? NormalizeProcessNameForTesting(string value)
    {
        return NormalizeProcessNameSetting(value);
    }

    /// <summary>
    /// Reduces input to a bare executable name. Example: "  C:\Apps\Player.EXE " gives "Player". A
    /// path ending in a separator has no file name and returns null. Names shorter than three
    /// characters or containing invalid file-name characters also return null.
    /// </summary>
    private static string? NormalizeProcessNameSetting(string value)
    {
        var trimmed = value.Trim();
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }

        // GetFileName strips any directory part, so a full path to the executable is accepted.
        var fileName = Path.GetFileName(trimmed);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        if (Path.GetExtension(fileName).Equals(".exe", StringComparison.OrdinalIgnoreCase))
        {
            fileName = Path.GetFileNameWithoutExtension(fileName);
        }

        fileName = fileName.Trim();
        if (fileName.Length < 3 || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return null;
        }

        return fileName;
    }

    /// <summary>
    /// One connection per call, with queries sent in a fixed order on it. The result is null when
    /// the connection fails, when time or length has no integer line, or when anything throws.
    /// </summary>
    public async Task<PlayerRemoteStatus?> TryGetStatusAsync()
    {
        try
        {
            using var connection = await ConnectAsync().ConfigureAwait(false);
            if (connection is null)
            {
                return null;
            }

            var time = await connection.SendCommandAsync("get_time").ConfigureAwait(false);
            var length = await connection.SendCommandAsync("get_length").ConfigureAwait(false);
            var isPlaying = await connection.SendCommandAsync("is_playing").ConfigureAwait(false);
            var info = await connection.SendCommandAsync("info").ConfigureAwait(false);
            var status = await connection.SendCommandAsync("status").ConfigureAwait(false);
            var repeatStatus = string.Empty;
            var loopStatus = string.Empty;
            var randomStatus = string.Empty;
            // The three option queries are skipped after an earlier poll found all of them
            // rejected. A player that rejects only some of them keeps being asked.
            if (!_remoteOptionQueriesUnavailable)
            {
                repeatStatus = await connection.SendCommandAsync("get_repeat").ConfigureAwait(false);
                loopStatus = await connection.SendCommandAsync("get_loop").ConfigureAwait(false);
                randomStatus = await connection.SendCommandAsync("get_random").ConfigureAwait(false);
                _remoteOptionQueriesUnavailable = IsRejectedRcResponse(repeatStatus)
                    && IsRejectedRcResponse(loopStatus)
                    && IsRejectedRcResponse(randomStatus);
            }

            // Position and duration are required. If either reply has no line that parses as a
            // whole integer, the whole status is null.
            if (!TryParseFirstInteger(time, out var positionSeconds) ||
                !TryParseFirstInteger(length, out var durationSeconds))
            {
                return null;
            }

            var metadata = ParseInfo(info);
            var artworkUrl = GetMetadataValue(metadata, "artwork_url");
            // The playlist is fetched only when neither info/status nor artwork_url resolves to an
            // existing local file. This saves a round trip on most polls.
            var mediaReference = FindExistingLocalMediaReference(metadata, info, status, null);
            if (mediaReference is null && ArtworkUrlToLocalPath(artworkUrl) is null)
            {
                var playlist = await connection.SendCommandAsync("playlist").ConfigureAwait(false);
                mediaReference = FindExistingLocalMediaReference(metadata, info, status, playlist);
            }

            // Artwork lookup order is artwork_url file, embedded picture, then sidecar image; see
            // TryReadArtworkBytesAsync.
            var artworkBytes = await TryReadArtworkBytesAsync(artworkUrl, mediaReference, metadata).ConfigureAwait(false);
            // An empty rate reply is passed, so speed here comes only from "rate" or "speed"
            // fields inside the status text.
            var remoteOptions = ParsePlaybackOptions(status, string.Empty, repeatStatus, loopStatus, randomStatus);
            // The time and length replies are passed as context, so any "status change:" lines in
            // them can count toward the playback state.
            var playbackStatus = ParsePlaybackStatus(isPlaying, status, time, length);

            // Negative seconds are clamped to zero. Title falls back to filename and then
            // now_playing; artist falls back to album_artist.
            var result = new PlayerRemoteStatus(
                TimeSpan.FromSeconds(Math.Max(0, positionSeconds)),
                TimeSpan.FromSeconds(Math.Max(0, durationSeconds)),
                playbackStatus,
                FirstNonEmpty(
                    GetMetadataValue(metadata, "title"),
                    GetMetadataValue(metadata, "filename"),
                    GetMetadataValue(metadata, "now_playing")),
                FirstNonEmpty(
                    GetMetadataValue(metadata, "artist"),
                    GetMetadataValue(metadata, "album_artist")),
                GetMetadataValue(metadata, "album"),
                artworkBytes,
                remoteOptions.RepeatMode,
                remoteOptions.IsShuffleActive,
                remoteOptions.PlaybackSpeed);
            // The method is Conditional("DEBUG"), so in other builds this call and the evaluation
            // of its arguments are removed.
            LogStatusResolution(result, time, length, isPlaying, status, repeatStatus, loopStatus, randomStatus);
            return result;
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Reading player remote status failed.");
            return null;
        }
    }

    /// <summary>
    /// Rounds to whole seconds and clamps negatives to zero, so 83.6 s sends "seek 84". The reply
    /// is not checked for rejection, so true means only that the command was sent.
    /// </summary>
    public async Task<bool> TrySeekAsync(TimeSpan position)
    {
        try
        {
            using var connection = await ConnectAsync().ConfigureAwait(false);
            if (connection is null)
            {
                return false;
            }

            var seconds = Math.Max(0, (int)Math.Round(position.TotalSeconds));
            await connection.SendCommandAsync($"seek {seconds.ToString(CultureInfo.InvariantCulture)}").ConfigureAwait(false);
            AppLog.Info($"Sent player remote seek to {seconds}s.");
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Sending player remote seek failed.");
            return false;
        }
    }

    public async Task<bool> TrySetRepeatModeAsync(MediaPlaybackAutoRepeatMode repeatMode, MediaPlaybackAutoRepeatMode? currentRepeatMode = null)
    {
        try
        {
            using var connection = await ConnectAsync().ConfigureAwait(false);
            if (connection is null)
            {
                return false;
            }

            // With the current mode known, hotkey presses cycle to the target. Otherwise explicit
            // repeat/loop on/off commands are sent.
            var success = currentRepeatMode is { } currentMode
                ? await SendRepeatModeHotkeyCommandsAsync(connection, currentMode, repeatMode).ConfigureAwait(false)
                : await SendRepeatModeDirectCommandsAsync(connection, repeatMode).ConfigureAwait(false);

            // If a hotkey press is rejected, the direct commands are sent as a second attempt on
            // the same connection.
            if (!success && currentRepeatMode is not null)
            {
                AppLog.Info($"Player remote repeat hotkey command failed; applying direct guard for {RepeatModeHelper.ToDisplayText(repeatMode)}.");
                success = await SendRepeatModeDirectCommandsAsync(connection, repeatMode).ConfigureAwait(false);
            }

            if (success)
            {
                AppLog.Info($"Sent player remote repeat mode {RepeatModeHelper.ToDisplayText(repeatMode)}.");
            }

            return success;
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Sending player remote repeat mode failed.");
            return false;
        }
    }

    /// <summary>
    /// With syncPausedUi the hotkey-based sequence is used; otherwise a single "random on" or
    /// "random off" is sent and must not be rejected.
    /// </summary>
    public async Task<bool> TrySetShuffleAsync(bool isActive, bool? currentIsActive = null, bool syncPausedUi = false)
    {
        try
        {
            using var connection = await ConnectAsync().ConfigureAwait(false);
            if (connection is null)
            {
                return false;
            }

            var success = syncPausedUi
                ? await SendShufflePausedUiSyncCommandsAsync(connection, isActive, currentIsActive).ConfigureAwait(false)
                : await SendAcceptedCommandAsync(connection, BuildShuffleCommand(isActive)).ConfigureAwait(false);
            if (success)
            {
                AppLog.Info($"Sent player remote shuffle {(isActive ? "on" : "off")}{(syncPausedUi ? " with paused UI sync" : string.Empty)}.");
            }

            return success;
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Sending player remote shuffle failed.");
            return false;
        }
    }

    /// <summary>
    /// The gate is held for the whole connect-and-send sequence. Every result carries the
    /// normalized speed, so 1.1 is reported as 1.0.
    /// </summary>
    public async Task<PlayerRemotePlaybackSpeedCommandResult> TrySetPlaybackSpeedAsync(double speed)
    {
        try
        {
            await _remoteCommandGate.WaitAsync().ConfigureAwait(false);
            try
            {
                using var connection = await ConnectAsync().ConfigureAwait(false);
                if (connection is null)
                {
                    // With no connection, the failure result still carries the normalized
                    // requested speed.
                    return new PlayerRemotePlaybackSpeedCommandResult(false, NormalizePlaybackSpeed(speed), false);
                }

                var normalizedSpeed = NormalizePlaybackSpeed(speed);
                // A request for normal speed always uses "normal", whatever rate support was
                // detected. The third argument matches success here, as on the exact rate path;
                // the stepped fallback passes false.
                if (Math.Abs(normalizedSpeed - PlaybackSpeedNormal) < 0.001)
                {
                    var resetSucceeded = await SendExactPlaybackSpeedCommandAsync(
                        connection,
                        normalizedSpeed,
                        "normal").ConfigureAwait(false);
                    return new PlayerRemotePlaybackSpeedCommandResult(resetSucceeded, PlaybackSpeedNormal, resetSucceeded);
                }

                // Detection runs once per endpoint and its answer is cached in the field.
                var exactCommandAvailable = _exactPlaybackSpeedCommandAvailable;
                if (!_exactPlaybackSpeedCommandAvailable.HasValue)
                {
                    exactCommandAvailable = await DetectExactPlaybackSpeedCommandAsync(connection).ConfigureAwait(false);
                    _exactPlaybackSpeedCommandAvailable = exactCommandAvailable;
                }

                if (exactCommandAvailable == true)
                {
                    // Example: 1.75 becomes "rate 1.75" with invariant-culture formatting.
                    var rateCommand = $"rate {FormatPlaybackSpeed(normalizedSpeed)}";
                    if (await SendExactPlaybackSpeedCommandAsync(connection, normalizedSpeed, rateCommand).ConfigureAwait(false))
                    {
                        return new PlayerRemotePlaybackSpeedCommandResult(true, normalizedSpeed, true);
                    }

                    // A rejected rate command marks it unavailable, so later calls go straight to
                    // the stepped fallback.
                    _exactPlaybackSpeedCommandAvailable = false;
                }

                AppLog.Info("Player remote exact playback-speed command is unavailable; trying stepped fallback when it can apply the requested speed exactly.");
                return await SendPlaybackSpeedFallbackAsync(connection, normalizedSpeed).ConfigureAwait(false);
            }
            finally
            {
                _remoteCommandGate.Release();
            }
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Sending player remote playback speed failed.");
            return new PlayerRemotePlaybackSpeedCommandResult(false, NormalizePlaybackSpeed(speed), false);
        }
    }

    /// <summary>
    /// Uses the longer speed read window and logs only when the reply carries no rejection text.
    /// </summary>
    private static async Task<bool> SendExactPlaybackSpeedCommandAsync(RemoteConnection connection, double speed, string command)
    {
        var success = await SendAcceptedCommandAsync(
            connection,
            command,
            PlaybackSpeedReadTimeoutMilliseconds).ConfigureAwait(false);
        if (success)
        {
            AppLog.Info($"Sent player remote playback speed {FormatPlaybackSpeed(speed)}x with '{command}'.");
        }

        return success;
    }

    /// <summary>
    /// A blank help reply returns true, so "rate" is tried once. If it is then rejected, the caller
    /// stores false.
    /// </summary>
    private static async Task<bool> DetectExactPlaybackSpeedCommandAsync(RemoteConnection connection)
    {
        var help = await connection.SendCommandAsync("help", PlaybackSpeedReadTimeoutMilliseconds).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(help))
        {
            AppLog.Info("Player remote help did not return command metadata; will try exact playback-speed command once.");
            return true;
        }

        var supported = ContainsRemoteCommand(help, "rate");
        if (!supported)
        {
            AppLog.Info("Player remote help does not list the exact 'rate' command.");
        }

        return supported;
    }

    private async Task<PlayerRemotePlaybackSpeedCommandResult> SendPlaybackSpeedFallbackAsync(RemoteConnection connection, double speed)
    {
        return await SendSteppedPlaybackSpeedFallbackAsync(connection, speed).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends commands only when a stepped level equals the request within 0.001. Example: 1.75 ties
    /// between 1.50 and 2.00, the tie-breaker picks 2.00, which differs from 1.75, so nothing is
    /// sent and failure is returned. For 2.0 it sends "normal", "faster", "faster". A rejection
    /// stops the loop, but earlier commands in the list have already been sent.
    /// </summary>
    private static async Task<PlayerRemotePlaybackSpeedCommandResult> SendSteppedPlaybackSpeedFallbackAsync(RemoteConnection connection, double speed)
    {
        var fallback = BuildSteppedPlaybackSpeedFallback(speed);
        if (Math.Abs(fallback.AppliedSpeed - speed) > 0.001)
        {
            AppLog.Info($"Player remote stepped fallback cannot apply requested playback speed {FormatPlaybackSpeed(speed)}x exactly; " +
                        $"nearest stepped speed would be {FormatPlaybackSpeed(fallback.AppliedSpeed)}x.");
            return new PlayerRemotePlaybackSpeedCommandResult(false, speed, false);
        }

        var commands = fallback.Commands;
        foreach (var command in commands)
        {
            if (!await SendAcceptedCommandAsync(connection, command).ConfigureAwait(false))
            {
                return new PlayerRemotePlaybackSpeedCommandResult(false, speed, false);
            }
        }

        var commandText = string.Join(", ", commands);
        AppLog.Info($"Sent player remote stepped playback-speed fallback for requested {FormatPlaybackSpeed(speed)}x; " +
                    $"applied {FormatPlaybackSpeed(fallback.AppliedSpeed)}x with commands: {commandText}.");
        return new PlayerRemotePlaybackSpeedCommandResult(true, fallback.AppliedSpeed, false);
    }

    private static IReadOnlyList<string> BuildSteppedPlaybackSpeedCommands(double speed)
    {
        return BuildSteppedPlaybackSpeedFallback(speed).Commands;
    }

    /// <summary>
    /// Always begins with "normal" because the steps are relative to the current speed. Example:
    /// 3.0 maps to index 7 and gives normal plus three "faster"; 0.5 maps to index 2 and gives
    /// normal plus two "slower".
    /// </summary>
    private static PlayerRemotePlaybackSpeedFallback BuildSteppedPlaybackSpeedFallback(double speed)
    {
        const int normalIndex = 4;
        var targetIndex = FindNearestSteppedPlaybackSpeedIndex(NormalizePlaybackSpeed(speed), normalIndex);

        var commands = new List<string> { "normal" };
        if (targetIndex == normalIndex)
        {
            return new PlayerRemotePlaybackSpeedFallback(commands, PlaybackSpeedNormal);
        }

        var command = targetIndex > normalIndex ? "faster" : "slower";
        var steps = Math.Abs(targetIndex - normalIndex);
        for (var index = 0; index < steps; index++)
        {
            commands.Add(command);
        }

        return new PlayerRemotePlaybackSpeedFallback(commands, SteppedPlaybackSpeedLevels[targetIndex]);
    }

    /// <summary>
    /// Linear scan. The first level always replaces the initial maximum distance. A strictly closer
    /// level wins, and distances equal within 0.001 go to IsTieBreakerCloserToDirection.
    /// </summary>
    private static int FindNearestSteppedPlaybackSpeedIndex(double speed, int normalIndex)
    {
        var nearestIndex = normalIndex;
        var nearestDistance = double.MaxValue;
        for (var index = 0; index < SteppedPlaybackSpeedLevels.Length; index++)
        {
            var distance = Math.Abs(SteppedPlaybackSpeedLevels[index] - speed);
            if (distance < nearestDistance ||
                (Math.Abs(distance - nearestDistance) < 0.001 && IsTieBreakerCloserToDirection(speed, normalIndex, index, nearestIndex)))
            {
                nearestDistance = distance;
                nearestIndex = index;
            }
        }

        return nearestIndex;
    }

    /// <summary>
    /// Above normal speed the higher-index candidate wins a tie; below it the lower one wins; at
    /// normal the one nearer index 4 wins. Example: 1.75 with current 1.50 (index 5) and candidate
    /// 2.00 (index 6) switches to 2.00.
    /// </summary>
    private static bool IsTieBreakerCloserToDirection(double speed, int normalIndex, int candidateIndex, int currentIndex)
    {
        if (speed > PlaybackSpeedNormal)
        {
            return candidateIndex > currentIndex && candidateIndex >= normalIndex;
        }

        if (speed < PlaybackSpeedNormal)
        {
            return candidateIndex < currentIndex && candidateIndex <= normalIndex;
        }

        return Math.Abs(candidateIndex - normalIndex) < Math.Abs(currentIndex - normalIndex);
    }

    /// <summary>
    /// Clamps before formatting, so 0.5 gives "0.50" and 9 gives "4.00".
    /// </summary>
    private static string FormatPlaybackSpeed(double speed)
    {
        return Math.Clamp(speed, PlaybackSpeedMinimum, PlaybackSpeedMaximum).ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Clamps, then rounds to the nearest quarter with halves away from zero. Example: 1.1 gives
    /// 4.4 quarters, rounded to 4, so 1.0. 1.125 gives 4.5 quarters, rounded to 5, so 1.25. 10
    /// clamps to 4.0.
    /// </summary>
    private static double NormalizePlaybackSpeed(double speed)
    {
        var clamped = Math.Clamp(speed, PlaybackSpeedMinimum, PlaybackSpeedMaximum);
        return Math.Round(clamped / PlaybackSpeedStep, MidpointRounding.AwayFromZero) * PlaybackSpeedStep;
    }

    private async Task<RemoteConnection?> ConnectAsync()
    {
        var client = new TcpClient();
        try
        {
            // WaitAsync throws on timeout. The catch then disposes the client and returns null, so
            // a missing player costs at most about 200 ms.
            await client.ConnectAsync(Host, Port).WaitAsync(TimeSpan.FromMilliseconds(ConnectTimeoutMilliseconds)).ConfigureAwait(false);
        }
        catch
        {
            client.Dispose();
            return null;
        }

        // The returned connection owns the client, and callers dispose it with using, which sends
        // logout.
        return new RemoteConnection(client);
    }

    /// <summary>
    /// Tries each trimmed line as a whole integer. A reply "12\n" gives 12. A line with other text,
    /// such as "length: 12", is skipped. With no match the result is 0 and false.
    /// </summary>
    private static bool TryParseFirstInteger(string value, out int result)
    {
        foreach (var token in value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            {
                return true;
            }
        }

        result = 0;
        return false;
    }

    private static Task<bool> SendAcceptedCommandAsync(RemoteConnection connection, string command)
    {
        return SendAcceptedCommandAsync(connection, command, ReadTimeoutMilliseconds);
    }

    /// <summary>
    /// Only rejection text counts as failure. An empty reply, meaning nothing arrived within the
    /// window, counts as accepted.
    /// </summary>
    private static async Task<bool> SendAcceptedCommandAsync(RemoteConnection connection, string command, int readTimeoutMilliseconds)
    {
        var response = await connection.SendCommandAsync(command, readTimeoutMilliseconds).ConfigureAwait(false);
        if (IsRejectedRcResponse(response))
        {
            AppLog.Info($"Player remote command '{command}' was rejected: {TrimForLog(response.ReplaceLineEndings(" "))}");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Case-insensitive substring tests, so any reply containing one of these phrases anywhere is
    /// treated as rejected.
    /// </summary>
    private static bool IsRejectedRcResponse(string response)
    {
        return response.Contains("unknown command", StringComparison.OrdinalIgnoreCase) ||
               response.Contains("unknown option", StringComparison.OrdinalIgnoreCase) ||
               response.Contains("invalid command", StringComparison.OrdinalIgnoreCase) ||
               response.Contains("invalid option", StringComparison.OrdinalIgnoreCase) ||
               response.Contains("unknown hotkey", StringComparison.OrdinalIgnoreCase) ||
               response.Contains("invalid hotkey", StringComparison.OrdinalIgnoreCase) ||
               response.Contains("Error in `", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Stops at the first rejection. Commands already sent stay in effect.
    /// </summary>
    private static async Task<bool> SendRepeatModeDirectCommandsAsync(RemoteConnection connection, MediaPlaybackAutoRepeatMode repeatMode)
    {
        foreach (var command in BuildRepeatModeDirectCommands(repeatMode))
        {
            if (!await SendAcceptedCommandAsync(connection, command).ConfigureAwait(false))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Turns the other flag off before turning the target on. Track gives loop off then repeat on.
    /// Any value other than Track or List turns both off.
    /// </summary>
    private static IReadOnlyList<string> BuildRepeatModeDirectCommands(MediaPlaybackAutoRepeatMode repeatMode)
    {
        return repeatMode switch
        {
            MediaPlaybackAutoRepeatMode.Track => ["loop off", "repeat on"],
            MediaPlaybackAutoRepeatMode.List => ["repeat off", "loop on"],
            _ => ["repeat off", "loop off"]
        };
    }

    private static async Task<bool> SendRepeatModeHotkeyCommandsAsync(RemoteConnection connection, MediaPlaybackAutoRepeatMode currentMode, MediaPlaybackAutoRepeatMode targetMode)
    {
        foreach (var command in BuildRepeatHotkeyCommands(currentMode, targetMode))
        {
            if (!await SendAcceptedCommandAsync(connection, command).ConfigureAwait(false))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Presses needed to go from the current to the target position in the 0→1→2→0 cycle. Example:
    /// Track (2) to None (0) is (0−2+3)%3 = 1 press. Equal modes give zero presses, and the caller
    /// then reports success without sending anything.
    /// </summary>
    private static IReadOnlyList<string> BuildRepeatHotkeyCommands(MediaPlaybackAutoRepeatMode currentMode, MediaPlaybackAutoRepeatMode targetMode)
    {
        var currentIndex = RepeatHotkeyCycleIndex(currentMode);
        var targetIndex = RepeatHotkeyCycleIndex(targetMode);
        var cycleCount = (targetIndex - currentIndex + 3) % 3;
        var commands = new string[cycleCount];
        Array.Fill(commands, RepeatHotkeyCommand);
        return commands;
    }

    /// <summary>
    /// None and any other value map to 0, List to 1, Track to 2.
    /// </summary>
    private static int RepeatHotkeyCycleIndex(MediaPlaybackAutoRepeatMode mode)
    {
        return mode switch
        {
            MediaPlaybackAutoRepeatMode.Track => 2,
            MediaPlaybackAutoRepeatMode.List => 1,
            _ => 0
        };
    }

    /// <summary>
    /// Logs and sends each step, pausing between steps. If the hotkey step is rejected, the
    /// explicit final command is sent and true is returned whatever its reply. A rejection of any
    /// other step returns false.
    /// </summary>
    private static async Task<bool> SendShufflePausedUiSyncCommandsAsync(RemoteConnection connection, bool isActive, bool? currentIsActive)
    {
        var finalCommand = BuildShuffleCommand(isActive);
        var commands = BuildShufflePausedUiSyncCommands(isActive, currentIsActive);
        for (var index = 0; index < commands.Count; index++)
        {
            var command = commands[index];
            AppLog.Info($"Player remote paused shuffle sync: step {index + 1}/{commands.Count} '{command}'.");
            if (!await SendAcceptedCommandAsync(connection, command).ConfigureAwait(false))
            {
                if (string.Equals(command, ShuffleHotkeyCommand, StringComparison.OrdinalIgnoreCase))
                {
                    AppLog.Info($"Player remote paused shuffle sync: hotkey repaint failed; applying guard '{finalCommand}'.");
                    await SendAcceptedCommandAsync(connection, finalCommand).ConfigureAwait(false);
                    return true;
                }

                return false;
            }

            if (index < commands.Count - 1)
            {
                await Task.Delay(PausedOptionCommandSettleMilliseconds).ConfigureAwait(false);
            }
        }

        return true;
    }

    /// <summary>
    /// Known and already equal: only the explicit command. Known and different: toggle hotkey, then
    /// explicit command. Unknown: first force the opposite state so the toggle lands on the target.
    /// Example: target on, current unknown gives "random off", "key key-random", "random on".
    /// </summary>
    private static IReadOnlyList<string> BuildShufflePausedUiSyncCommands(bool isActive, bool? currentIsActive)
    {
        var finalCommand = BuildShuffleCommand(isActive);
        if (currentIsActive is { } knownCurrentState)
        {
            return knownCurrentState == isActive
                ? [finalCommand]
                : [ShuffleHotkeyCommand, finalCommand];
        }

        var neutralCommand = BuildShuffleCommand(!isActive);
        return [neutralCommand, ShuffleHotkeyCommand, finalCommand];
    }

    /// <summary>
    /// Each flag comes from the status field first and the query reply second. Repeat true wins
    /// over loop and means Track. Loop true means List. Both unknown means null. Any other mix,
    /// such as false and null, means None. Speed comes from status "rate", then "speed", then the
    /// rate reply unless rejected, and is normalized to the 0.25 grid.
    /// </summary>
    private static PlayerRemotePlaybackOptions ParsePlaybackOptions(
        string status,
        string rateResponse,
        string repeatResponse = "",
        string loopResponse = "",
        string randomResponse = "")
    {
        var repeatValue = ParseRemoteOptionBoolean(status, "repeat", repeatResponse);
        var loopValue = ParseRemoteOptionBoolean(status, "loop", loopResponse);
        MediaPlaybackAutoRepeatMode? repeatMode = (repeatValue, loopValue) switch
        {
            (true, _) => MediaPlaybackAutoRepeatMode.Track,
            (_, true) => MediaPlaybackAutoRepeatMode.List,
            (null, null) => null,
            _ => MediaPlaybackAutoRepeatMode.None
        };

        var shuffleValue = ParseRemoteOptionBoolean(status, "random", randomResponse);
        var speed = TryParseStatusDouble(status, "rate")
                    ?? TryParseStatusDouble(status, "speed")
                    ?? (IsRejectedRcResponse(rateResponse) ? null : TryParseFirstDouble(rateResponse));
        return new PlayerRemotePlaybackOptions(repeatMode, shuffleValue, speed is null ? null : NormalizePlaybackSpeed(speed.Value));
    }

    /// <summary>
    /// Test hook that flattens the private options record into a tuple.
    /// </summary>
    internal static (MediaPlaybackAutoRepeatMode? RepeatMode, bool? IsShuffleActive, double? PlaybackSpeed) ParsePlaybackOptionsForTesting(
        string status,
        string rateResponse,
        string repeatResponse = "",
        string loopResponse = "",
        string randomResponse = "")
    {
        var options = ParsePlaybackOptions(status, rateResponse, repeatResponse, loopResponse, randomResponse);
        return (options.RepeatMode, options.IsShuffleActive, options.PlaybackSpeed);
    }

    internal static IReadOnlyList<string> BuildSteppedPlaybackSpeedCommandsForTesting(double speed)
    {
        return BuildSteppedPlaybackSpeedCommands(speed);
    }

    internal static IReadOnlyList<string> BuildRepeatHotkeyCommandsForTesting(MediaPlaybackAutoRepeatMode currentMode, MediaPlaybackAutoRepeatMode targetMode)
    {
        return BuildRepeatHotkeyCommands(currentMode, targetMode);
    }

    internal static IReadOnlyList<string> BuildRepeatModeDirectCommandsForTesting(MediaPlaybackAutoRepeatMode repeatMode)
    {
        return BuildRepeatModeDirectCommands(repeatMode);
    }

    internal static string BuildShuffleCommandForTesting(bool isActive)
    {
        return BuildShuffleCommand(isActive);
    }

    internal static IReadOnlyList<string> BuildShufflePausedUiSyncCommandsForTesting(bool isActive, bool? currentIsActive = null)
    {
        return BuildShufflePausedUiSyncCommands(isActive, currentIsActive);
    }

    internal static double NormalizePlaybackSpeedForTesting(double speed)
    {
        return NormalizePlaybackSpeed(speed);
    }

    internal static bool ContainsRemoteCommandForTesting(string help, string command)
    {
        return ContainsRemoteCommand(help, command);
    }

    internal static GlobalSystemMediaTransportControlsSessionPlaybackStatus ParsePlaybackStatusForTesting(string isPlaying, string status, params string[] contextualResponses)
    {
        return ParsePlaybackStatus(isPlaying, status, contextualResponses);
    }

    /// <summary>
    /// A nonblank "state" field in status decides, and an unrecognized state counts as Paused.
    /// Otherwise the last "status change:" line decides. Otherwise is_playing decides: an integer
    /// above 0 means Playing, and anything else, including unparsable text, means Paused.
    /// </summary>
    private static GlobalSystemMediaTransportControlsSessionPlaybackStatus ParsePlaybackStatus(string isPlaying, string status, params string[] contextualResponses)
    {
        var state = GetStatusField(status, "state");
        if (!string.IsNullOrWhiteSpace(state))
        {
            return ParsePlaybackStateText(state) ?? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused;
        }

        var latestStatusChange = ParseLatestStatusChangePlaybackStatus(contextualResponses, isPlaying, status);
        if (latestStatusChange is not null)
        {
            return latestStatusChange.Value;
        }

        return TryParseFirstInteger(isPlaying, out var isPlayingValue) && isPlayingValue > 0
            ? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing
            : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused;
    }

    /// <summary>
    /// Scans the context replies, then is_playing, then status, so a later recognized line
    /// overrides earlier ones. Example: "status change: paused" takes the text after the last colon
    /// and gives Paused. If that text is unrecognized, the whole line is tried. If both fail, the
    /// earlier result is kept.
    /// </summary>
    private static GlobalSystemMediaTransportControlsSessionPlaybackStatus? ParseLatestStatusChangePlaybackStatus(
        IReadOnlyList<string> contextualResponses,
        string isPlaying,
        string status)
    {
        GlobalSystemMediaTransportControlsSessionPlaybackStatus? latestStatus = null;
        foreach (var response in contextualResponses.Append(isPlaying).Append(status))
        {
            foreach (var line in response.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!line.Contains("status change:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var trimmed = line.Trim();
                var separator = trimmed.LastIndexOf(':');
                var parsedValue = ParsePlaybackStateText(separator >= 0 && separator < trimmed.Length - 1
                    ? trimmed[(separator + 1)..]
                    : trimmed);
                latestStatus = parsedValue ?? ParsePlaybackStateText(trimmed) ?? latestStatus;
            }
        }

        return latestStatus;
    }

    /// <summary>
    /// Strips surrounding parentheses and spaces, so "(playing)" matches exactly. Otherwise
    /// substring tests run in the order pause, stop/ended, play, opening/buffering. Example:
    /// "playback stopped" contains both "play" and "stop" and gives Stopped.
    /// </summary>
    private static GlobalSystemMediaTransportControlsSessionPlaybackStatus? ParsePlaybackStateText(string value)
    {
        var normalized = value.Trim().Trim('(', ')', ' ').ToLowerInvariant();
        return normalized switch
        {
            "playing" or "play" => GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing,
            "paused" or "pause" => GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused,
            "stopped" or "stop" or "ended" => GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped,
            "opening" or "buffering" => GlobalSystemMediaTransportControlsSessionPlaybackStatus.Changing,
            _ => normalized switch
            {
                var text when text.Contains("pause", StringComparison.Ordinal) => GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused,
                var text when text.Contains("stop", StringComparison.Ordinal) || text.Contains("ended", StringComparison.Ordinal) => GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped,
                var text when text.Contains("play", StringComparison.Ordinal) => GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing,
                var text when text.Contains("opening", StringComparison.Ordinal) || text.Contains("buffering", StringComparison.Ordinal) => GlobalSystemMediaTransportControlsSessionPlaybackStatus.Changing,
                _ => null
            }
        };
    }

    private static bool? ParseStatusBoolean(string status, string key)
    {
        return ParseBooleanText(GetStatusField(status, key));
    }

    /// <summary>
    /// A value in the status text wins over the dedicated query reply.
    /// </summary>
    private static bool? ParseRemoteOptionBoolean(string status, string key, string commandResponse)
    {
        return ParseStatusBoolean(status, key) ?? ParseRemoteCommandBoolean(commandResponse, key);
    }

    private static string BuildShuffleCommand(bool isActive)
    {
        return isActive ? "random on" : "random off";
    }

    /// <summary>
    /// A blank or rejected reply gives null. Otherwise a "key: value" or "key value" line is used,
    /// and failing that the first boolean-looking token anywhere. Example: a bare "1" gives true.
    /// </summary>
    private static bool? ParseRemoteCommandBoolean(string response, string key)
    {
        if (string.IsNullOrWhiteSpace(response))
        {
            return null;
        }

        if (IsRejectedRcResponse(response))
        {
            return null;
        }

        return ParseStatusBoolean(response, key) ?? ParseFirstBoolean(response);
    }

    /// <summary>
    /// Splits on spaces, punctuation and brackets and returns the first token ParseBooleanText
    /// recognizes. Example: "random = off" gives tokens "random" and "off", so false.
    /// </summary>
    private static bool? ParseFirstBoolean(string value)
    {
        var tokens = value.Split([' ', '\t', '\r', '\n', ':', '=', '(', ')', '[', ']', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var token in tokens)
        {
            var parsed = ParseBooleanText(token);
            if (parsed is not null)
            {
                return parsed;
            }
        }

        return null;
    }

    /// <summary>
    /// Case-insensitive. The vocabulary includes "1" and "0", so numeric flags are accepted.
    /// </summary>
    private static bool? ParseBooleanText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value.Trim().ToLowerInvariant() switch
        {
            "true" or "on" or "yes" or "enabled" or "1" => true,
            "false" or "off" or "no" or "disabled" or "0" => false,
            _ => null
        };
    }

    private static double? TryParseStatusDouble(string status, string key)
    {
        var value = GetStatusField(status, key);
        return value is not null ? TryParseFirstDouble(value) : null;
    }

    /// <summary>
    /// Returns the value from the first line whose key matches case-insensitively. Lines are
    /// trimmed of surrounding parentheses and spaces. A colon inside the line splits key from
    /// value; otherwise the first space or tab does. Example: "( state playing )" gives "playing",
    /// and "( audio volume: 256 )" matches the key "audio volume".
    /// </summary>
    private static string? GetStatusField(string status, string key)
    {
        foreach (var line in status.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var cleaned = line.Trim().Trim('(', ')', ' ');
            var separator = cleaned.IndexOf(':');
            if (separator > 0 && separator < cleaned.Length - 1)
            {
                var currentKey = cleaned[..separator].Trim();
                if (string.Equals(currentKey, key, StringComparison.OrdinalIgnoreCase))
                {
                    return cleaned[(separator + 1)..].Trim().Trim(')', ' ');
                }
            }
            else
            {
                var parts = cleaned.Split([' ', '\t'], 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (parts.Length == 2 && string.Equals(parts[0], key, StringComparison.OrdinalIgnoreCase))
                {
                    return parts[1].Trim().Trim(')', ' ');
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Strips leading table characters, then matches a line that is exactly the command or the
    /// command followed by space, tab or '['. Example: "| rate [playback rate]" matches "rate",
    /// while "ratelimit" does not.
    /// </summary>
    private static bool ContainsRemoteCommand(string help, string command)
    {
        foreach (var rawLine in help.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var line = rawLine.Trim().TrimStart('|', '+', '-', ' ');
            if (line.Equals(command, StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith(command + " ", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith(command + "\t", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith(command + "[", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the first numeric token that parses in invariant culture, or null when there is
    /// none.
    /// </summary>
    private static double? TryParseFirstDouble(string value)
    {
        foreach (var token in NumericTokens(value))
        {
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
            {
                return result;
            }
        }

        return null;
    }

    /// <summary>
    /// Yields runs of digits with an optional leading sign and at most one decimal point. Example:
    /// "rate: 1.50x" yields "1.50", and "1.2.3" yields "1.2" then "3". A sign with no following
    /// digit is dropped, and a sign after digits ends the current token.
    /// </summary>
    private static IEnumerable<string> NumericTokens(string value)
    {
        var builder = new StringBuilder();
        var hasDigit = false;
        var hasDecimal = false;

        foreach (var character in value)
        {
            if (char.IsDigit(character))
            {
                builder.Append(character);
                hasDigit = true;
                continue;
            }

            if ((character is '-' or '+') && builder.Length == 0)
            {
                builder.Append(character);
                continue;
            }

            if (character is '.' && hasDigit && !hasDecimal)
            {
                builder.Append(character);
                hasDecimal = true;
                continue;
            }

            if (hasDigit)
            {
                yield return builder.ToString();
            }

            builder.Clear();
            hasDigit = false;
            hasDecimal = false;
        }

        if (hasDigit)
        {
            yield return builder.ToString();
        }
    }

    private static Dictionary<string, string> ParseInfo(string value)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawLine in value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var line = rawLine.Trim();
            if (line.StartsWith('|'))
            {
                line = line[1..].Trim();
            }

            var separatorIndex = line.IndexOf(':');
            if (separatorIndex <= 0 || separatorIndex >= line.Length - 1)
            {
                continue;
            }

            var key = line[..separatorIndex].Trim();
            var parsedValue = line[(separatorIndex + 1)..].Trim();
            if (key.Length > 0 && parsedValue.Length > 0)
            {
                result[key] = parsedValue;
            }
        }

        return result;
    }

    /// <summary>
    /// Test hooks that expose artwork resolution on this instance, including its caches.
    /// </summary>
    internal Task<byte[]?> ResolveArtworkBytesForTestingAsync(
        string? artworkUrl,
        string? mediaUri,
        IReadOnlyDictionary<string, string> metadata)
    {
        return TryReadArtworkBytesAsync(artworkUrl, mediaUri, metadata);
    }

    internal Task<byte[]?> TryReadEmbeddedArtworkBytesForTestingAsync(string mediaPath)
    {
        return TryReadEmbeddedArtworkBytesAsync(mediaPath);
    }

    /// <summary>
    /// Tries, in order, the artwork_url file, the picture embedded in the media file, and the
    /// best-ranked image in the media's folder. It logs a diagnostic only when all three fail, and
    /// that message is de-duplicated.
    /// </summary>
    private async Task<byte[]?> TryReadArtworkBytesAsync(string? artworkUrl, string? mediaUri, IReadOnlyDictionary<string, string> metadata)
    {
        // ArtworkUrlToLocalPath returns only paths of files that exist, so remote URLs fall
        // through to the next source.
        var artworkPath = ArtworkUrlToLocalPath(artworkUrl);
        if (!string.IsNullOrWhiteSpace(artworkPath))
        {
            var remoteArtwork = TryReadArtworkFileBytes(artworkPath);
            if (remoteArtwork is not null)
            {
                return remoteArtwork;
            }
        }

        var mediaPath = MediaUriToLocalPath(mediaUri);
        var embeddedArtwork = await TryReadEmbeddedArtworkBytesAsync(mediaPath).ConfigureAwait(false);
        if (embeddedArtwork is not null)
        {
            return embeddedArtwork;
        }

        artworkPath = FindSidecarArtworkPath(mediaUri, metadata);
        if (!string.IsNullOrWhiteSpace(artworkPath))
        {
            var fallbackArtwork = TryReadArtworkFileBytes(artworkPath);
            if (fallbackArtwork is not null)
            {
                return fallbackArtwork;
            }
        }

        LogArtworkResolution(
            $"Player remote artwork unavailable. artwork_url='{TrimForLog(artworkUrl)}', " +
            $"media='{TrimForLog(mediaUri)}'. {DescribeSidecarArtworkSearch(mediaUri)}");
        return null;
    }

    /// <summary>
    /// A cache hit needs the same path string and non-null cached bytes. Missing, empty or over-cap
    /// files return null. The cache is replaced only after a successful read, and exceptions are
    /// logged and give null.
    /// </summary>
    private byte[]? TryReadArtworkFileBytes(string artworkPath)
    {
        if (string.Equals(_cachedArtworkPath, artworkPath, StringComparison.Ordinal) && _cachedArtworkBytes is not null)
        {
            return _cachedArtworkBytes;
        }

        try
        {
            var fileInfo = new FileInfo(artworkPath);
            if (!fileInfo.Exists || fileInfo.Length <= 0 || fileInfo.Length > MaxArtworkBytes)
            {
                LogArtworkResolution($"Player remote artwork skipped because file is missing, empty, or larger than {MaxArtworkBytes} bytes: {artworkPath}");
                return null;
            }

            _cachedArtworkBytes = File.ReadAllBytes(artworkPath);
            _cachedArtworkPath = artworkPath;
            LogArtworkResolution($"Player remote artwork selected: {artworkPath}");
            return _cachedArtworkBytes;
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Reading player remote artwork failed.");
        }

        return null;
    }

    /// <summary>
    /// Identity is full path, length and last-write ticks. A cached entry for the same identity,
    /// with or without bytes, is returned without touching the file again.
    /// </summary>
    private async Task<byte[]?> TryReadEmbeddedArtworkBytesAsync(string? mediaPath)
    {
        if (string.IsNullOrWhiteSpace(mediaPath))
        {
            return null;
        }

        EmbeddedArtworkFileIdentity identity;
        try
        {
            var fileInfo = new FileInfo(mediaPath);
            if (!fileInfo.Exists)
            {
                return null;
            }

            identity = new EmbeddedArtworkFileIdentity(fileInfo.FullName, fileInfo.Length, fileInfo.LastWriteTimeUtc.Ticks);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, $"Reading player remote media file information failed: {mediaPath}");
            return null;
        }

        var cachedArtwork = _embeddedArtworkCache;
        if (cachedArtwork?.Identity.Matches(identity) == true)
        {
            return cachedArtwork.Bytes;
        }

        byte[]? artwork = null;
        try
        {
            // Only content types starting with "audio/" ask the shell for a music thumbnail. The
            // thumbnail must be of type Image, which excludes icon results, and within the size
            // cap.
            var file = await StorageFile.GetFileFromPathAsync(identity.Path);
            if (file.ContentType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase))
            {
                StorageItemThumbnail? thumbnail = null;
                try
                {
                    thumbnail = await file.GetThumbnailAsync(
                        ThumbnailMode.MusicView,
                        EmbeddedArtworkThumbnailSize,
                        ThumbnailOptions.UseCurrentScale);
                    if (thumbnail is { Type: ThumbnailType.Image, Size: > 0 } and { Size: <= MaxArtworkBytes })
                    {
                        artwork = await ReadThumbnailBytesAsync(thumbnail);
                    }
                }
                finally
                {
                    thumbnail?.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, $"Reading embedded player remote artwork failed: {identity.Path}");
        }

        // When no thumbnail picture was found, the WAV reader is tried with the same byte cap,
        // whatever the content type.
        if (artwork is null)
        {
            try
            {
                artwork = WaveEmbeddedArtworkReader.TryReadArtwork(identity.Path, MaxArtworkBytes);
            }
            catch (Exception ex)
            {
                AppLog.Error(ex, $"Reading embedded WAV artwork failed: {identity.Path}");
            }
        }

        // Stored even when artwork is null or an exception occurred, so the same file is not
        // probed again until its identity changes.
        _embeddedArtworkCache = new EmbeddedArtworkCache(identity, artwork);
        if (artwork is not null)
        {
            LogArtworkResolution($"Player remote embedded artwork selected: {identity.Path}");
        }

        return artwork;
    }

    /// <summary>
    /// Returns null for empty or over-cap thumbnails. It seeks to the start and reads up to Size
    /// bytes in one call, then copies out only the bytes actually read.
    /// </summary>
    private static async Task<byte[]?> ReadThumbnailBytesAsync(StorageItemThumbnail thumbnail)
    {
        if (thumbnail.Size > MaxArtworkBytes || thumbnail.Size == 0)
        {
            return null;
        }

        thumbnail.Seek(0);
        // The size is at most MaxArtworkBytes (32 MiB), so it fits in uint.
        var size = (uint)thumbnail.Size;
        var buffer = new Windows.Storage.Streams.Buffer(size);
        await thumbnail.ReadAsync(buffer, size, InputStreamOptions.None);
        if (buffer.Length == 0)
        {
            return null;
        }

        using var reader = DataReader.FromBuffer(buffer);
        var bytes = new byte[buffer.Length];
        reader.ReadBytes(bytes);
        return bytes;
    }

    private static string? ArtworkUrlToLocalPath(string? artworkUrl)
    {
        return LocalPathFromReference(artworkUrl);
    }

    /// <summary>
    /// Lists usable images in the media file's folder and picks the lowest rank. Ties go to the
    /// newest write time, then to the file name, compared case-insensitively. Null when the media
    /// path, its folder or the enumeration fails.
    /// </summary>
    private static string? FindSidecarArtworkPath(string? mediaUri, IReadOnlyDictionary<string, string> metadata)
    {
        var mediaPath = MediaUriToLocalPath(mediaUri);
        if (mediaPath is null)
        {
            return null;
        }

        var mediaDirectory = Path.GetDirectoryName(mediaPath);
        if (string.IsNullOrWhiteSpace(mediaDirectory) || !Directory.Exists(mediaDirectory))
        {
            return null;
        }

        try
        {
            var mediaBaseName = Path.GetFileNameWithoutExtension(mediaPath);
            return Directory.EnumerateFiles(mediaDirectory)
                .Where(IsUsableArtworkFile)
                .Select(path => CreateArtworkCandidate(path, mediaBaseName, metadata))
                .OrderBy(candidate => candidate.Rank)
                .ThenByDescending(candidate => candidate.LastWriteTimeUtc)
                .ThenBy(candidate => candidate.FileName, StringComparer.OrdinalIgnoreCase)
                .Select(candidate => candidate.Path)
                .FirstOrDefault();
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Searching for sidecar artwork failed.");
        }

        return null;
    }

    /// <summary>
    /// Test hook that resolves only the path, without reading bytes.
    /// </summary>
    internal static string? ResolveArtworkPathForTesting(
        string? artworkUrl,
        string? mediaUri,
        IReadOnlyDictionary<string, string> metadata)
    {
        return ArtworkUrlToLocalPath(artworkUrl) ?? FindSidecarArtworkPath(mediaUri, metadata);
    }

    private static string? MediaUriToLocalPath(string? mediaUri)
    {
        if (string.IsNullOrWhiteSpace(mediaUri))
        {
            return null;
        }

        return LocalPathFromReference(mediaUri);
    }

    private static string? LocalPathFromReference(string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            return null;
        }

        foreach (var candidate in LocalPathCandidates(reference))
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }

            if (Uri.TryCreate(candidate, UriKind.Absolute, out var uri) &&
                uri.IsFile &&
                File.Exists(uri.LocalPath))
            {
                return uri.LocalPath;
            }
        }

        return null;
    }

    /// <summary>
    /// Yields the cleaned reference, then its percent-decoded form if that differs. Example:
    /// "C:/Music/a%20b.mp3" also yields "C:/Music/a b.mp3".
    /// </summary>
    private static IEnumerable<string> LocalPathCandidates(string reference)
    {
        var trimmed = CleanPathCandidate(reference);
        if (trimmed.Length == 0)
        {
            yield break;
        }

        yield return trimmed;

        var unescaped = Uri.UnescapeDataString(trimmed);
        if (!string.Equals(unescaped, trimmed, StringComparison.Ordinal))
        {
            yield return CleanPathCandidate(unescaped);
        }
    }

    private static string? ExtractInputUri(string status)
    {
        var prefixes = new[] { "new input:", "input:" };
        foreach (var line in status.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var trimmed = line.Trim();
            foreach (var prefix in prefixes)
            {
                var prefixIndex = trimmed.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
                if (prefixIndex < 0)
                {
                    continue;
                }

                var value = CleanPathCandidate(trimmed[(prefixIndex + prefix.Length)..]);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Candidates are tried in this order, and the first that resolves to an existing local file
    /// wins. The info-based extractors skip artwork_url lines so the cover image is not taken for
    /// the media. Playlist sources count only when a playlist reply is passed.
    /// </summary>
    private static string? FindExistingLocalMediaReference(
        IReadOnlyDictionary<string, string> metadata,
        string info,
        string status,
        string? playlist)
    {
        return FirstExistingLocalReference(
            GetMetadataValue(metadata, "uri"),
            GetMetadataValue(metadata, "url"),
            GetMetadataValue(metadata, "location"),
            GetMetadataValue(metadata, "filename"),
            ExtractInputUri(status),
            ExtractFirstFileUri(status),
            ExtractFirstDrivePath(status),
            ExtractFirstFileUriSkippingArtwork(info),
            ExtractFirstDrivePathSkippingArtwork(info),
            ExtractInputUri(playlist ?? string.Empty),
            ExtractFirstFileUri(playlist ?? string.Empty),
            ExtractFirstDrivePath(playlist ?? string.Empty));
    }

    /// <summary>
    /// Returns the reference exactly as given, not the resolved path, so callers resolve it again
    /// later.
    /// </summary>
    private static string? FirstExistingLocalReference(params string?[] values)
    {
        foreach (var value in values)
        {
            if (MediaUriToLocalPath(value) is not null)
            {
                return value;
            }
        }

        return null;
    }

    private static string? ExtractFirstFileUriSkippingArtwork(string value)
    {
        return ExtractFirstFileUri(value, skipArtworkLines: true);
    }

    private static string? ExtractFirstDrivePathSkippingArtwork(string value)
    {
        return ExtractFirstDrivePath(value, skipArtworkLines: true);
    }

    private static string? ExtractFirstFileUri(string value, bool skipArtworkLines = false)
    {
        foreach (var line in value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (skipArtworkLines && line.Contains("artwork_url", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var trimmed = line.Trim();
            var prefixIndex = trimmed.IndexOf("file://", StringComparison.OrdinalIgnoreCase);
            if (prefixIndex < 0)
            {
                continue;
            }

            var uri = CleanPathCandidate(trimmed[prefixIndex..]);
            if (!string.IsNullOrWhiteSpace(uri))
            {
                return uri;
            }
        }

        return null;
    }

    /// <summary>
    /// Looks for a letter, a colon and a slash or backslash, and takes the rest of the line.
    /// Example: in "filename: D:\Music\x.flac" the "e:" before the space is skipped, and the result
    /// is "D:\Music\x.flac". The loop bound keeps index+2 inside the string.
    /// </summary>
    private static string? ExtractFirstDrivePath(string value, bool skipArtworkLines = false)
    {
        foreach (var line in value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (skipArtworkLines && line.Contains("artwork_url", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var trimmed = line.Trim();
            for (var index = 0; index < trimmed.Length - 2; index++)
            {
                if (!char.IsLetter(trimmed[index]) ||
                    trimmed[index + 1] != ':' ||
                    (trimmed[index + 2] != '\\' && trimmed[index + 2] != '/'))
                {
                    continue;
                }

                var path = CleanPathCandidate(trimmed[index..]);
                if (!string.IsNullOrWhiteSpace(path))
                {
                    return path;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Strips wrapping brackets and quotes, plus trailing commas and semicolons, from a path or URI
    /// taken out of reply text.
    /// </summary>
    private static string CleanPathCandidate(string value)
    {
        return value.Trim()
            .TrimStart('(', '[', '{', '<', '\'', '"')
            .TrimEnd(')', ']', '}', '>', '\'', '"', ',', ';')
            .Trim();
    }

    /// <summary>
    /// The extension is checked first, so non-image files are never opened for FileInfo. Any
    /// failure counts as unusable.
    /// </summary>
    private static bool IsUsableArtworkFile(string path)
    {
        try
        {
            var extension = Path.GetExtension(path);
            if (!SidecarArtworkExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }

            var fileInfo = new FileInfo(path);
            return fileInfo.Exists && fileInfo.Length > 0 && fileInfo.Length <= MaxArtworkBytes;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds diagnostic text only. When no image was chosen, it lists up to four newest images in
    /// the folder with their sizes, whatever their size.
    /// </summary>
    private static string DescribeSidecarArtworkSearch(string? mediaUri)
    {
        var mediaPath = MediaUriToLocalPath(mediaUri);
        if (mediaPath is null)
        {
            return "No local media file path could be resolved for sidecar artwork.";
        }

        var mediaDirectory = Path.GetDirectoryName(mediaPath);
        if (string.IsNullOrWhiteSpace(mediaDirectory))
        {
            return $"No media folder could be resolved from '{mediaPath}'.";
        }

        if (!Directory.Exists(mediaDirectory))
        {
            return $"Media folder does not exist: {mediaDirectory}";
        }

        try
        {
            var images = Directory.EnumerateFiles(mediaDirectory)
                .Where(path => SidecarArtworkExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
                .Select(path => new FileInfo(path))
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .ThenBy(file => file.Name, StringComparer.OrdinalIgnoreCase)
                .Take(4)
                .ToArray();

            if (images.Length == 0)
            {
                return $"Scanned media folder '{mediaDirectory}' but found no supported image files.";
            }

            var names = string.Join(", ", images.Select(file => $"{file.Name} ({file.Length.ToString(CultureInfo.InvariantCulture)} bytes)"));
            return $"Scanned media folder '{mediaDirectory}' but found no usable image file up to {MaxArtworkBytes.ToString(CultureInfo.InvariantCulture)} bytes. Candidates: {names}.";
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Describing sidecar artwork search failed.");
            return $"Could not inspect media folder '{mediaDirectory}'.";
        }
    }

    /// <summary>
    /// Ranks on the letters-and-digits form of the file's base name and records the write time used
    /// for tie-breaking.
    /// </summary>
    private static ArtworkCandidate CreateArtworkCandidate(
        string path,
        string mediaBaseName,
        IReadOnlyDictionary<string, string> metadata)
    {
        var fileName = Path.GetFileName(path);
        var normalizedBaseName = NormalizeArtworkName(Path.GetFileNameWithoutExtension(path));
        var rank = SidecarArtworkRank(normalizedBaseName, mediaBaseName, metadata);
        var lastWriteTimeUtc = File.GetLastWriteTimeUtc(path);
        return new ArtworkCandidate(path, fileName, rank, lastWriteTimeUtc);
    }

    /// <summary>
    /// Rank 0–4 for an exact preferred name, 20 when the name matches the media file's base name,
    /// 30 when it contains the album, 40 when it contains the title, 50 plus the index when it
    /// contains a preferred name, otherwise 100. Example: "Cover.JPG" ranks 0, and "01 Song.jpg"
    /// beside "01 Song.flac" ranks 20.
    /// </summary>
    private static int SidecarArtworkRank(
        string normalizedBaseName,
        string mediaBaseName,
        IReadOnlyDictionary<string, string> metadata)
    {
        var preferredIndex = Array.FindIndex(
            PreferredSidecarArtworkNames,
            name => string.Equals(normalizedBaseName, NormalizeArtworkName(name), StringComparison.OrdinalIgnoreCase));
        if (preferredIndex >= 0)
        {
            return preferredIndex;
        }

        // The media base name arrives raw and is normalized here before comparing.
        if (!string.IsNullOrWhiteSpace(mediaBaseName) && string.Equals(normalizedBaseName, NormalizeArtworkName(mediaBaseName), StringComparison.OrdinalIgnoreCase))
        {
            return 20;
        }

        var album = NormalizeArtworkName(GetMetadataValue(metadata, "album"));
        if (album.Length > 0 && normalizedBaseName.Contains(album, StringComparison.OrdinalIgnoreCase))
        {
            return 30;
        }

        var title = NormalizeArtworkName(GetMetadataValue(metadata, "title"));
        if (title.Length > 0 && normalizedBaseName.Contains(title, StringComparison.OrdinalIgnoreCase))
        {
            return 40;
        }

        // The list is scanned in order, so "Front Cover" (normalized "frontcover") matches "cover"
        // first and ranks 50, not 52.
        for (var index = 0; index < PreferredSidecarArtworkNames.Length; index++)
        {
            var preferredName = NormalizeArtworkName(PreferredSidecarArtworkNames[index]);
            if (normalizedBaseName.Contains(preferredName, StringComparison.OrdinalIgnoreCase))
            {
                return 50 + index;
            }
        }

        return 100;
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased invariantly. Example: "Front Cover!" gives
    /// "frontcover". Null or blank gives an empty string, which the callers treat as no match.
    /// </summary>
    private static string NormalizeArtworkName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToLowerInvariant(character));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Missing or whitespace-only values come back as null, so FirstNonEmpty and the null checks
    /// can skip them.
    /// </summary>
    private static string? GetMetadataValue(IReadOnlyDictionary<string, string> metadata, string key)
    {
        return metadata.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;
    }

    private static string? FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
    }

    /// <summary>
    /// Suppresses only consecutive identical messages. Two messages that alternate are both logged
    /// each time.
    /// </summary>
    private void LogArtworkResolution(string message)
    {
        if (string.Equals(_lastArtworkLogMessage, message, StringComparison.Ordinal))
        {
            return;
        }

        _lastArtworkLogMessage = message;
        AppLog.Info(message);
    }

    /// <summary>
    /// Exists only in DEBUG builds. It builds one line from the parsed fields and raw replies and
    /// passes it on.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    private void LogStatusResolution(PlayerRemoteStatus status, string rawTime, string rawLength, string rawIsPlaying, string rawStatus, string rawRepeat, string rawLoop, string rawRandom)
    {
        var message =
            $"Player remote status parsed: State={status.PlaybackStatus}, Position={status.Position:c}, " +
            $"Duration={status.Duration:c}, HasMedia={status.HasMedia}, CanSeek={status.CanSeek}, " +
            $"Repeat={status.RepeatMode?.ToString() ?? "null"}, Shuffle={status.IsShuffleActive?.ToString() ?? "null"}, " +
            $"Title='{TrimForLog(status.Title)}', RawTime='{TrimForLog(rawTime.ReplaceLineEndings(" "))}', " +
            $"RawLength='{TrimForLog(rawLength.ReplaceLineEndings(" "))}', RawIsPlaying='{TrimForLog(rawIsPlaying.ReplaceLineEndings(" "))}', " +
            $"RawState='{TrimForLog(GetStatusField(rawStatus, "state"))}', RawRepeat='{TrimForLog(rawRepeat.ReplaceLineEndings(" "))}', " +
            $"RawLoop='{TrimForLog(rawLoop.ReplaceLineEndings(" "))}', RawRandom='{TrimForLog(rawRandom.ReplaceLineEndings(" "))}'.";
        LogStatusDiagnostic(message);
    }

    /// <summary>
    /// Keeps the latest status message so an identical consecutive one can be recognized and
    /// skipped.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    private void LogStatusDiagnostic(string message)
    {
        if (string.Equals(_lastStatusLogMessage, message, StringComparison.Ordinal))
        {
            return;
        }

        _lastStatusLogMessage = message;
    }

    /// <summary>
    /// Caps text at 180 characters: 177 characters plus "...". Blank or null gives an empty string.
    /// </summary>
    private static string TrimForLog(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.Length <= 180 ? value : $"{value[..177]}...";
    }

    /// <summary>
    /// Wraps one TCP connection. The writer uses UTF-8 without a BOM, LF line endings and
    /// auto-flush, so each command leaves at once. leaveOpen lets Dispose close the stream and
    /// client explicitly.
    /// </summary>
    private sealed class RemoteConnection : IDisposable
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly StreamWriter _writer;
        public RemoteConnection(TcpClient client)
        {
            _client = client;
            _stream = client.GetStream();
            var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
            _writer = new StreamWriter(_stream, encoding, -1, leaveOpen: true)
            {
                AutoFlush = true,
                NewLine = "\n"
            };
        }

        public Task<string> SendCommandAsync(string command)
        {
            return SendCommandAsync(command, ReadTimeoutMilliseconds);
        }

        /// <summary>
        /// Drains leftover output first so an earlier late reply or unsolicited text is not taken
        /// as this command's reply. When nothing is pending, the drain waits out its full window.
        /// </summary>
        public async Task<string> SendCommandAsync(string command, int readTimeoutMilliseconds)
        {
            await DrainPendingAsync().ConfigureAwait(false);
            await _writer.WriteLineAsync(command).ConfigureAwait(false);
            return await ReadAvailableResponseAsync(readTimeoutMilliseconds).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends "logout" on a best-effort basis, ignoring any failure, then disposes the writer,
        /// stream and client in that order.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _writer.WriteLine("logout");
            }
            catch
            {
            }

            _writer.Dispose();
            _stream.Dispose();
            _client.Dispose();
        }

        private async Task DrainPendingAsync()
        {
            await ReadAvailableResponseAsync(ReadTimeoutMilliseconds).ConfigureAwait(false);
        }

        /// <summary>
        /// Polls every 4 ms until the deadline. After the first data, it stops once 12 ms pass with
        /// nothing new; a zero-byte read ends it at once. The deadline caps the total even while
        /// data keeps coming. The result is whatever arrived: possibly empty, or a reply cut short
        /// if the player pauses mid-reply.
        /// </summary>
        private async Task<string> ReadAvailableResponseAsync(int readTimeoutMilliseconds)
        {
            var builder = new StringBuilder();
            var buffer = new byte[1024];
            var deadline = DateTimeOffset.UtcNow + TimeSpan.FromMilliseconds(readTimeoutMilliseconds);
            DateTimeOffset? lastDataAt = null;

            while (DateTimeOffset.UtcNow < deadline)
            {
                if (_stream.DataAvailable)
                {
                    var read = await _stream.ReadAsync(buffer).ConfigureAwait(false);
                    if (read <= 0)
                    {
                        break;
                    }

                    builder.Append(Encoding.UTF8.GetString(buffer, 0, read));
                    lastDataAt = DateTimeOffset.UtcNow;
                    continue;
                }

                if (lastDataAt is not null && DateTimeOffset.UtcNow - lastDataAt.Value >= TimeSpan.FromMilliseconds(IdleAfterDataMilliseconds))
                {
                    break;
                }

                await Task.Delay(PollDelayMilliseconds).ConfigureAwait(false);
            }

            return builder.ToString();
        }
    }

    /// <summary>
    /// Sort key for sidecar images: rank first, then newest write time, then file name.
    /// </summary>
    private sealed record ArtworkCandidate(
        string Path,
        string FileName,
        int Rank,
        DateTime LastWriteTimeUtc);

    /// <summary>
    /// Null Bytes records a file known to have no embedded picture.
    /// </summary>
    private sealed record EmbeddedArtworkCache(
        EmbeddedArtworkFileIdentity Identity,
        byte[]? Bytes);

    /// <summary>
    /// Matches compares the path case-insensitively and needs the length and write time to be
    /// unchanged.
    /// </summary>
    private sealed record EmbeddedArtworkFileIdentity(
        string Path,
        long Length,
        long LastWriteTimeUtcTicks)
    {
        public bool Matches(EmbeddedArtworkFileIdentity other)
        {
            return string.Equals(Path, other.Path, StringComparison.OrdinalIgnoreCase)
                && Length == other.Length
                && LastWriteTimeUtcTicks == other.LastWriteTimeUtcTicks;
        }
    }

    /// <summary>
    /// AppliedSpeed is the level table value reached by Commands.
    /// </summary>
    private sealed record PlayerRemotePlaybackSpeedFallback(
        IReadOnlyList<string> Commands,
        double AppliedSpeed);

    /// <summary>
    /// Null values mean the replies did not show that option.
    /// </summary>
    private sealed record PlayerRemotePlaybackOptions(
        MediaPlaybackAutoRepeatMode? RepeatMode,
        bool? IsShuffleActive,
        double? PlaybackSpeed);
}
