/*
 * Exercises the launcher's Steam features against files in the folder named by STEAM_STANDIN_DIR.
 * These cover mod downloads over Steam and HTTP, password, Steam Guard and QR login, silent
 * re-login with a saved token, game file verification and repair, build checks and workshop
 * subscriptions. SteamStandInData creates that folder with a default account, sets the variable
 * and clears it on dispose. The shared collection keeps tests from running in parallel, since the
 * variable is process-wide. Until polls the auth snapshot because login advances in the
 * background.
 */
using System.Text;
using QuataTo.Services;
using QuataTo.Services.Steam;
using QuataTo.Models;
using Xunit;

namespace QuataTo.Tests;

/// Steam через код лаунчера: stubs/SteamKit2 отвечает из папки STEAM_STANDIN_DIR,
/// которую каждый тест собирает сам во временной папке.
[Collection("Steam stand-in")]
public class SteamTests
{
    /// <summary>
    /// Same number as steamId in the account JSON; snapshots report it as a decimal string.
    /// </summary>
    const ulong AliceId = 76561197960287930;

    [Fact]
    public async Task ModDownload_PutsWorkshopPaksIntoModsFolder()
    {
        using var steam = new SteamStandInData();
        steam.App(440900);
        // Returns the exact bytes written, so the installed pak can be compared byte for byte.
        var pak = steam.Write("workshop/111/SomeMod.pak", 1_500_000);
        var game = steam.Game(enhanced: true);

        // Mod 999 has no workshop folder in the data, so it has to fail while 111 succeeds.
        var server = new ServerData { Kind = "conan", Edition = GameEdition.Enhanced, Mods = { 111, 999 } };
        var config = new LauncherConfig { EnhancedPath = game };
        var plan = await ModCheckRunner.PlanDownloadAsync(server, config, new ModStatusService(new SteamWebApiService()));
        Assert.Null(plan.Error);
        Assert.Equal(new long[] { 111, 999 }, plan.Mods.Select(m => m.Id));

        var updater = new ModUpdateService(new SteamPlayerService());
        var progress = new List<UpdateProgress>();
        UpdateResult? result = null;
        updater.OnProgress += p => { lock (progress) progress.Add(p); };
        updater.OnCompleted += r => result = r;
        // The completion handler must have run by the time this await finishes, since result is
        // read right after.
        await updater.StartAsync(ModCheckRunner.ConanAppId, plan.Mods, plan.ModsDir);

        Assert.NotNull(result);
        Assert.Null(result.FatalError);
        Assert.Equal(new long[] { 111 }, result.Succeeded);
        // The workshop pak is installed into Mods under its id as 111.pak, not its workshop file
        // name.
        Assert.Equal(pak, File.ReadAllBytes(Path.Combine(game, "ConanSandbox", "Mods", "111.pak")));
        var failed = Assert.Single(result.Failed);
        Assert.Equal(999, failed.Id);
        Assert.Contains("999", failed.Error);
        Assert.False(File.Exists(Path.Combine(game, "ConanSandbox", "Mods", "999.pak")));
        Assert.Contains(progress, p => p.Stage == "connecting");
        Assert.Contains(progress, p => p.CurrentModId == 111);
    }

    [Fact]
    public async Task ModDownload_ItemWithFileUrl_ComesOverHttpFromWebStandIn()
    {
        using var steam = new SteamStandInData();
        steam.App(440900);
        // Instead of a pak, this item has a file_url, whose path the web host serves with the
        // given bytes.
        steam.Write("workshop/222/file_url.txt", "https://steamusercontent.example/downloads/222.pak");
        var pak = "pak over http"u8.ToArray();
        using var web = new WebStandInHost(steam.Env, new() { ["downloads/222.pak"] = pak });
        var modsDir = steam.Dir("mods");

        var updater = new ModUpdateService(new SteamPlayerService());
        UpdateResult? result = null;
        updater.OnCompleted += r => result = r;
        await updater.StartAsync(ModCheckRunner.ConanAppId,
            new[] { new ModToDownload(222, "m", pak.Length, DateTime.UtcNow, "", "") }, modsDir);

        Assert.Equal(new long[] { 222 }, result!.Succeeded);
        Assert.Equal(pak, File.ReadAllBytes(Path.Combine(modsDir, "222.pak")));
    }

