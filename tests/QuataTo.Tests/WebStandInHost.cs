using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace QuataTo.Tests;

/// Запускает stubs/WebStandIn на свободном порту с папкой данных теста и, пока жив,
/// направляет туда клиенты лаунчера через QUATATO_API_BASE.
public sealed class WebStandInHost : IDisposable
{
    private readonly Process _proc;
    public string Data { get; }

    /// files: имя файла в папке данных → объект (пишется как JSON) или byte[].
    /// data — папка данных (по умолчанию web/ в env), например общая со стендом Steam.
    public WebStandInHost(TestEnv env, Dictionary<string, object> files, string? data = null)
    {
        Data = data ?? env.Dir("web");
        foreach (var (name, content) in files) Write(name, content);
        var port = FreePort(SocketType.Stream, ProtocolType.Tcp);
        _proc = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "WebStandIn.dll"), port.ToString(), Data },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        if (_proc.StandardOutput.ReadLine()?.StartsWith("listening") != true)
            throw new InvalidOperationException("WebStandIn did not start: " + _proc.StandardError.ReadToEnd());
        // The variable is set only once startup has succeeded, and Dispose clears it.
        Environment.SetEnvironmentVariable("QUATATO_API_BASE", $"http://127.0.0.1:{port}");
    }

    public void Write(string name, object content)
    {
        var path = Path.Combine(Data, name);
        // Names may contain folders, such as "downloads/QuataTo.exe".
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A byte[] is written as-is so a test can serve non-JSON bodies; anything else is
        // serialized to JSON.
        if (content is byte[] bytes) File.WriteAllBytes(path, bytes);
        else File.WriteAllText(path, JsonSerializer.Serialize(content));
    }

    /// Без файла данных подмена отвечает HTTP 500.
    public void Delete(string name) => File.Delete(Path.Combine(Data, name));

    public static int FreePort(SocketType type = SocketType.Dgram, ProtocolType protocol = ProtocolType.Udp)
    {
        using var s = new Socket(AddressFamily.InterNetwork, type, protocol);
        s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        // The socket is closed on return, so only the port number leaves this method.
        return ((IPEndPoint)s.LocalEndPoint!).Port;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("QUATATO_API_BASE", null);
        // Kill throws if the process has already exited; disposal must still run.
        try { _proc.Kill(); _proc.WaitForExit(); } catch { }
        _proc.Dispose();
    }
}
