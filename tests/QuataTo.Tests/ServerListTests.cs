/*
 * Checks that custom servers saved in the config are queried over A2S by ServerMonitorService. One
 * entry points at a local A2sResponder and must come back online with its name, map and player
 * counts. The other points at a loopback port where nothing answers and must come back offline.
 */
using System.Net;
using System.Net.Sockets;
using QuataTo.Services;
using Xunit;

namespace QuataTo.Tests;

public class CustomServerTests
{
    [Fact]
    public async Task CustomServer_FromConfig_IsQueriedOverA2s()
    {
        using var env = new TestEnv();
        using var game = new A2sResponder("My Exiles", "Exiled Lands", 7, 40);
        int silentPort;
        // Binding to port 0 gets a free loopback UDP port, which is released when the using block
        // ends, so queries sent there get no reply.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            silentPort = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;

        var config = new ConfigService();
        var cfg = config.Load();
        cfg.CustomServers.Add(new CustomServerEntry { Id = "a1", Name = "Мой", Host = "127.0.0.1", GamePort = 7777, QueryPort = game.Port, Edition = "enhanced", Mods = { 42 } });
        cfg.CustomServers.Add(new CustomServerEntry { Id = "b2", Name = "Тишина", Host = "127.0.0.1", GamePort = 7778, QueryPort = silentPort, Edition = "legacy" });
        config.Save(cfg);

        var monitor = new ServerMonitorService(config);
        // Custom servers are loaded explicitly and read once, then Stop ends the monitor.
        await monitor.ReloadCustomServersAsync();
        var servers = monitor.GetCurrentData();
        monitor.Stop();

        // Custom entries get ids of the form "custom:" plus their config Id.
        var online = servers.Single(s => s.Id == "custom:a1");
        Assert.True(online.IsCustom);
        Assert.Equal("conan", online.Kind);
        Assert.Equal(GameEdition.Enhanced, online.Edition);
        Assert.Equal(new long[] { 42 }, online.Mods);
        Assert.True(online.IsOnline);
        Assert.Equal(7, online.Players);
        Assert.Equal(40, online.MaxPlayers);
        Assert.Equal("Exiled Lands", online.Map);
        Assert.Equal("My Exiles", online.FullName);
        // Only a lower bound is checked, as the real ping varies.
        Assert.True(online.Ping >= 1);

        var offline = servers.Single(s => s.Id == "custom:b2");
        Assert.False(offline.IsOnline);
        Assert.Equal(0, offline.Players);
        // An unreachable server reports zero players and a null ping rather than a failure.
        Assert.Null(offline.Ping);
    }
}