    [Fact]
    public async Task ModDownload_TryCancel_GivesCancelledResult()
    {
        using var steam = new SteamStandInData();
        steam.App(440900);
        steam.Write("workshop/111/SomeMod.pak", 4096);
        var modsDir = Path.Combine(steam.Game(enhanced: true), "ConanSandbox", "Mods");

        var updater = new ModUpdateService(new SteamPlayerService());
        UpdateResult? result = null;
        // Cancelling from the first "connecting" event means no mod finishes: the result is
        // cancelled, nothing succeeded, and no pak is written.
        updater.OnProgress += p => { if (p.Stage == "connecting") updater.TryCancel(); };
        updater.OnCompleted += r => result = r;
        await updater.StartAsync(ModCheckRunner.ConanAppId,
            new[] { new ModToDownload(111, "m", 4096, DateTime.UtcNow, "", "") }, modsDir);

        Assert.True(result!.Cancelled);
        Assert.Empty(result.Succeeded);
        Assert.False(File.Exists(Path.Combine(modsDir, "111.pak")));
    }

    [Fact]
    public async Task CredentialLogin_AsksSteamGuardCodeUntilRight_ThenLogsOnSavesAndLogsOut()
    {
        using var steam = new SteamStandInData();
        // This account needs an email Steam Guard code, and the masked email is passed to the UI.
        steam.Accounts("""{"name":"alice","password":"pw","steamId":76561197960287930,"guard":"email","code":"ABC12","email":"a***@example.com"}""");
        var auth = SteamStandInData.NewAuth();

        await auth.StartCredentialLoginAsync("alice", "pw");
        var ask = await Until(auth, s => s.State == SteamAuthState.Awaiting2FAEmail);
        Assert.Equal("a***@example.com", ask.TwoFAEmail);
        Assert.Null(ask.LastError);
        // A wrong code keeps the same waiting state but sets LastError, so the UI can ask again.
        await Provide(auth, "WRONG");
        await Until(auth, s => s.State == SteamAuthState.Awaiting2FAEmail && s.LastError != null);
        await Provide(auth, "ABC12");
        var done = await Until(auth, s => s.State == SteamAuthState.LoggedOn);

        Assert.Equal("alice", done.AccountName);
        Assert.Equal("alice", done.PersonaName);   // профиль из сети недоступен
        Assert.Equal(AliceId.ToString(), done.SteamId);
        Assert.Equal("alice", auth.GetSavedCredentials()?.AccountName);

        // Logout clears both the live state and the saved credentials.
        auth.Logout();
        Assert.Equal(SteamAuthState.LoggedOut, auth.Snapshot.State);
        Assert.Null(auth.GetSavedCredentials());
    }

    [Fact]
    public async Task CredentialLogin_WrongPassword_Fails()
    {
        using var steam = new SteamStandInData();
        var auth = SteamStandInData.NewAuth();

        await auth.StartCredentialLoginAsync("alice", "nope");
        var failed = await Until(auth, s => s.State == SteamAuthState.Failed);

        // The error text carries the Steam result name after a fixed prefix, and nothing is saved.
        Assert.Equal("Ошибка Steam: InvalidPassword", failed.LastError);
        Assert.Null(auth.GetSavedCredentials());
    }

    [Fact]
    public async Task QrLogin_ShowsQrThenLogsOnWhenApproved()
    {
        using var steam = new SteamStandInData();
        // Adds a qr section to accounts.json that approves the QR login for alice after 200 ms.
        steam.Accounts("""{"name":"alice","password":"pw","steamId":76561197960287930}""", qrAccount: "alice");
        var auth = SteamStandInData.NewAuth();
        // Subscribing before the login starts catches the brief AwaitingQrApproval state, which
        // polling could miss.
        var seen = Record(auth);

        await auth.StartQrLoginAsync();
        var done = await Until(auth, s => s.State == SteamAuthState.LoggedOn);

        Assert.Contains(seen, s => s.State == SteamAuthState.AwaitingQrApproval
                                   && s.QrPngDataUri!.StartsWith("data:image/png;base64,"));
        Assert.Equal("alice", done.AccountName);
        Assert.Equal(AliceId.ToString(), done.SteamId);
        Assert.Equal("alice", auth.GetSavedCredentials()?.AccountName);
    }

