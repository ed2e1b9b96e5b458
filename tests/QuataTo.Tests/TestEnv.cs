using System.Net;
using System.Net.Sockets;
using System.Text;

// Тесты меняют переменные окружения (HOME, XDG_*, адреса стендов) — гоняем их по одному.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace QuataTo.Tests;

/// Свежие HOME / XDG_CONFIG_HOME / XDG_DATA_HOME во временной папке:
/// ApplicationData и LocalApplicationData лаунчера уходят туда.
public sealed class TestEnv : IDisposable
{
    /// <summary>
    /// Each instance gets its own temp root, so files from one test never reach another.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("quatato-").FullName;

    public TestEnv()
    {
        // These variables are process-wide, which is why the assembly runs tests one at a time.
        Environment.SetEnvironmentVariable("HOME", Root);
        // GetFolderPath отдаёт "" для несуществующей папки — создаём их.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir(".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir(".local", "share"));
    }

    public string Dir(params string[] parts)
    {
        // Every part lands under Root: Dir("a", "b") gives Root/a/b and creates it. Calling it
        // again with the same parts is harmless.
        var p = Path.Combine(new[] { Root }.Concat(parts).ToArray());
        Directory.CreateDirectory(p);
        return p;
    }

    public void Dispose()
    {
        // Cleanup is best-effort; a file still in use must not fail a test that already passed.
        try { Directory.Delete(Root, true); } catch { }
    }
}

/// IProgress без контекста синхронизации: отчёт приходит сразу, в потоке вызова.
public sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// The callback runs before Report returns, so the value the caller last captured is already
    /// final once the awaited call completes.
    /// </summary>
    public void Report(T value) => report(value);
}

/// Игровой сервер для тестов: отвечает на A2S_INFO на 127.0.0.1 (с challenge, как настоящий).
public sealed class A2sResponder : IDisposable
{
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private static readonly byte[] Challenge = { 0x11, 0x22, 0x33, 0x44 };

    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    public A2sResponder(string name, string map, byte players, byte maxPlayers)
    {
        // A2S_INFO reply header: four 0xFF bytes, type 0x49, then the protocol byte.
        var reply = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, 0x49, 17 };
        foreach (var s in new[] { name, map, "ConanSandbox", "Conan Exiles" })
            reply.AddRange(Encoding.UTF8.GetBytes(s + "\0"));
        // App id (two bytes), players, max players, bots, server type, environment, visibility and
        // VAC, in A2S_INFO order.
        reply.AddRange(new byte[] { 0, 0, players, maxPlayers, 0, (byte)'d', (byte)'w', 0, 0 });
        reply.AddRange(Encoding.UTF8.GetBytes("1.0\0"));
        var answer = reply.ToArray();

        _ = Task.Run(async () =>
        {
            while (true)
            {
                UdpReceiveResult r;
                // Once _udp is disposed, ReceiveAsync throws and the loop exits.
                try { r = await _udp.ReceiveAsync(); } catch { return; }
                // A challenged request is 29 bytes. That is a 4-byte header, the 0x54 type and
                // "Source Engine Query\0" (25 bytes in total), followed by the 4-byte challenge at
                // offset 25.
                bool hasChallenge = r.Buffer.Length >= 29 && r.Buffer.AsSpan(25, 4).SequenceEqual(Challenge);
                // A request without a challenge gets S2C_CHALLENGE (0x41). The client has to
                // repeat the request with these 4 bytes before it sees the info reply.
                var send = hasChallenge ? answer : new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x41 }.Concat(Challenge).ToArray();
                try { await _udp.SendAsync(send, send.Length, r.RemoteEndPoint); } catch { return; }
            }
        });
    }

    public void Dispose() => _udp.Dispose();
}
