using System.Diagnostics;
using System.Reflection;
using System.Text.Json.Nodes;
using QuataTo.Services;
using Xunit;

namespace QuataTo.Tests;

public class DiscordTests
{
    private const string IdleDetails = "В лаунчере Nordvale";

    [Fact]
    public void Presence_reaches_the_Discord_stand_in_for_a_server_and_back_to_idle()
    {
        using var env = new TestEnv();
        var runDir = env.Dir("run");
        var log = Path.Combine(env.Root, "frames.jsonl");
        var oldRuntimeDir = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", runDir);

        var exe = typeof(DiscordTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "DiscordStandIn").Value!;
        Assert.True(File.Exists(exe), "stand-in not built: " + exe);
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardOutput = true };
        psi.ArgumentList.Add(log);
        psi.Environment["XDG_RUNTIME_DIR"] = runDir;
        using var standIn = Process.Start(psi)!;
        var service = new DiscordRPService();
        try
        {
            WaitFor(() => File.Exists(Path.Combine(runDir, "discord-ipc-0")), "stand-in socket");

            service.SetEnabled(true);
            var idle = WaitForActivity(log, 0, a => (string?)a["details"] == IdleDetails);

            service.SetServer("Nordvale PvP", "Legacy", "conan", null, "127.0.0.1:7777", 7, 40);
            var server = WaitForActivity(log, idle.Line + 1, a => (string?)a["details"] == "Nordvale PvP");
            Assert.Equal("7/40 игроков", (string?)server.Activity["state"]);
            Assert.Equal("Nordvale PvP — 127.0.0.1:7777", (string?)server.Activity["assets"]?["large_text"]);

            service.ClearServer();
            var back = WaitForActivity(log, server.Line + 1, a => (string?)a["details"] == IdleDetails);
            Assert.Equal("Выбирает сервер", (string?)back.Activity["state"]);
        }
        finally
        {
            service.Dispose();
            try { standIn.Kill(); standIn.WaitForExit(5000); } catch { }
            Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", oldRuntimeDir);
        }
    }

    /// Первый кадр SET_ACTIVITY в журнале стенда начиная со строки from, чья activity подходит.
    private static (int Line, JsonNode Activity) WaitForActivity(string log, int from, Func<JsonNode, bool> match)
    {
        (int, JsonNode)? found = null;
        WaitFor(() =>
        {
            if (!File.Exists(log)) return false;
            var lines = File.ReadAllLines(log);
            for (int i = from; i < lines.Length; i++)
            {
                JsonNode? frame;
                try { frame = JsonNode.Parse(lines[i]); } catch { continue; } // строка ещё дописывается
                if ((string?)frame?["cmd"] != "SET_ACTIVITY") continue;
                if (frame["args"]?["activity"] is JsonNode a && match(a)) { found = (i, a); return true; }
            }
            return false;
        }, "SET_ACTIVITY in " + log);
        return found!.Value;
    }

    private static void WaitFor(Func<bool> condition, string what)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.Elapsed > TimeSpan.FromSeconds(15)) throw new TimeoutException("waited 15 s for " + what);
            Thread.Sleep(50);
        }
    }
}