    [Fact]
    public async Task SilentReauth_UsesSavedToken_KeepsItWhenOffline_DropsItWhenRevoked()
    {
        using var steam = new SteamStandInData();
        // Logging in here saves a token for the next service instance.
        await steam.LoggedInAsync();

        // A new service picks up the saved account name at construction, before any re-login.
        var restarted = SteamStandInData.NewAuth();
        Assert.Equal("alice", restarted.Snapshot.AccountName);
        await restarted.TrySilentReauthAsync();
        Assert.Equal(SteamAuthState.LoggedOn, restarted.Snapshot.State);
        Assert.Equal(AliceId.ToString(), restarted.Snapshot.SteamId);

        Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", null);   // Steam недоступен
        await restarted.TrySilentReauthAsync();
        Assert.Equal(SteamAuthState.LoggedOut, restarted.Snapshot.State);
        // With Steam unreachable the state is logged out, but the saved token is kept for later.
        Assert.NotNull(restarted.GetSavedCredentials());

        Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", steam.Data);
        // The account now rejects the token as Revoked, so re-login fails and the saved
        // credentials are deleted.
        steam.Accounts("""{"name":"alice","password":"pw","steamId":76561197960287930,"logonResult":"Revoked"}""");
        await restarted.TrySilentReauthAsync();
        Assert.Equal(SteamAuthState.LoggedOut, restarted.Snapshot.State);
        Assert.Null(restarted.GetSavedCredentials());
    }

    [Fact]
    public async Task VerifyGame_FindsMissingWrongSizeCorrupted_DownloadRepairsAndRecordsBuild()
    {
        using var steam = new SteamStandInData();
        // Gives the public branch a build id for the version record checked at the end.
        steam.Write("apps/440900/app.json", """{"branches":{"public":{"buildid":"4242"}}}""");
        const string depot = "apps/440900/public/440901/";
        var exe = steam.Write(depot + "ConanSandbox/Binaries/Win64/ConanSandbox-Win64-Shipping.exe", 1_500_000);
        var pak = steam.Write(depot + "ConanSandbox/Content/Paks/Base.pak", 300_000);
        var ini = steam.Write(depot + "Engine/Config/Base.ini", 500);
        var game = steam.Dir("game");
        string Local(string rel) => Path.Combine(game, rel.Replace('/', Path.DirectorySeparatorChar));
        // Flipping one byte keeps the length, so the exe is reported Corrupted rather than
        // WrongSize.
        var broken = (byte[])exe.Clone();
        broken[1_200_000] ^= 0xFF;
        WriteFile(Local("ConanSandbox/Binaries/Win64/ConanSandbox-Win64-Shipping.exe"), broken);
        // The truncated pak gives WrongSize, and Base.ini is never written locally, so it gives
        // Missing.
        WriteFile(Local("ConanSandbox/Content/Paks/Base.pak"), pak[..1000]);

        var notLoggedIn = new GameVerifyService(SteamStandInData.NewAuth());
        // Verifying without a logged-in account throws instead of returning a report.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => notLoggedIn.VerifyAsync(440900, "public", game));
        Assert.Equal("Не залогинен в Steam. Войдите под своей учёткой.", error.Message);

        var verify = new GameVerifyService(await steam.LoggedInAsync());
        var report = await verify.VerifyAsync(440900, "public", game);
        // Both sides are sorted by full path, so only the set of differences is checked, not their
        // order.
        Assert.Equal(new[]
            {
                (Local("ConanSandbox/Binaries/Win64/ConanSandbox-Win64-Shipping.exe"), DiffKind.Corrupted),
                (Local("ConanSandbox/Content/Paks/Base.pak"), DiffKind.WrongSize),
                (Local("Engine/Config/Base.ini"), DiffKind.Missing),
            }.OrderBy(d => d.Item1),
            report.Diffs.Select(d => (Path.Combine(game, d.RelativePath), d.Kind)).OrderBy(d => d.Item1));

        var download = await verify.DownloadAsync(report);
        // All three files are rewritten and none fail, then each matches the source bytes.
        Assert.Equal((3, 0), (download.FilesOk, download.FilesFailed));
        Assert.Equal(exe, File.ReadAllBytes(Local("ConanSandbox/Binaries/Win64/ConanSandbox-Win64-Shipping.exe")));
        Assert.Equal(pak, File.ReadAllBytes(Local("ConanSandbox/Content/Paks/Base.pak")));
        Assert.Equal(ini, File.ReadAllBytes(Local("Engine/Config/Base.ini")));

        var again = await verify.VerifyAsync(440900, "public", game);
        Assert.Empty(again.Diffs);
        Assert.Equal(3, again.OkFiles);
        // By now the storage holds the public build id from app.json for this game folder.
        Assert.Equal("4242", new GameVersionStorage().Find(440900, "public", game)?.BuildId);
    }

