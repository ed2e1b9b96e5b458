/*
 * Runs the launcher's web-facing services against a WebStandInHost process that serves JSON files
 * from each test's temporary folder. Each test first builds a TestEnv, so HOME and the XDG paths
 * point at a fresh folder. It then starts the host, which sets QUATATO_API_BASE. Failures are
 * produced mid-test by deleting a data file, which makes the host answer HTTP 500, or by writing
 * raw bytes that are served as they are. The order of steps inside a test matters, because later
 * checks rely on what earlier loads left behind, such as the server list cache.
 */
using System.Security.Cryptography;
using QuataTo.Models;
using QuataTo.Services;
using Xunit;

namespace QuataTo.Tests;

/// Задачи лаунчера против локальной подмены веб-бэкенда (stubs/WebStandIn, QUATATO_API_BASE).
[Collection("env")]
public class WebTests
{
    /// <summary>
    /// Builds one workshop entry in the shape the host serves. The creator is the same for every
    /// entry, so the detail and player-name checks can look it up by one id.
    /// </summary>
    static object Mod(string id, string title, long size, long updated, long subs, params string[] tags)
        => new { id, title, fileSize = size, timeUpdated = updated, subscriptions = subs, tags, creator = "7656" };

    [Fact]
    public async Task ServerList_FromSiteWithA2sStatus_AndFromCacheWhenSiteFails()
    {
        using var env = new TestEnv();
        // These are only reserved port numbers used as query ports: the test binds neither of
        // them, and only the Main entry carries a2s data.
        int live = WebStandInHost.FreePort(), silent = WebStandInHost.FreePort();
        using var web = new WebStandInHost(env, new()
        {
            ["servers.json"] = new object[]
            {
                new { title = "Main", host = "127.0.0.1", port = "7777", queryPort = $"{live}", edition = "enhanced", modList = new[] { "101", "0", "x" },
                      a2s = new { name = "Main PvP", map = "Exiled Lands", players = 3, maxPlayers = 40 } },
                new { title = "Quiet", host = "127.0.0.1", port = "7778", queryPort = $"{silent}", edition = "legacy", modList = new string[0] },
                new { title = "Dune", kind = "dune", host = "127.0.0.1", status = "online", players = 5, maxPlayers = 50, modList = new string[0] },
            },
        });

        // The first load reads from the site, so it is expected to have no load error and not to
        // come from the cache.
        var monitor = new ServerMonitorService(new ConfigService());
        var servers = await monitor.LoadConfigAsync();
        monitor.Stop();
        Assert.Null(monitor.LastLoadError);
        Assert.False(monitor.IsFromCache);
        // Server Id is expected as host:port for Conan entries and as kind:title for the Dune
        // entry, which has no port.
        var main = servers.Single(s => s.Id == "127.0.0.1:7777");
        Assert.Equal((true, 3, 40, "Exiled Lands", "Main PvP"), (main.IsOnline, main.Players, main.MaxPlayers, main.Map, main.FullName));
        Assert.True(main.Ping >= 1);
        // Of modList "101", "0" and "x", only 101 remains: the zero and the non-numeric id are
        // expected to be dropped.
        Assert.Equal(new long[] { 101 }, main.Mods);
        Assert.Equal(GameEdition.Enhanced, main.Edition);
        var quiet = servers.Single(s => s.Name == "Quiet");
        Assert.False(quiet.IsOnline);
        // Quiet gets no answer on its query port, so it is expected offline with a null ping
        // rather than a zero ping.
        Assert.Null(quiet.Ping);
        var dune = servers.Single(s => s.Id == "dune:Dune");
        // The Dune entry takes its online state and player counts straight from the JSON fields
        // instead of from a query.
        Assert.Equal((true, 5, 50), (dune.IsOnline, dune.Players, dune.MaxPlayers));

        web.Delete("servers.json"); // сайт отвечает HTTP 500
        // A new monitor with a new ConfigService in the same HOME gets no site data. It must fall
        // back to the list saved by the first load, keeping the order Main, Quiet, Dune.
        monitor = new ServerMonitorService(new ConfigService());
        servers = await monitor.LoadConfigAsync();
        monitor.Stop();
        Assert.Contains("HTTP 500", monitor.LastLoadError);
        Assert.True(monitor.IsFromCache);
        Assert.Equal(new[] { "Main", "Quiet", "Dune" }, servers.Select(s => s.Name));
        Assert.False(servers.Single(s => s.Kind == "dune").IsOnline); // «онлайн» из кэша не показываем

        web.Write("servers.json", "<html>502 Bad Gateway</html>"u8.ToArray()); // HTTP 200, но не JSON
        monitor = new ServerMonitorService(new ConfigService());
        servers = await monitor.LoadConfigAsync();
        monitor.Stop();
        // A body that is not JSON is expected to be reported as a parse error rather than an HTTP
        // error, and the load still falls back to the cache.
        Assert.Contains("Не удалось разобрать", monitor.LastLoadError);
        Assert.True(monitor.IsFromCache);
        Assert.Equal(new[] { "Main", "Quiet", "Dune" }, servers.Select(s => s.Name));
    }

