using System.Net;
using System.Net.Sockets;

namespace zensaRix.Tests;

/// <summary>
/// A remote-control peer on 127.0.0.1 that answers each line the way a player's line-based
/// interface does, and records the commands it received.
/// </summary>
internal sealed class ScriptedPlayer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Func<string, string?> _answer;
    private readonly List<string> _commands = [];

    public ScriptedPlayer(Func<string, string?> answer)
    {
        _answer = answer;
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public string Endpoint => $"127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";

    /// <summary>
    /// Every line received, in order, without the closing logout.
    /// </summary>
    public IReadOnlyList<string> Commands
    {
        get
        {
            lock (_commands)
            {
                return _commands.ToArray();
            }
        }
    }

    public static string Rejected(string command) => $"Unknown command `{command}'. Type `help' for help.";

    public void Dispose() => _listener.Stop();

    /// <summary>
    /// Runs on a thread of its own with blocking I/O, so that replies come back within the
    /// client's short read window even while the thread pool is busy.
    /// </summary>
    private void Serve()
    {
        try
        {
            while (true)
            {
                using var client = _listener.AcceptTcpClient();
                using var stream = client.GetStream();
                using var reader = new StreamReader(stream);
                using var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
                while (reader.ReadLine() is { } line && line != "logout")
                {
                    lock (_commands)
                    {
                        _commands.Add(line);
                    }

                    if (_answer(line) is { } answer)
                    {
                        writer.WriteLine(answer);
                    }
                }
            }
        }
        catch (Exception exception) when (exception is ObjectDisposedException or SocketException or IOException or InvalidOperationException)
        {
            // The listener was stopped.
        }
    }
}
