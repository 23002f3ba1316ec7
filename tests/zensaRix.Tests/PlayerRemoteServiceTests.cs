/*
 * Runs the player remote service against a scripted peer on a local port and checks both the text
 * commands it sends and how it reads the replies. Each test builds a peer whose replies come from
 * a function of the command, connects a fresh service to it, and compares the result with the
 * commands the peer recorded.
 */
using System.Net;
using System.Net.Sockets;
using Windows.Media;
using Windows.Media.Control;
using zensaRix.Services;

namespace zensaRix.Tests;

public sealed class PlayerRemoteServiceTests
{
    public PlayerRemoteServiceTests() => TestSetup.ResetSettings();

    /// <summary>
    /// Fails the test at once when the peer's endpoint is not accepted.
    /// </summary>
    private static PlayerRemoteService ConnectTo(ScriptedPlayer player)
    {
        var service = new PlayerRemoteService();
        Assert.True(service.TrySetEndpoint(player.Endpoint));
        return service;
    }

    /// <summary>
    /// The program polls the player; the first poll can miss a reply while the peer's code is still
    /// being compiled, so the second one is checked.
    /// </summary>
    private static async Task<PlayerRemoteStatus?> PollStatusAsync(PlayerRemoteService service)
    {
        await service.TryGetStatusAsync();
        return await service.TryGetStatusAsync();
    }

    /// <summary>
    /// Replies for a playing song: time and length in seconds, a playing flag, a metadata block and
    /// a status that names the media URI; any other command is refused by its first word.
    /// </summary>
    private static string? PlayingSong(string command, string mediaUri) => command switch
    {
        "get_time" => "12",
        "get_length" => "180",
        "is_playing" => "1",
        "info" => "+----[ Meta data ]\n| title: Song\n| artist: Band",
        "status" => $"( new input: {mediaUri} )\n( state playing )",
        _ => ScriptedPlayer.Rejected(command.Split(' ')[0])
    };

    [Fact]
    public async Task Status_reads_position_length_state_and_title()
    {
        using var player = new ScriptedPlayer(command => PlayingSong(command, "file:///nowhere/song.wav"));

        var status = await PollStatusAsync(ConnectTo(player));

        Assert.NotNull(status);
        Assert.Equal(TimeSpan.FromSeconds(12), status.Position);
        Assert.Equal(TimeSpan.FromSeconds(180), status.Duration);
        Assert.Equal(GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing, status.PlaybackStatus);
        Assert.Equal("Song", status.Title);
        Assert.Equal("Band", status.Artist);
    }

    [Fact]
    public async Task Status_carries_the_cover_beside_the_media_file()
    {
        var folder = TestSetup.NewTempFolder();
        var song = Path.Combine(folder, "song.wav");
        File.WriteAllBytes(song, [1, 2, 3]);
        byte[] cover = [0xFF, 0xD8, 0xFF, 0x42];
        // The cover file sits in the same folder as the song the status names, and its bytes come
        // back unchanged.
        File.WriteAllBytes(Path.Combine(folder, "cover.jpg"), cover);
        using var player = new ScriptedPlayer(command => PlayingSong(command, new Uri(song).AbsoluteUri));

        var status = await PollStatusAsync(ConnectTo(player));

        Assert.Equal(cover, status?.ThumbnailBytes);
    }

    [Fact]
    public async Task Seek_sends_whole_seconds()
    {
        // No command gets a reply, and the service still counts each one as accepted.
        using var player = new ScriptedPlayer(_ => null);

        // 41.6 s is rounded to 42.
        Assert.True(await ConnectTo(player).TrySeekAsync(TimeSpan.FromSeconds(41.6)));

        Assert.Equal(["seek 42"], player.Commands);
    }

    [Fact]
    public async Task Repeat_presses_the_loop_hotkey_from_the_current_mode()
    {
        using var player = new ScriptedPlayer(_ => null);

        // From None, Track is two steps along the off, list, track cycle, so the loop key is
        // pressed twice.
        Assert.True(await ConnectTo(player).TrySetRepeatModeAsync(MediaPlaybackAutoRepeatMode.Track, MediaPlaybackAutoRepeatMode.None));

        Assert.Equal(["key key-loop", "key key-loop"], player.Commands);
    }

    [Fact]
    public async Task Repeat_falls_back_to_repeat_and_loop_when_the_hotkey_is_refused()
    {
        // With every key press refused, the service stops after the first one and sets track
        // repeat directly as loop off plus repeat on.
        using var player = new ScriptedPlayer(command => command.StartsWith("key ") ? ScriptedPlayer.Rejected("key") : null);

        Assert.True(await ConnectTo(player).TrySetRepeatModeAsync(MediaPlaybackAutoRepeatMode.Track, MediaPlaybackAutoRepeatMode.None));

        Assert.Equal(["key key-loop", "loop off", "repeat on"], player.Commands);
    }

    [Fact]
    public async Task Shuffle_sends_random()
    {
        using var player = new ScriptedPlayer(_ => null);

        Assert.True(await ConnectTo(player).TrySetShuffleAsync(false));

        Assert.Equal(["random off"], player.Commands);
    }

    [Fact]
    public async Task Speed_uses_rate_when_help_lists_it()
    {
        // The help text lists rate, so the speed is sent with two decimals and the third result
        // value is true.
        using var player = new ScriptedPlayer(command => command == "help" ? "| rate [playback rate] . . set playback rate" : null);

        var result = await ConnectTo(player).TrySetPlaybackSpeedAsync(1.5);

        Assert.Equal(new PlayerRemotePlaybackSpeedCommandResult(true, 1.5, true), result);
        Assert.Equal(["help", "rate 1.50"], player.Commands);
    }

    [Fact]
    public async Task Speed_steps_without_rate_and_refuses_a_speed_no_step_gives()
    {
        using var player = new ScriptedPlayer(command => command == "help" ? "| faster . . faster playing of stream" : null);
        var service = ConnectTo(player);

        // Without rate, 2.0 is reached by going back to normal and stepping faster twice; 1.25
        // lies on no step, so it is refused without sending anything, and help is not asked for
        // again.
        Assert.Equal(new PlayerRemotePlaybackSpeedCommandResult(true, 2.0, false), await service.TrySetPlaybackSpeedAsync(2.0));
        Assert.False((await service.TrySetPlaybackSpeedAsync(1.25)).Succeeded);

        Assert.Equal(["help", "normal", "faster", "faster"], player.Commands);
    }

    [Fact]
    public async Task Nothing_listening_gives_null_or_false()
    {
        // Takes a free port and closes it again, so nothing answers at that endpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var endpoint = $"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        var service = new PlayerRemoteService();
        Assert.True(service.TrySetEndpoint(endpoint));

        Assert.Null(await service.TryGetStatusAsync());
        Assert.False(await service.TrySeekAsync(TimeSpan.FromSeconds(5)));
        Assert.False(await service.TrySetRepeatModeAsync(MediaPlaybackAutoRepeatMode.List));
        Assert.False(await service.TrySetShuffleAsync(true));
        Assert.False((await service.TrySetPlaybackSpeedAsync(2.0)).Succeeded);
    }
}