    [Fact]
    public async Task ModCheck_ComparesModsFolderWithWorkshop()
    {
        using var env = new TestEnv();
        // The workshop update time is one day ago; the local file write times below are set
        // relative to it.
        var updated = DateTimeOffset.UtcNow.AddDays(-1);
        using var web = new WebStandInHost(env, new()
        {
            ["workshop.json"] = new[] { "101", "102", "103", "104" }.Select(id => Mod(id, "Mod " + id, 2048, updated.ToUnixTimeSeconds(), 1)),
        });
        var game = env.Dir("game");
        File.WriteAllText(Path.Combine(env.Dir("game", @"ConanSandbox\Binaries\Win64"), "ConanSandbox-Win64-Shipping.exe"), "");
        var mods = env.Dir("game", "ConanSandbox", "Mods");
        // 101 matches the size of 2048 and keeps a fresh write time. 103 differs in size (3000
        // against 2048). 104 matches the size, but its write time is set one hour before the
        // workshop update.
        File.WriteAllBytes(Path.Combine(mods, "101.pak"), new byte[2048]);
        File.WriteAllBytes(Path.Combine(mods, "103.pak"), new byte[3000]);
        File.WriteAllBytes(Path.Combine(mods, "104.pak"), new byte[2048]);
        File.SetLastWriteTimeUtc(Path.Combine(mods, "104.pak"), updated.UtcDateTime.AddHours(-1));
        var config = new LauncherConfig { EnhancedPath = game };
        var status = new ModStatusService(new SteamWebApiService());
        ServerData Server(params long[] ids) => new() { Kind = "conan", Edition = GameEdition.Enhanced, Mods = ids.ToList() };

        // With only 101 required and that file matching, the check is Ok.
        Assert.Equal(ModCheckState.Ok, (await ModCheckRunner.CheckAsync(Server(101), config, status)).State);

        var diff = await ModCheckRunner.CheckAsync(Server(101, 102, 103, 104), config, status);
        Assert.Equal(ModCheckState.NeedsUpdate, diff.State);
        // Expected difference: 102 has no pak, so Missing is true. 103 fails on size and 104 on
        // being older than the workshop update; both exist, so Missing is false. 101 is not
        // listed.
        Assert.Equal(new[] { (102L, true), (103L, false), (104L, false) }, diff.Items.Select(i => (i.Id, i.Missing)));
        // Titles come from workshop.json, even for a mod that has no local file.
        Assert.Equal("Mod 102", diff.Items[0].Title);

        // With no EnhancedPath set the check cannot run, and PathTarget names the edition whose
        // path is to be asked for.
        var noPath = await ModCheckRunner.CheckAsync(Server(101), new LauncherConfig(), status);
        Assert.Equal((ModCheckState.NoPath, "enhanced"), (noPath.State, noPath.PathTarget));
    }