    [Fact]
    public async Task GameVersionCheck_OutdatedOnlyWhereSteamBuildDiffers_IgnoreIsKept()
    {
        using var steam = new SteamStandInData();
        // The public branch is at 101 on Steam and the legacy branch at 200.
        steam.Write("apps/440900/app.json",
            """{"branches":{"public":{"buildid":"101"},"conan-exiles-legacy":{"buildid":"200"}}}""");
        string enhanced = steam.Dir("enhanced"), legacy = steam.Dir("legacy");
        var storage = new GameVersionStorage();
        // Locally, Enhanced is at 100 (behind) and Legacy at 200 (current).
        storage.Save(new InstalledGameRecord { AppId = 440900, Branch = "public", BuildId = "100", GamePath = enhanced, SavedUtc = DateTime.UtcNow });
        storage.Save(new InstalledGameRecord { AppId = 440900, Branch = "conan-exiles-legacy", BuildId = "200", GamePath = legacy, SavedUtc = DateTime.UtcNow });
        var config = new ConfigService();
        var cfg = config.Load();
        (cfg.EnhancedPath, cfg.LegacyPath) = (enhanced, legacy);
        config.Save(cfg);

        var loggedOut = SteamStandInData.NewAuth();
        // When logged out the check returns an empty, non-null list.
        Assert.Empty((await new GameVersionChecker(config, loggedOut, new GameVerifyService(loggedOut)).CheckAsync())!);

        var auth = await steam.LoggedInAsync();
        var checker = new GameVersionChecker(config, auth, new GameVerifyService(auth));
        var first = await checker.CheckAsync();
        var enh = first!.Single(r => r.Key == GameVersionChecker.KeyEnhanced);
        // 100 differs from 101, so Enhanced is outdated and not yet ignored; Legacy matches.
        Assert.Equal(("100", "101", true, false), (enh.LocalBuildId, enh.ServerBuildId, enh.Outdated, enh.IgnoredForLaunch));
        var leg = first!.Single(r => r.Key == GameVersionChecker.KeyLegacy);
        Assert.Equal(("200", "200", false), (leg.LocalBuildId, leg.ServerBuildId, leg.Outdated));

        // The ignored build id is stored in the config under the edition's key.
        checker.IgnoreMismatch(GameVersionChecker.KeyEnhanced, "101");
        Assert.Equal("101", config.Load().IgnoredMismatchBuildIds[GameVersionChecker.KeyEnhanced]);
        var second = await checker.CheckAsync();
        enh = second!.Single(r => r.Key == GameVersionChecker.KeyEnhanced);
        Assert.True(enh.Outdated);
        Assert.True(enh.IgnoredForLaunch);
        // After ignoring build 101, Enhanced is still outdated but allowed to launch, and 101 no
        // longer counts as a new server build.
        Assert.False(enh.NewServerBuild);
    }

    [Fact]
    public async Task WorkshopCleanupPlan_ListsSubscribedItemsAcrossPages()
    {
        using var steam = new SteamStandInData();
        // Sixty ids, 1001 to 1060, enough to need more than one page of results.
        var subscribed = Enumerable.Range(1001, 60).Select(i => (ulong)i).ToList();
        // The file starts with a comment line, which must not be read as an id.
        steam.Write("workshop/subscribed.txt", "# подписки\n" + string.Join("\n", subscribed));

        // An anonymous session yields no subscriptions and reports itself as not authenticated.
        var anonymous = await new WorkshopCleanupService(SteamStandInData.NewAuth(), new SteamWebApiService()).BuildPlanAsync();
        Assert.False(anonymous.Authenticated);
        Assert.Empty(anonymous.SubscribedIds);

        var plan = await new WorkshopCleanupService(await steam.LoggedInAsync(), new SteamWebApiService()).BuildPlanAsync();
        Assert.True(plan.Authenticated);
        Assert.Null(plan.EnumError);
        // Compared after sorting, so the result order is not part of the check.
        Assert.Equal(subscribed, plan.SubscribedIds.Order());
        Assert.Equal(subscribed, plan.Ids.Order());
    }

    // ── помощники ──