    [Fact]
    public async Task Banners_ReadNewsPollsGiveaways_AndAreEmptyOnServerError()
    {
        using var env = new TestEnv();
        using var web = new WebStandInHost(env, new()
        {
            ["news.json"] = new[] { new { Id = 7, Title = "Патч", PublishedAt = 1700000000L, Categories = new[] { new { Name = "Обновления", Color = "#f00" } } } },
            ["polls.json"] = new[] { new { Id = 3, Title = "Карта?", IsOpen = true, Options = new[] { new { Id = 1, Label = "Да", Count = 4 } } } },
            ["giveaways.json"] = new[] { new { Id = 5, Title = "Розыгрыш", Status = "active", PrizeAmount = 500, Deadline = 1900000000L } },
        });
        using var news = new NewsService();
        using var polls = new PollService();
        using var giveaways = new GiveawayService();

        // Each service is expected to map the JSON fields into its models, including the nested
        // categories and poll options.
        var n = Assert.Single(await news.GetLatestAsync(15));
        Assert.Equal((7, "Патч", 1700000000L, "Обновления"), (n.Id, n.Title, n.PublishedAt, n.Categories![0].Name));
        var p = Assert.Single(await polls.GetActiveAsync());
        Assert.Equal((3, true, "Да", (int?)4), (p.Id, p.IsOpen, p.Options![0].Label, p.Options[0].Count));
        var g = Assert.Single(await giveaways.GetActiveAsync());
        Assert.Equal((5, "active", (int?)500, (long?)1900000000L), (g.Id, g.Status, g.PrizeAmount, g.Deadline));

        // With the files gone the host answers HTTP 500, and each service is expected to return an
        // empty list instead of throwing.
        foreach (var f in new[] { "news.json", "polls.json", "giveaways.json" }) web.Delete(f);
        Assert.Empty(await news.GetLatestAsync(15));
        Assert.Empty(await polls.GetActiveAsync());
        Assert.Empty(await giveaways.GetActiveAsync());
    }

    [Fact]
    public async Task Update_Checks_DownloadsWithSha256Check_AndReadsHistory()
    {
        using var env = new TestEnv();
        var exe = "new build"u8.ToArray();
        // The release hash is the lowercase hex SHA-256 of the exact bytes served at
        // downloads/QuataTo.exe, so the download passes its check.
        using var web = new WebStandInHost(env, new()
        {
            ["launcher-version.json"] = new { version = "99.1.0", url = "https://game-portal.example/downloads/QuataTo.exe",
                                              sha256 = Convert.ToHexString(SHA256.HashData(exe)).ToLowerInvariant(), notes = "Что нового", required = true },
            ["downloads/QuataTo.exe"] = exe,
            ["launcher-history.json"] = new { versions = new[] { new { version = "1.0.0", released_at = 1600000000L }, new { version = "99.1.0", released_at = 1700000000L } } },
        });
        using var update = new UpdateService();

        var release = await update.CheckAsync();
        Assert.NotNull(release);
        Assert.Equal((new Version(99, 1, 0), true, "Что нового"), (release.Version, release.Required, release.Notes));
        // 99.1.0 is expected to be newer than the running launcher, and 0.1 is expected not to be.
        Assert.True(update.IsNewer(release));
        Assert.False(update.IsNewer(new LauncherReleaseInfo { Version = new Version(0, 1) }));
        // History comes back newest first, although the file lists 1.0.0 before 99.1.0.
        Assert.Equal(new[] { "99.1.0", "1.0.0" }, (await update.GetHistoryAsync()).Select(h => h.Version));

        // NewExePath is a static path, so the finally removes it even when an assertion fails.
        try
        {
            (long recv, long? total) last = default;
            // SyncProgress reports on the calling thread, so once DownloadAsync returns, last
            // holds the final report.
            Assert.Equal(exe, File.ReadAllBytes(await update.DownloadAsync(release, new SyncProgress<(long, long?)>(p => last = p))));
            Assert.Equal((exe.LongLength, (long?)exe.Length), last); // длина известна - есть проценты
            // A hash of 64 zeros cannot match the served bytes, so the download must throw and
            // leave behind neither the final file nor its .part file.
            var wrongHash = new LauncherReleaseInfo { Version = release.Version, Url = release.Url, Sha256 = new string('0', 64) };
            await Assert.ThrowsAsync<Exception>(() => update.DownloadAsync(wrongHash, null));
            Assert.False(File.Exists(UpdateService.NewExePath));
            Assert.False(File.Exists(UpdateService.NewExePath + ".part"));
        }
        finally { File.Delete(UpdateService.NewExePath); }
    }