    static void WriteFile(string path, byte[] bytes)
    {
        // Creates missing parent folders before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>
    /// Keeps every state change in a list, locked because events may come from other threads.
    /// </summary>
    static List<SteamAuthStateSnapshot> Record(SteamAuthService auth)
    {
        var seen = new List<SteamAuthStateSnapshot>();
        auth.OnStateChanged += s => { lock (seen) seen.Add(s); };
        return seen;
    }

    /// <summary>
    /// Checks the snapshot up to 400 times, 25 ms apart, about ten seconds in all. On timeout it
    /// throws with the last state and error.
    /// </summary>
    internal static async Task<SteamAuthStateSnapshot> Until(SteamAuthService auth, Func<SteamAuthStateSnapshot, bool> done)
    {
        for (int i = 0; i < 400; i++)
        {
            var s = auth.Snapshot;
            if (done(s)) return s;
            await Task.Delay(25);
        }
        throw new TimeoutException($"Steam login stuck in {auth.Snapshot.State} ({auth.Snapshot.LastError})");
    }

    // UiAuthenticator публикует состояние чуть раньше, чем начинает ждать код.
    static async Task Provide(SteamAuthService auth, string code)
    {
        // Waits briefly so the code arrives after the authenticator has started waiting for it.
        await Task.Delay(50);
        auth.ProvideTwoFactor(code);
    }
}

/// Папка стенда Steam ($STEAM_STANDIN_DIR) и свежий HOME на время теста.
sealed class SteamStandInData : IDisposable
{
    /// <summary>
    /// TestEnv supplies the temporary folders and the fresh HOME; this class disposes it.
    /// </summary>
    private readonly TestEnv _env = new();
    public string Data { get; }

    public SteamStandInData()
    {
        Data = _env.Dir("steam-standin");
        // Every Steam call in the test process reads this variable, so it must be set before any
        // service is used.
        Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", Data);
        // Default account alice with password pw, which tests may overwrite through Accounts.
        Accounts("""{"name":"alice","password":"pw","steamId":76561197960287930}""");
    }

    public TestEnv Env => _env;

    /// Папка вне данных стенда (игра и т.п.).
    public string Dir(string name) => _env.Dir(name);

    /// Приложение есть у стенда, когда есть apps/<appId>/.
    public void App(uint appId) => Directory.CreateDirectory(Path.Combine(Data, "apps", appId.ToString()));

    public byte[] Write(string rel, int size)
    {
        var bytes = new byte[size];
        // Seeding with size makes content repeatable: two writes of the same size give identical
        // bytes.
        new Random(size).NextBytes(bytes);
        Write(rel, bytes);
        return bytes;
    }

    public byte[] Write(string rel, string text) => Write(rel, Encoding.UTF8.GetBytes(text));

    public byte[] Write(string rel, byte[] bytes)
    {
        var path = Path.Combine(Data, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return bytes;
    }

    /// <summary>
    /// Rewrites accounts.json with one account, adding a QR section only when qrAccount is given;
    /// $$ raw strings keep the single JSON braces literal.
    /// </summary>
    public void Accounts(string account, string? qrAccount = null)
        => Write("accounts.json", $$"""{"accounts":[{{account}}]{{(qrAccount == null ? "" : $$""","qr":{"account":"{{qrAccount}}","approveAfterMs":200}""")}}}""");

    /// Папка игры с exe нужной редакции (путь к нему — как его собирает GameDetectionService).
    public string Game(bool enhanced)
    {
        var game = _env.Dir("game");
        // Uses the same backslash subpath as the services, which is one folder name on Linux.
        var exe = Path.Combine(game, @"ConanSandbox\Binaries\Win64",
            enhanced ? "ConanSandbox-Win64-Shipping.exe" : "ConanSandbox.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.WriteAllText(exe, "exe");
        return game;
    }

    /// <summary>
    /// Each call creates a fresh service, as on a launcher restart, reading whatever credentials
    /// are saved.
    /// </summary>
    public static SteamAuthService NewAuth() => new(new SteamPlayerService());

    /// <summary>
    /// Logs in as the default account and waits until the state is LoggedOn.
    /// </summary>
    public async Task<SteamAuthService> LoggedInAsync()
    {
        var auth = NewAuth();
        await auth.StartCredentialLoginAsync("alice", "pw");
        await SteamTests.Until(auth, s => s.State == SteamAuthState.LoggedOn);
        return auth;
    }

    public void Dispose()
    {
        // Clears the variable first so no later code reaches a folder that is about to be deleted.
        Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", null);
        _env.Dispose();
    }
}