    [Fact]
    public async Task WorkshopBrowse_FiltersSortsPages_AndReadsDetails()
    {
        using var env = new TestEnv();
        using var web = new WebStandInHost(env, new()
        {
            ["workshop.json"] = new[]
            {
                Mod("1", "Castle walls", 1000, 1700000300, 10, "Enhanced", "Building"),
                Mod("2", "Castle doors", 2000, 1700000100, 30, "Enhanced", "Building"),
                Mod("3", "Castle legacy", 3000, 1700000200, 20, "Legacy", "Building"),
                Mod("4", "Walls of castle", 4000, 1700000400, 5, "Enhanced", "Building"),
                Mod("5", "Pets", 5000, 1700000500, 99, "Enhanced", "Building"),
            },
        });
        using var browse = new WorkshopBrowseService();

        // Trace: "castle" matches ids 1 to 4, and the Enhanced,Building tag filter drops 3,
        // leaving 3 results. Sorted by last update they are 4 (…400), 1 (…300) and 2 (…100). With
        // 2 per page, page 2 holds only mod 2, and TotalPages is 2.
        var (ok, result, error) = await browse.QueryAsync(440900, "castle", "lastupdated", "Enhanced,Building", "*", 2, page: 2);
        Assert.True(ok, error);
        var item = Assert.Single(result!.Items);
        Assert.Equal(("2", "Castle doors", 2000L, 30L), (item.Id, item.Title, item.FileSize, item.Subscriptions));
        Assert.Equal((3, 2, (int?)2), (result.Total, result.TotalPages, result.Page));

        // Details are asked for a known id and an unknown one: the known one comes back as an
        // item, and the unknown one is listed under NotFound.
        var (_, details, _) = await browse.GetDetailsAsync(new[] { "4", "404" });
        var d = Assert.Single(details!.Items);
        Assert.Equal(("4", "Walls of castle", 1700000400L, "7656"), (d.Id, d.Title, d.TimeUpdated, d.Creator));
        Assert.Equal(new[] { "404" }, details.NotFound);

        web.Delete("workshop.json");
        // With the data file gone, the query reports failure with "HTTP 500" as its error string
        // instead of throwing.
        var (failed, _, httpError) = await browse.QueryAsync(440900, "", null, null, null, 30, 1);
        Assert.Equal((false, "HTTP 500"), (failed, httpError));
    }

    [Fact]
    public async Task SteamWeb_CollectionsWithPageFallback_FileDetails_AndPlayerNames()
    {
        using var env = new TestEnv();
        using var web = new WebStandInHost(env, new()
        {
            ["workshop.json"] = new[] { Mod("101", "Alpha", 2048, 1700000000, 1) },
            ["collections.json"] = new Dictionary<string, object>
            {
                ["900"] = new { children = new[] { "102", "101" } },
                ["901"] = new { children = new[] { "103", "101" }, mature = true }, // API без детей, только страница
            },
            ["profiles.json"] = "{"u8.ToArray(), // сбой сайта: HTTP 500
        });
        using var api = new SteamWebApiService();

        // Collection children are expected in the order the JSON lists them, not sorted.
        Assert.Equal(new long[] { 102, 101 }, await api.GetCollectionDetailsAsync(900));
        // Collection 901 is expected to yield its children through the page fallback, in the same
        // order.
        Assert.Equal(new long[] { 103, 101 }, await api.GetCollectionDetailsAsync(901));
        // A collection missing from collections.json gives an empty list.
        Assert.Empty(await api.GetCollectionDetailsAsync(902));

        var files = await api.GetPublishedFileDetailsAsync(new long[] { 101, 555 });
        var alpha = files[101];
        Assert.Equal(("Alpha", 2048L, true, "7656"), (alpha.Title, alpha.FileSize, alpha.Available, alpha.CreatorSteamId));
        // TimeUpdatedUtc is the Unix seconds value converted to a UTC DateTime.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000000).UtcDateTime, alpha.TimeUpdatedUtc);
        // Id 555 is not in workshop.json but still gets an entry, marked as unavailable.
        Assert.False(files[555].Available);

        using var players = new SteamPlayerService();
        // The broken profiles.json makes the lookup return null rather than throw.
        Assert.Null(await players.GetPlayerNameAsync("7656"));
        web.Write("profiles.json", new Dictionary<string, object> { ["7656"] = new { name = "Автор", avatar = "http://127.0.0.1/a.jpg" } });
        // The earlier failure is not remembered: after the file is rewritten, the same service
        // instance returns the name.
        Assert.Equal("Автор", await players.GetPlayerNameAsync("7656"));
        Assert.Equal("http://127.0.0.1/a.jpg", (await players.GetProfileAsync("7656"))!.AvatarUrl);
        // An id that is absent from profiles.json gives null.
        Assert.Null(await players.GetPlayerNameAsync("1"));
    }
}
